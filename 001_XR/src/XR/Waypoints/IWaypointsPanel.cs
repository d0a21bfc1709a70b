using UnityEngine;

namespace XR.Waypoints
{
    /// <summary>
    /// Interface that can be used to communicate with the waypoint panel by the waypoint indicators
    /// </summary>
    public interface IWaypointsPanel
    {
        /// <summary>
        /// The panel's transform, for indicators to place themselves against.
        /// </summary>
        Transform Transform { get; }

        void ExitWaypointEdit();
        void DeleteWaypoint(Waypoint waypointToDelete);
        void ShowPanel();
    }
}
