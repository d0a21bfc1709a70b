/*
 * Holds one line of a dimension as read from XML attributes: its type, start and end coordinates,
 * a visibility flag, and a colour given both as one col value and as separate red, green and blue
 * integers.
 */
using System.Xml.Serialization;

namespace SELVOTIA
{
    public class PMIDimLine
    {
        [XmlAttribute("type")]
        public string Type;

        [XmlAttribute("subType")]
        public string SubType;

        [XmlAttribute("start")]
        public float[] StartPos;

        [XmlAttribute("end")]
        public float[] EndPos;

        [XmlAttribute("vis")]
        public string Visible;

        [XmlAttribute("col")]
        public float Colour;

        [XmlAttribute("col_r")]
        public int ColR;

        [XmlAttribute("col_g")]
        public int ColG;

        [XmlAttribute("col_b")]
        public int ColB;
    }
}
