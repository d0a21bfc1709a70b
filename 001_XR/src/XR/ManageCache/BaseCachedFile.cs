/*
 * Abstract, XML-serialisable record of one cached file: its type, path, creation time and whether
 * it was recognised. The XmlInclude attributes let XmlSerializer write and read the listed derived
 * types through base-typed references. Subclasses supply the name, size and id.
 */
namespace XR.ManageCache
{
    using External;
    using System;
    using System.Xml.Serialization;

    [XmlInclude(typeof(ModelCachedFile))]
    [XmlInclude(typeof(DataCachedFile))]
    [XmlInclude(typeof(MiscellaneousCachedFile))]
    [XmlInclude(typeof(ExperienceCachedFile))]
    [XmlInclude(typeof(OutputCachedFile))]
    public abstract class BaseCachedFile
    {
        [XmlElement]
        public CachedFileType FileType;

        [XmlElement]
        public string FilePath;

        /// <summary>
        /// Serialised as an xs:dateTime value.
        /// </summary>
        [XmlElement(DataType = "dateTime")]
        public DateTime DateCreated;

        [XmlElement]
        public bool IsIdentified;

        public abstract string FileName { get; }
        public abstract long FileSize { get; }
        public abstract string Guid { get; }

        /// <summary>
        /// Deletes this cache entry's file from disk
        /// </summary>
        public void DeleteCachedFile()
        {
            // The existence check makes deleting an entry whose file is already gone do nothing.
            if (System.IO.File.Exists(FilePath))
            {
                System.IO.File.Delete(FilePath);
            }
        }
    }
}
