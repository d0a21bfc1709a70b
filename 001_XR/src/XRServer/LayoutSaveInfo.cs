using System;

namespace XRServer
{
    /// <summary>
    /// Describes a layout: its experience name and id, the time it was last modified
    /// and whether it has been saved.
    /// </summary>
    [Serializable]
    public class LayoutSaveInfo
    {
        public string ExperienceName;

        public Guid ExperienceID;

        public DateTime LastModificationTime;

        public bool HasBeenSaved;

        public LayoutSaveInfo(string name, Guid id, DateTime time, bool hasBeenSaved)
        {
            ExperienceName = name;
            ExperienceID = id;
            LastModificationTime = time;
            HasBeenSaved = hasBeenSaved;
        }

        public string GetInfoString()
        {
            // Produces one line of diagnostic text that holds all four fields.
            return $"ExpName = {ExperienceName}, ExpID = {ExperienceID}, LastModTime = {LastModificationTime}, HasBeenSaved = {HasBeenSaved}";
        }
    }
}
