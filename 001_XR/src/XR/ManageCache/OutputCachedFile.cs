/*
 * Identified cache entry for an output CAD file that also records the file's BaseModelCADFile at
 * construction; cadFile must be non-null because it is dereferenced.
 */
using System;
using System.Xml.Serialization;
using XR.External;

namespace XR.ManageCache
{
    [Serializable]
    [XmlType]
    public class OutputCachedFile : CachedFile
    {
        public OutputCachedFile() { }//xml constructor

        public OutputCachedFile(DateTime dateCreated, CADFile cadFile, string cacheFilePath)
        {
            FileType = CachedFileType.Output;
            CADFile = cadFile;
            BaseModelCADFile = cadFile.BaseModelCADFile;
            FilePath = cacheFilePath;
            DateCreated = dateCreated;

            IsIdentified = true;
        }

        //File Details
        [XmlElement]
        public CADFile CADFile;

        /// <summary>
        /// Stored as its own XML element so the base-model link is written alongside the entry.
        /// </summary>
        [XmlElement]
        public CADFile BaseModelCADFile;

        public override string FileName => CADFile.Name;
        public override long FileSize => CADFile.FileSize;
        public override string Guid => CADFile.Id.ToString();
    }
}
