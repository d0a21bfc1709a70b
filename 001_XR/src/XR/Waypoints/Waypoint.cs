/*
 * Holds one waypoint in two forms: XML-serialised fields, with the position kept as the string
 * Position, and XmlIgnore runtime fields, including the parsed WaypointPosition and links to its
 * indicator and list row. The constructors, Initialise and SetPosition keep the string and vector
 * in step; an object built by the XML serialiser has only the string until Initialise is called.
 */
using System;
using System.Xml.Serialization;
using UnityEngine;
using XR.Utility;

namespace XR.Waypoints
{
    [Serializable]
    public class Waypoint
    {
        [XmlElement]
        public string Name;
        [XmlElement]
        public string Description;

        [XmlElement]
        public WaypointType Type = WaypointType.Undefined;

        [XmlElement]
        public string Position;

        [XmlElement]
        public float ViewRotation;

        // The following elements are excluded from being serialized
        [XmlIgnore]
        public Vector3 WaypointPosition;
        [XmlIgnore]
        public IWaypointIndicator LinkedIndicator;
        [XmlIgnore]
        public IWaypointIdentifierRow LinkedRow;

        public Waypoint()
        {

        }

        /// <summary>
        /// Copies only the serialised fields, so the copy has no linked indicator or row, and
        /// rebuilds WaypointPosition from the copied string.
        /// </summary>
        public Waypoint(Waypoint original)
        {
            Name = original.Name;
            Description = original.Description;
            Type = original.Type;
            Position = original.Position;
            ViewRotation = original.ViewRotation;
            
            Initialise();
        }

        public Waypoint(string name, string description, WaypointType type, Vector3 position, float rotation)
        {
            Name = name;
            Description = description;
            Type = type;
            Position = position.ToFullString();
            ViewRotation = rotation;
            LinkedIndicator = null;
            
            Initialise();
        }

        public void Initialise()
        {
            WaypointPosition = Position.ToVector3();

            if (Type == WaypointType.Undefined)
            {
                Type = WaypointType.FeetPosition; // backwards compatibility with existing waypoints.
            }
        }

        /// <summary>
        /// Updates the vector and the string together; assigning WaypointPosition alone leaves
        /// Position holding the old value.
        /// </summary>
        public void SetPosition(Vector3 position)
        {
            WaypointPosition = position;
            Position = position.ToFullString();
        }
    }
}
