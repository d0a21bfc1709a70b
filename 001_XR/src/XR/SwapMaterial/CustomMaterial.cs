/*
 * XML form of one saved material: a Name attribute and a nested Colour element.
 */
using System.Xml.Serialization;

namespace XR.SwapMaterial
{
    public class CustomMaterial
    {
        [XmlAttribute("Name")]
        public string MaterialName;

        [XmlElement("Colour")]
        public CustomMaterialProperties MaterialProperties;
    }
}
