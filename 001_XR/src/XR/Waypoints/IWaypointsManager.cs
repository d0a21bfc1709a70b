/*
 * Manages a session's waypoints: it lists them with their indicators, exposes whether editing is
 * allowed and whether they are visible, and handles teleport, edit, delete, add, save and reset.
 * It also holds the waypoints panel it works with.
 */
using System;
using System.Collections.Generic;

namespace XR.Waypoints
{
    public interface IWaypointsManager
    {
        event Action<bool> CanEditStatusChange;

        List<WaypointIndicator> WaypointIndicators { get; }
        bool CanEdit { get; }
        bool WaypointsVisible { get; }
        IWaypointsPanel WaypointsPanel { get; }
        /// <summary>
        /// OverrideWaypoints is the only member a caller can set.
        /// </summary>
        List<Waypoint> OverrideWaypoints { get; set; }

        void TeleportToWaypoint(Waypoint waypointSelected);
        void EditWaypoint(Waypoint waypointSelected);
        void DeleteWaypoint(Waypoint waypointSelected);
        /// <summary>
        /// Save and reset report completion through the onComplete callback rather than a return
        /// value.
        /// </summary>
        void SaveWaypointsExperience(Action onComplete);
        void ResetWaypointsExperience(Action onComplete);
        void SetWaypointsVisibility(bool visibility);
        void AddNewWaypoint(WaypointType waypointType);
        void NotifyWaypointEdit(Waypoint editedWaypoint);
        void ProcessWaypoints();
        void ManualToggleWaypointPanelActiveStatus(bool active);
    }
}
