/*
 * Attributes of a saved material's Colour element: colour channels plus metallic and smoothness,
 * read back by CustomMaterialsBehaviour when loading.
 */
using System.Xml.Serialization;

namespace XR.SwapMaterial
{
    public class CustomMaterialProperties
    {
        [XmlAttribute("Smoothness")]
        public float Smoothness;

        [XmlAttribute("Metallic")]
        public float Metallic;

        [XmlAttribute("Alpha")]
        public float Alpha;

        [XmlAttribute("Blue")]
        public float Blue;

        [XmlAttribute("Green")]
        public float Green;

        [XmlAttribute("Red")]
        public float Red;
    }
}
