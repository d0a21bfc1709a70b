/*
 * Serializable save result holding the experience name, per-file results and an error string.
 */
using System;

namespace XR.External
{
    [Serializable]
    public class SaveExperienceResponse
    {
        public string experienceName;
        public SaveExperienceFileResponse[] files;
        public string error;
    }
}
