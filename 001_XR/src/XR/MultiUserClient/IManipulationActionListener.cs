/*
 * Receiving counterpart of IManipulationActionHandler. Box transforms travel as a bare Vector3
 * array, so sender and receiver must agree on element order.
 */
using UnityEngine;

namespace XR.MultiUserClient
{
    public interface IManipulationActionListener
    {
        void SetActionHandler(IManipulationActionHandler handler);
        void ClearManipulationBox();
        void EncapsulateModels(int index, bool grouped);
        void PositionSectioningPlane(int planeIndex, Vector3 position);
        void UpdateManipulationBoxTransform(Vector3[] vectors);
    }
}
