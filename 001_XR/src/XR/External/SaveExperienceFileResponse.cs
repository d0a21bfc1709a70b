/*
 * Serializable per-file save result with lower-case fields, where the size is kept as text.
 */
using System;

namespace XR.External
{
    [Serializable]
    public class SaveExperienceFileResponse
    {
        public string id;
        public string name;
        public string size;
        public string info;
        public string error;
    }
}
