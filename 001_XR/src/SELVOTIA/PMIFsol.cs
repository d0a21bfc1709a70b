/*
 * Maps an Fsol XML element. It holds string identifiers, type and visibility, an integer colour,
 * and lists read from its v, vn and f child elements into vertex, normal and face entries.
 */
using System.Xml.Serialization;
using System.Collections.Generic;

namespace SELVOTIA
{
    public class PMIFsol
    {
        [XmlAttribute("id")]
        public string ID;

        [XmlAttribute("type")]
        public string Type;

        [XmlAttribute("subtype")]
        public string SubType;

        [XmlAttribute("fsolId")]
        public string FsolID;

        [XmlAttribute("vis")]
        public string Visible;

        [XmlAttribute("col")]
        public int Colour;

        [XmlElement("v")]
        public List<PMIFsolVertices> Vertices;

        [XmlElement("vn")]
        public List<PMIFsolNormals> Normals;

        [XmlElement("f")]
        public List<PMIFsolFaces> Faces;
    }
}
