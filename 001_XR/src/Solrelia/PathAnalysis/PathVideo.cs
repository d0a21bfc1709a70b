using System;
using System.Globalization;
using System.Xml.Serialization;
using UnityEngine;
using XR.Utility;

namespace Solrelia.PathAnalysis
{
    /// <summary>
    /// A video recorded with a path analysis: from the user's head or from an external camera
    /// placed in the layout. The video itself lives on the project server under PathVideoGUID and
    /// is cached as &lt;GUID&gt;PA-Video.mp4; until it is uploaded its bytes are held in VideoBytes.
    /// Stored in pathAnalysis.xml with the definition; positions are kept as text in XR space, as
    /// the path nodes are.
    /// </summary>
    public class PathVideo
    {
        [XmlAttribute("Name")]
        public string Name;

        [XmlAttribute("Type")]
        public PathAnalysisManager.PathVideoType Type;

        [XmlAttribute("Guid")]
        public string PathVideoGUIDString;

        [XmlIgnore]
        public Guid PathVideoGUID
        {
            get => string.IsNullOrEmpty(PathVideoGUIDString) ? Guid.Empty : new Guid(PathVideoGUIDString);
            set => PathVideoGUIDString = value.ToString();
        }

        /// <summary>
        /// Width and height in pixels, as "width,height".
        /// </summary>
        [XmlAttribute("Resolution")]
        public string VideoResolutionString;

        [XmlIgnore]
        public Vector2Int VideoResolution
        {
            get
            {
                if (!string.IsNullOrEmpty(VideoResolutionString))
                {
                    string[] values = VideoResolutionString.Split(',');
                    if (values.Length == 2
                        && int.TryParse(values[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int width)
                        && int.TryParse(values[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int height))
                    {
                        return new Vector2Int(width, height);
                    }
                }

                return new Vector2Int(0, 0);
            }
            set => VideoResolutionString = value.x.ToString(CultureInfo.InvariantCulture) + "," + value.y.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Where the external camera stood; empty for a head view video.
        /// </summary>
        [XmlAttribute("ExternalViewPosition")]
        public string ExternalViewPositionString;

        [XmlIgnore]
        public Vector3 ExternalViewPosition
        {
            get { return ExternalViewPositionString.ToVector3().ToWorldSpace(); }
            set { ExternalViewPositionString = value.ToXRSpace().ToFullString(); }
        }

        /// <summary>
        /// The recorded file's bytes until they are uploaded; null once the video is online.
        /// </summary>
        [XmlIgnore]
        public byte[] VideoBytes;
    }
}
