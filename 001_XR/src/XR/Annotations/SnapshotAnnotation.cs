using System.Xml.Serialization;

namespace XR.Annotations
    {

    /// <summary>
    /// XML annotation record. Position, anchor and font size each have fallback sources, read
    /// through the getters below.
    /// </summary>
    public class SnapshotAnnotation
        {
        [XmlAttribute("text")]
        public string Text;
        [XmlAttribute("position")]
        public string Position;
        /// <summary>
        /// Legacy capitalised attribute. It is read only when the lowercase "position" is empty.
        /// </summary>
        [XmlAttribute("Position")]
        public string PositionLegacy;
        /// <summary>
        /// -1 means unset. GetFontSize treats any value of zero or below as missing.
        /// </summary>
        [XmlAttribute]
        public int Size = -1;
        [XmlAttribute]
        public string Anchor; 
        [XmlElement("font")]
        public AnnotationFont FontDescriptor;
        [XmlElement("boundary")]
        public AnnotationBoundary BoundaryDescriptor;
        [XmlArray("associations")]
        [XmlArrayItem("association")]
        public AnnotationAssociation[] Associations;

        /// <summary>
        /// Grabs the first valid positional value from the various input fields that exist.
        /// </summary>
        public string GetPositionValue()
            {
            if (!string.IsNullOrEmpty(Position))
                {
                return Position;
                }

            if (!string.IsNullOrEmpty(PositionLegacy))
                {
                return PositionLegacy;
                }

            return string.Empty;
            }

        /// <summary>
        /// Grabs the first valid anchor value from the various input fields that exist.
        /// </summary>
        public string GetAnchorPositionValue()
            {
            if (!string.IsNullOrEmpty(Anchor))
                {
                return Anchor;
                }

            if (Associations != null && Associations.Length > 0)
                {
                for (int i = 0; i < Associations.Length; i++)
                    {
                    if (!string.IsNullOrEmpty(Associations[i].AnchorInstancePositionXYZ))
                        {
                        return Associations[i].AnchorInstancePositionXYZ;
                        }
                    }
                }

            return string.Empty;
            }

        /// <summary>
        /// Grabs the first valid font size from the various input fields that exist.
        /// </summary>
        public int GetFontSize()
            {
            if (Size > 0)
                {
                return Size;
                }

            if (FontDescriptor != null && FontDescriptor.Size > 0)
                {
                return FontDescriptor.Size;
                }

            return 16;
            }
        }
    }
