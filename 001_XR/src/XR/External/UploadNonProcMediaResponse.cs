/*
 * Serializable upload result listing each file's name, size, id and error.
 */
using System;

namespace XR.External
{
    [Serializable]
    public class UploadNonProcMediaResponse
    {
        public UploadNonProcMediaResponseFile[] files;
    }

    [Serializable]
    public class UploadNonProcMediaResponseFile
    {
        public string name;
        public int size;
        public string fileId;
        public string error;
    }
}
