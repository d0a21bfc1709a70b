/*
 * XML form of one saved configuration: its name plus repeated Material change elements.
 */
using System.Xml.Serialization;

namespace XR.SwapMaterial
{
    public class ConfigurationDefinition
    {
        public string ConfigurationName;

        [XmlElement("Material")]
        public MaterialChange[] materialChanges;
    }
}
