/*
 * XML shapes for teleport data: repeated point and area elements, with coordinates kept as string
 * attributes, Position for points and cornerA and cornerB for areas.
 */
using System.Xml.Serialization;

namespace XR.ProductionLayout
{
    public class LayoutTeleport
    {
        [XmlElement("point")]
        public LayoutTeleportPoint[] point;

        [XmlElement("area")]
        public LayoutTeleportArea[] area;
    }

    public class LayoutTeleportPoint
    {
        [XmlAttribute]
        public string Position;
    }

    public class LayoutTeleportArea
    {
        [XmlAttribute]
        public string cornerA;
        [XmlAttribute]
        public string cornerB;
    }
}
