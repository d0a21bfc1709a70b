/*
 * Wraps applied locations so each serializes as a repeated AppliedLocation element.
 */
using System.Xml.Serialization;

namespace XR.SwapMaterial
{
    public class MaterialAppliedLocations
    {
        [XmlElement("AppliedLocation")]
        public MaterialAppliedLocation[] materialAppliedLocations;
    }
}
