/*
 * Cache entry for a file that has no dedicated type, classified from its file name when
 * constructed. A name ending in the path-analysis video suffix becomes an identified
 * PathAnalysisVideo entry, and its Guid comes from a GUID prefix of the name. Any other name stays
 * an unidentified Miscellaneous entry with a null Guid. FileSize is always reported as 0.
 */
using System;
using System.Xml.Serialization;
using Solrelia.PathAnalysis;

namespace XR.ManageCache
{
    [Serializable]
    [XmlType]
    public class MiscellaneousCachedFile : CachedFile
    {
        public enum MiscellaneousType
        {
            Miscellaneous,
            PathAnalysisVideo
        }

        //File Details
        public MiscellaneousType FileMiscellaneousType;

        //Cached File Details
        public string LinkedLayoutName;

        //File Details
        [XmlElement]
        public string MiscFileName;

        //ID, used for matching video and stats
        private string ID;

        public MiscellaneousCachedFile() { }//xml constructor

        public MiscellaneousCachedFile(string fileName, DateTime dateCreated, string fullFilePath, string linkedLayoutName = null)
        {
            FileType = CachedFileType.Miscellaneous;
            FilePath = fullFilePath;
            DateCreated = dateCreated;
            MiscFileName = fileName;
            GetMiscellaneousFileType(fileName);
            LinkedLayoutName = linkedLayoutName;
        }

        public override string FileName => MiscFileName;
        public override long FileSize => 0;
        public override string Guid => ID;

        /// <summary>
        /// A 36-character prefix matches the length of a hyphenated GUID, and parsing it and
        /// formatting the result with ToString normalizes ID. A video name that is too short or has
        /// no parsable prefix is still marked identified but keeps a null ID.
        /// </summary>
        private void GetMiscellaneousFileType(string fileName)
        {
            IsIdentified = false;

            if (fileName.EndsWith(PathAnalysisManager.PATH_VIDEO_FILE_SUFFIX))
            {
                FileMiscellaneousType = MiscellaneousType.PathAnalysisVideo;
                if (fileName.Length >= 36 && System.Guid.TryParse(fileName.Substring(0, 36), out var result))
                {
                    ID = result.ToString();
                }
                IsIdentified = true;
                return;
            }

            FileMiscellaneousType = MiscellaneousType.Miscellaneous;
        }
    }
}
