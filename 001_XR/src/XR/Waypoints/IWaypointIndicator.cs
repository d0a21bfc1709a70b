using UnityEngine;

namespace XR.Waypoints
{
    /// <summary>
    /// Waypoint indicators (visible representations of a waypoint position using the waypoint assigns a material) implement IWaypointIndicator interface
    /// </summary>
    public interface IWaypointIndicator
    {
        WaypointIndicatorLabel Label { get; }
        Transform Transform { get; }

        /// <summary>
        /// Marks whether this indicator's waypoint is currently being edited.
        /// </summary>
        void SetBeingEditedState(bool isBeingEdited);
        /// <summary>
        /// Pass false to refresh the look without moving the indicator.
        /// </summary>
        void UpdateVisuals(bool updatePosition = true);
    }
}
