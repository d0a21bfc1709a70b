/*
 * Waypoint kinds; ViewPosition is 0 and the default, and Undefined is 2.
 */
namespace XR.Waypoints
{
    public enum WaypointType
    {
        ViewPosition = 0,
        FeetPosition = 1,
        Undefined = 2
    }
}
