namespace XR.Waypoints
{
    /// <summary>
    /// Components representing active panel items implement an IWaypointIdentifierRow interface.
    /// </summary>
    public interface IWaypointIdentifierRow
    {
        /// <summary>
        /// Refreshes how the row looks after a waypoint changes.
        /// </summary>
        void UpdateVisuals();
    }
}
