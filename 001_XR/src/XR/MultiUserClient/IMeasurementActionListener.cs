/*
 * Applies received measurements locally. Each point comes with the name of the mesh it lies on:
 * two pairs (meshA, pointA, meshB, pointB) for two-point rulers, and one pair otherwise.
 */
using UnityEngine;

namespace XR.MultiUserClient
{
    public interface IMeasurementActionListener
    {
        void SetActionHandler(IMeasurementActionHandler handler);
        void MeasurementPointToPoint(int instanceId, string meshA, Vector3 pointA, string meshB, Vector3 pointB);
        void MeasurementOffset(int instanceId, string meshA, Vector3 pointA, string meshB, Vector3 pointB);
        void MeasurementPointToFloor(int instanceId, string mesh, Vector3 point);
        void MeasurementPosition(int instanceId, string mesh, Vector3 point);
    }
}
