namespace XR.Waypoints
{
    /// <summary>
    /// Flags the state of the waypoint so that we know how to process the state of the waypoint and waypoint panel
    /// </summary>
    public enum WaypointsAvailabilityState
    {
        /// <summary>
        /// Flags that the waypoints for the current experience being viewed are available
        /// </summary>
        HasExperience = 0,
        /// <summary>
        /// Flags that there are no experiences to indicate waypoints on
        /// </summary>
        NoExperience = 1,
        /// <summary>
        /// Flags that there is currently no valid licence for waypoints and the user should be informed
        /// </summary>
        FeatureDisabled = 2,
        /// <summary>
        /// Flags that waypoints are present but the current saved waypoints had some error and we should inform the user
        /// </summary>
        ExperienceError = 3,
        /// <summary>
        /// Undefined state where we do not know the state at present
        /// </summary>
        Undefined = 4
    }
}
