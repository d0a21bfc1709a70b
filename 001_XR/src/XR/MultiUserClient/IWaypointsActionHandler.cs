namespace XR.MultiUserClient
{
    /// <summary>
    /// Handles requests for and syncing of waypoints changes.
    /// </summary>
    public interface IWaypointsActionHandler
    {
        void SetActiveState(bool isActive);
        /// <summary>
        /// Notifies this side that the waypoints have been saved.
        /// </summary>
        void RecieveWaypointsSavedNotification();
        /// <summary>
        /// Sends the whole XML in one piece; the segmented form below is for XML sent in parts.
        /// </summary>
        void RecieveWaypointsXMLString(string waypointsXMLString);
        /// <summary>
        /// All totalSegments pieces are needed before the waypoints XML is complete.
        /// </summary>
        void RecieveWaypointsXMLStringSegment(int totalSegments, int segmentIndex, string waypointsXMLString);
    }
}
