/*
 * Cache entry for a CAD model. Its name, size and Guid come from the stored CADFile, and the
 * constructor records the cache path as FilePath and tags the entry as a model.
 */
using System;
using System.Xml.Serialization;
using XR.External;

namespace XR.ManageCache
{
    [Serializable]
    [XmlType]
    public class ModelCachedFile : CachedFile
    {
        //File Details
        [XmlElement]
        public CADFile CADFile;

        public ModelCachedFile() { }//xml constructor

        public ModelCachedFile(DateTime dateCreated, CADFile cadFile, string cacheFilePath)
        {
            FileType = CachedFileType.Model;
            CADFile = cadFile;
            FilePath = cacheFilePath;
            DateCreated = dateCreated;
        }
        
        public override string FileName => CADFile.Name;
        public override long FileSize => CADFile.FileSize;
        public override string Guid => CADFile.Id.ToString();
    }
}
