/*
 * Networks measurement changes, with one method for each MeasurementType except None and Surface,
 * each keyed by the ruler's instance id. Two-point rulers send an array of StringVector3Struct,
 * and floor and position rulers send a single one.
 */
namespace XR.MultiUserClient
{
    /// <summary>
    /// Handles requests to network and measurement changes.
    /// </summary>
    public interface IMeasurementActionHandler
    {
        void SetActiveState(bool isActive);
        void MeasurementPointToPoint(int instanceId, XRServer.StringVector3Struct[] positionStructs);
        void MeasurementOffset(int instanceId, XRServer.StringVector3Struct[] positionStructs);
        void MeasurementPointToFloor(int instanceId, XRServer.StringVector3Struct positionStruct);
        void MeasurementPosition(int instanceId, XRServer.StringVector3Struct positionStruct);
    }
}
