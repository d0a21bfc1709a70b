using XR.Utility;
using XR.Waypoints;
using System;
using UnityEngine;

/// <summary>
/// This class is used for Panoramic Point-based waypoints for use in Panoramic Tours.
/// </summary>
public class PanoramicWaypoint : Waypoint
{
    public PanoramicPointBehaviour LinkedPanoImage;

    /// <summary>
    /// Constructor to create a Panoramic Point-based waypoint
    /// </summary>
    public PanoramicWaypoint(string name, 
                             string description, 
                             WaypointType type, 
                             Vector3 position, 
                             float rotation, 
                             PanoramicPointBehaviour panoImage)
    {
        Name = name;
        Description = description;
        Type = type;
        Position = position.ToFullString();
        ViewRotation = rotation;
        // No indicator yet. PanoramicWaypointIndicator.SetWaypointDefinition links one later.
        LinkedIndicator = null;
        LinkedPanoImage = panoImage;

        // Runs last so it sees every field assigned above.
        Initialise();
    }
}
