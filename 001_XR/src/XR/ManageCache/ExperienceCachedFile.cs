namespace XR.ManageCache
{
    using External;
    using System;
    using System.Xml.Serialization;

    /// <summary>
    /// An experience entry may be linked to a CAD model or a named layout; its name, size and Guid
    /// all come from Experience.
    /// </summary>
    [Serializable]
    [XmlType]
    public class ExperienceCachedFile : CachedFile
    {
        [XmlElement]
        public Experience Experience;

        [XmlElement]
        public CADFile CADFile;

        [XmlElement]
        public string LinkedLayoutName;

        public ExperienceCachedFile() { }

        public ExperienceCachedFile(DateTime dateCreated, Experience experience, CADFile cadFile, string cacheFilePath, string filePath, string linkedLayoutName = null)
        {
            FileType = CachedFileType.Experience;
            Experience = experience;
            // With a CAD file, the path is built from the cache folder, the CAD id and the
            // experience name, and the filePath argument is ignored. For example, folder "c", id 7
            // and name "X" give "c/7X.exp". Experience is assigned above so that its name can be
            // read here.
            if (cadFile != null)
            {
                FilePath = $"{cacheFilePath}/{cadFile.Id.ToString()}{Experience.Name}.exp";
            }
            else
            {
                FilePath = filePath;
            }
            DateCreated = dateCreated;
            CADFile = cadFile;
            LinkedLayoutName = linkedLayoutName;
            // Experience entries are always treated as identified.
            IsIdentified = true;
        }

        public override string FileName => Experience.Name;

        public override long FileSize => Experience.FileSize;

        public override string Guid => Experience.Id.ToString();
    }
}
