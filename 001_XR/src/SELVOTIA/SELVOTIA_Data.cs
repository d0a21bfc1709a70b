using System.Xml.Serialization;

namespace SELVOTIA
{
    /// <summary> Container for a set of indices used by PMI</summary>
    public struct PMIFsolFaces
    {
        /// <summary>
        /// Three indices that make up one triangle, read from the p1 to p3 XML attributes.
        /// </summary>
        [XmlAttribute("p1")]
        public int P1;
        [XmlAttribute("p2")]
        public int P2;
        [XmlAttribute("p3")]
        public int P3;
    } // End struct PMIFsolFaces

    /// <summary> Container for a set of vertices used by PMI</summary>
    public struct PMIFsolVertices
    {
        /// <summary>
        /// The attribute names in this struct must match the lowercase names used in the XML.
        /// </summary>
        [XmlAttribute("x")]
        public float X;
        [XmlAttribute("y")]
        public float Y;
        [XmlAttribute("z")]
        public float Z;
    } // End struct PMIFsolVertices

    /// <summary> Container for a set of normals used by PMI</summary>
    public struct PMIFsolNormals
    {
        /// <summary>
        /// Normal read from x, y and z attributes, with the same layout as PMIFsolVertices.
        /// </summary>
        [XmlAttribute("x")]
        public float X;
        [XmlAttribute("y")]
        public float Y;
        [XmlAttribute("z")]
        public float Z;
    } // End struct PMIFsolNormals


    /// <summary>
    /// Links a view to a dimension by its id attribute.
    /// </summary>
    public struct ViewDimension {
        [XmlAttribute("id")]
        public int id;
    }
} // End namespace SELVOTIA
