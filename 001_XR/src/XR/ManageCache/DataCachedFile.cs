/*
 * Cache entry for a listing data file. The constructor maps known file names to display names and
 * marks a file as identified only when its name was recognised. The display name is what gets
 * serialised and shown, and the size is always reported as zero.
 */
namespace XR.ManageCache
{
    using External;
    using System;
    using System.Xml.Serialization;

    [Serializable]
    [XmlType]
    public class DataCachedFile : CachedFile
    {
        /// <summary>
        /// Display name stored in the XML; FileName returns it.
        /// </summary>
        [XmlElement] public string DataFileName;
        private readonly string ID;

        /// <summary>
        /// Parameterless constructor, which XmlSerializer needs to create instances when reading.
        /// </summary>
        public DataCachedFile() { }

        public DataCachedFile(string fileName, DateTime dateCreated, string fullFilePath)
        {
            DateCreated = dateCreated;
            FilePath = fullFilePath;
            // Besides returning the display name, this call also sets IsIdentified.
            DataFileName = GetUserFriendlyFileName(fileName);
            FileType = CachedFileType.Data;
        }

        private string GetUserFriendlyFileName(string fileName)
        {
            string userFriendlyFileName = fileName;
            // Matching is exact and case-sensitive. "models.dat" becomes "Models Listing File"
            // with IsIdentified true, while "Models.dat" is kept unchanged and stays unidentified.
            switch (fileName)
            {
                case "models.dat":
                    userFriendlyFileName = "Models Listing File";
                    break;
                case "guides.dat":
                    userFriendlyFileName = "Guides Listing File";
                    break;
                case "PanoramicPackages.dat":
                    userFriendlyFileName = "Panoramas Listing File";
                    break;
                case "mediaFiles.dat":
                    userFriendlyFileName = "Media Listing File";
                    break;
                case "sceneColours.dat":
                    userFriendlyFileName = "Scene Colours Listing File";
                    break;
                case "customMaterials.dat":
                    userFriendlyFileName = "Custom Materials Listing File";
                    break;
                case "ptsFiles.dat":
                    userFriendlyFileName = "Scans Listing File";
                    break;
                case "projects.dat":
                    userFriendlyFileName = "Projects Listing File";
                    break;
                case "cachedUnderstanding.dat":
                    userFriendlyFileName = "Cached Listing File";
                    break;
            }
            // Identified exactly when the switch replaced the name.
            IsIdentified = userFriendlyFileName != fileName;
            return userFriendlyFileName;
        }

        public override string FileName => DataFileName;

        /// <summary>
        /// Always 0, so these rows show "0 KB" and sort together at one end of a size sort.
        /// </summary>
        public override long FileSize => 0;

        public override string Guid => ID;
    }
}
