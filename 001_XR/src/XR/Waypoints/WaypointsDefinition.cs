/*
 * Holds the XML-serialised list of waypoints, with a copy constructor that builds a new Waypoint
 * from each original and an Initialise pass over every waypoint.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace XR.Waypoints
{
	[XmlRoot("WaypointsDefinition")]
	[System.Serializable]
	public class WaypointsDefinition
	{
		[XmlArray("Waypoints")]
		[XmlArrayItem("Waypoint")]
		public List<Waypoint> Waypoints = new List<Waypoint>();

		public WaypointsDefinition() { }

		public WaypointsDefinition(WaypointsDefinition original)
		{
			foreach (Waypoint wp in original.Waypoints)
			{
				Waypoints.Add(new Waypoint(wp));
			}
		}

		public void Initialise()
		{
			foreach (Waypoint wp in Waypoints)
			{
				wp.Initialise();
			}
		}
	}
}
