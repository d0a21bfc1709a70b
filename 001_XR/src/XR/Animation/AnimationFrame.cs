/*
 * An XML keyframe: a frame number plus the numeric location array that AnimatedNode reads poses
 * from.
 */
using System.Xml.Serialization;

namespace XR.Animation
    {
    public class AnimationFrame
        {
        [XmlAttribute("num")]
        public int FrameNumber { get; set; }

        [XmlAttribute("location")]
        public double[] Location { get; set; }
        }
    }
