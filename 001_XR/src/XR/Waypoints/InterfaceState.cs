namespace XR.Waypoints
{
    /// <summary>
    /// Flags the state of the waypoint panel's interface. In the edit state, a waypoint cannot be selected etc.
    /// </summary>
    public enum InterfaceState
    {
        /// <summary>
        /// Selection state is the general state which allows a waypoint to be selected for an edit
        /// </summary>
        Selection = 0,
        /// <summary>
        /// Edit state is the state flagged when a waypoint is being edited (so we can decipher which state we are in)
        /// </summary>
        Edit = 1
    }
}
