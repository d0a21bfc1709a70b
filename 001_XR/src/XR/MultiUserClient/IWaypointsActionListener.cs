/*
 * Receives waypoint save notices and waypoint XML, which arrives in segments tagged with the total
 * count and an index.
 */
namespace XR.MultiUserClient
{
    public interface IWaypointsActionListener
    {
        void SetActionHandler(IWaypointsActionHandler handler);
        void NotifySave();
        void SetWaypointsXMLString(int totalSegments, int segmentIndex, string waypointsXMLString);
    }
}
