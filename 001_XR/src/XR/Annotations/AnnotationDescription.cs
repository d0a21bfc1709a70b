/*
 * XML-bound descriptions of an annotation's font and of its boundary shape, alignment, edge and
 * fill. Values are kept as raw attribute strings, except the font size, which is parsed as an int.
 */
using System.Xml.Serialization;

namespace XR.Annotations
    {
    public class AnnotationFont
        {
        [XmlAttribute("Name")]
        public string Name;
        /// <summary>
        /// -1 marks an absent size; SnapshotAnnotation.GetFontSize only uses values above zero and
        /// otherwise falls back to 16.
        /// </summary>
        [XmlAttribute("size")]
        public int Size = -1;
        [XmlAttribute("RGB")]
        public string Colour;
        }

    public class AnnotationBoundary
        {
        [XmlAttribute("shape")]
        public string ShapeType;
        [XmlAttribute("horizontal_alignment")]
        public string HorizontalAlignmentMode;
        [XmlAttribute("vertical_alignment")]
        public string VerticalAlignmentMode;

        [XmlElement("edge")]
        public AnnotationBoundaryEdge EdgeDefinition;
        [XmlElement("fill")]
        public AnnotationBoundaryFill FillDefinition;
        }

    public class AnnotationBoundaryEdge
        {
        [XmlAttribute("RGB")]
        public string Colour;
        [XmlAttribute("style")]
        public string LineStyle;
        [XmlAttribute("thickness")]
        public string LineThickness;
        }

    public class AnnotationBoundaryFill
        {
        [XmlAttribute("RGB")]
        public string Colour;
        [XmlAttribute("style")]
        public string Style;
        [XmlAttribute("bitmap")]
        public string BitmapFilePath;
        [XmlAttribute("opacity")]
        public string Opacity01;
        }
    }
