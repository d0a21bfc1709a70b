/*
 * Root Configuration element wrapping one saved configuration definition for XML.
 */
using System.Xml.Serialization;

namespace XR.SwapMaterial
{
    [XmlRoot("Configuration")]
    public class MaterialConfigurationDefinition
    {
        public ConfigurationDefinition ConfigurationDefinition;
    }
}
