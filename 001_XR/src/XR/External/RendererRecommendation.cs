/*
 * Name and value pair read from the XML attributes "Name" and "Value".
 */
using System.Xml.Serialization;

namespace XR.External
{
    public class RendererRecommendation
    {
        [XmlAttribute] public string Name;
        [XmlAttribute] public string Value;
    }
}
