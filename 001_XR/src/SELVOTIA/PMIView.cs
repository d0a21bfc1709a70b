/*
 * Maps a View3D XML element: camera, extent and clipping settings read from attributes, a list of
 * dimensions, and DimId references.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace SELVOTIA
{
    public class PMIView : PMIElement
    {
        [XmlAttribute("id")]
        public int ID;

        [XmlAttribute("viewName")]
        public string ViewName;

        [XmlAttribute("usage")]
        public string Usage;

        [XmlAttribute("origin")]
        public string Origin;

        [XmlAttribute("xVex")]
        public string XVex;

        [XmlAttribute("yVex")]
        public string YVex;

        [XmlAttribute("autofit")]
        public string AutoFit;

        [XmlAttribute("scale")]
        public float Scale;

        [XmlAttribute("zclip")]
        public float ZClip;

        [XmlAttribute("zmin")]
        public float ZMin;

        [XmlAttribute("zmax")]
        public float ZMax;

        [XmlAttribute("perspective")]
        public string perspective;

        [XmlAttribute("pdist")]
        public float PDist;

        [XmlAttribute("xmin")]
        public float XMin;

        [XmlAttribute("xmax")]
        public float XMax;

        [XmlAttribute("ymin")]
        public float YMin;

        [XmlAttribute("ymax")]
        public float YMax;

        [XmlAttribute("cameraTarget")]
        public string CameraTarget;

        [XmlElement("Dimension")]
        public List<PMIDimension> Dimensions;

        [XmlElement("DimId")]
        public List<ViewDimension> ViewDimensions;

        /// <summary>
        /// A view counts as empty, and its parent part or definition removes it, when it holds no
        /// DimId entries. Its Dimensions list is not checked, so a view with dimensions but no
        /// DimId is still removed.
        /// </summary>
        public override bool SanitizeElement()
        {
            return ViewDimensions.Count == 0;
        }
        
    }
}
