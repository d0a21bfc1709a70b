/*
 * XML-bound records that link an annotation to a scene instance by name, with an optional anchor
 * point, and describe a leader line's anchor, thickness, style and colour. Every value is kept as
 * a raw string for callers to parse.
 */
using System.Xml.Serialization;

namespace XR.Annotations
    {
    /// <example>
    ///   <association anchor_instance_name="Chassis Weldment-5" anchor_instance_xyz="4.3,21.92,8.99">
    ///     <leader anchor="3.9,27.498,9.085" thickness="3" style="dashed" RGB="102.0722040405182" />
    ///   </association>
    ///   <association anchor_instance_name="__aselectionbox">
    ///   </association>
    /// </example>
    public class AnnotationAssociation
        {
        [XmlAttribute("anchor_instance_name")]
        public string AnchorInstanceName;
        /// <summary>
        /// When an annotation has no Anchor attribute, SnapshotAnnotation uses the first non-empty
        /// one of these as its anchor.
        /// </summary>
        [XmlAttribute("anchor_instance_xyz")]
        public string AnchorInstancePositionXYZ;
        }

    public class AnnotationAssociationLeader
        {
        [XmlAttribute("anchor")]
        public string AnchorPosition; 
        [XmlAttribute("thickness")]
        public string LineThickness;
        [XmlAttribute("style")]
        public string Style;
        [XmlAttribute("RGB")]
        public string Colour;
        }
    }
