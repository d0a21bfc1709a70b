/*
 * Holds one saved line segment in a form XmlSerializer can write: shape, colour and positions are
 * stored as strings. The read-only properties parse those strings back into a LineType, a Color
 * and a Vector3 list each time they are read.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;
using XR.Utility;

namespace MeshLineRenderer
{
    public class MeshLine
    {
        [XmlElement("InstanceID")]
        public int InstanceId;

        [XmlElement("Shape")]
        public string LineTypeString;

        [XmlElement("Width")]
        public float Width;

        [XmlElement("Colour")]
        public string ColourString;

        [XmlElement("LineEndSegment")]
        public bool EndSegment;

        [XmlArray("Positions")]
        [XmlArrayItem("Position")]
        public List<string> PositionStrings;

        public LineType LineType
        {
            get
            {
                // Any string other than Triangle, Square or Circle, null included, falls back to
                // FlatRibbon.
                return LineTypeString switch
                {
                    "Triangle" => LineType.Triangle,
                    "Square" => LineType.Square,
                    "Circle" => LineType.Circle,
                    _ => LineType.FlatRibbon,
                };
            }
        }

        public Color LineColour
        {
            get
            {
                return ColourString.ToColor();
            }
        }

        [XmlIgnore]
        public List<Vector3> LinePositions
        {
            // A new list is built on every read, so a caller such as EncodeLineSegmentData can
            // insert its two header points without changing PositionStrings.
            get
            {
                List<Vector3> points = new();

                foreach(string p in PositionStrings)
                {
                    points.Add(p.ToVector3());
                }
                return points;

            }
        }
    }
}
