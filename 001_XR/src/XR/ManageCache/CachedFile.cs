/*
 * Abstract cache entry base that declares its guide, scan and panoramic subclasses so
 * XmlSerializer can read and write them through the base type.
 */
using System.Xml.Serialization;
using Solrelia.PathAnalysis;
using XR.External;

namespace XR.ManageCache
{
    [XmlInclude(typeof(GuideCachedFile))]
    [XmlInclude(typeof(ScanCachedFile))]
    [XmlInclude(typeof(PanoramicCachedFile))]
    public abstract class CachedFile : BaseCachedFile
    {
    }
}
