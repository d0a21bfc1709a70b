/*
 * Cache entry for a guide whose FileName, FileSize and Guid are all read from the stored
 * GuideFile, so those members need it set.
 */
using System;
using System.Xml.Serialization;
using XR.External;

namespace XR.ManageCache
{
    [Serializable]
    [XmlType]
    public class GuideCachedFile : ExperienceCachedFile
    {
        //File Details
        [XmlElement]
        public Guide GuideFile;
        
        public GuideCachedFile() { }//xml constructor

        public GuideCachedFile(long fileSize, string guid, string fileName, DateTime dateCreated, Experience experience, string cacheFilePath, string filePath, string linkedLayoutName = null)
            : base(dateCreated, experience, null, cacheFilePath, filePath, linkedLayoutName)
        {
            FileType = CachedFileType.Guide;
        }

        /// <summary>
        /// Builds an identified entry directly from a Guide and copies its ProductionLayoutName as
        /// the linked layout, so guide must be non-null.
        /// </summary>
        public GuideCachedFile(string filePath, DateTime dateCreated, Guide guide, Experience experience)
        {
            FileType = CachedFileType.Guide;
            GuideFile = guide;
            FilePath = filePath;
            Experience = experience;
            DateCreated = dateCreated;
            LinkedLayoutName = guide.ProductionLayoutName;

            IsIdentified = true;
        }

        /// <summary>
        /// Guid is the guide's Id formatted with ToString, which is the string the cached listing
        /// uses as its dictionary key.
        /// </summary>
        public override string FileName => GuideFile.Name;
        public override long FileSize => GuideFile.FileSize;
        public override string Guid => GuideFile.Id.ToString();
    }
}
