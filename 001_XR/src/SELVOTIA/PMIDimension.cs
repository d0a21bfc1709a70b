/*
 * Maps a Dimension XML element. It carries id, type, graphics count and tag attributes, plus lists
 * built from its Line and Fsol child elements.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace SELVOTIA
{
    public class PMIDimension : PMIElement
    {
        [XmlAttribute("id")]
        public int ID;

        [XmlAttribute("type")]
        public string Type;

        [XmlAttribute("subType")]
        public string SubType;

        [XmlAttribute("ngraphics")]
        public int NGraphics;

        [XmlAttribute("tag")]
        public string Tag;

        [XmlElement("Line")]
        public List<PMIDimLine> DimensionLines;

        [XmlElement("Fsol")]
        public List<PMIFsol> Fsols;
    }
}
