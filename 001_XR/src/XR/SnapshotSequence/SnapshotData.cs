/*
 * Defines the XmlSerializer shape of snapshots.xml: a root with a title and description that holds
 * repeated snapshot elements, each with a camera, instance lists and annotations. A static helper
 * rewrites snapshot names into lookup keys.
 */
using System.Xml.Serialization;
using UnityEngine;
using XR.Annotations;

namespace XR.SnapshotSequence
{
    // XML Serializable access for the snapshot sequence data
    // used to read the snapshots.xml within an experience package
    [XmlRoot("snapshots")]
    public class SnapshotData
    {
        /// <summary>
        /// Drops the first eight characters, then makes sure there is a "0:" prefix and a ":"
        /// suffix. For example, "XXXXXXXX3:7" becomes "3:7" and then "0:3:7:". Names of eight
        /// characters or fewer are logged and returned unchanged, and a null name throws on Length.
        /// </summary>
        public static string PrepareNameForInstanceLookup(string unpreparedName)
        {
            string preparedName = "";
            if (unpreparedName.Length <= 8)
            {
                Debug.LogWarning("Snapshot name is not valid [" + unpreparedName + "]");
                return unpreparedName;
            }

            preparedName = unpreparedName.Substring(8, unpreparedName.Length - 8);

            if (!preparedName.StartsWith("0:"))
            {
                preparedName = "0:" + preparedName;
            }

            if (!preparedName.EndsWith(":"))
            {
                preparedName += ":";
            }

            return preparedName;
        }

        [XmlAttribute]
        public string title;

        [XmlAttribute]
        public string description;

        [XmlElement("snapshot")]
        public SnapshotEntry[] snapshots;
    }


    // XML Serializable access for the snapshot sequence data
    // used to read the snapshots.xml within an experience package
    public class SnapshotEntry
    {
        [XmlAttribute]
        public string name;

        [XmlAttribute]
        public string description;

        [XmlAttribute]
        public string image;

        [XmlAttribute]
        public string embedded_image;

        public SnapshotCamera camera;

        [XmlArray("display_instances")]
        [XmlArrayItem("instance")]
        public SnapshotInstance[] instances;

        [XmlArray("transparent_instances")]
        [XmlArrayItem("instance")]
        public SnapshotInstance[] transparentInstances;

        [XmlArray("annotations")]
        [XmlArrayItem("annotation")]
        public SnapshotAnnotation[] annotations;

        /// <summary>
        /// Annotation elements placed directly under the snapshot element, read alongside the
        /// wrapped annotations list.
        /// </summary>
        [XmlElement("annotation")]
        public SnapshotAnnotation[] annotationsLegacy;

        /// <summary>
        /// Prefers the wrapped list over the direct elements whenever it is non-null, even if it is
        /// empty. Returns null when neither was read.
        /// </summary>
        public SnapshotAnnotation[] GetAnnotations()
        {
            if (annotations != null)
            {
                return annotations;
            }

            if (annotationsLegacy != null)
            {
                return annotationsLegacy;
            }

            return null;
        }
    }
}
