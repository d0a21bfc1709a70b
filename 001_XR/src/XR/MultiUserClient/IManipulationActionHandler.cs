/*
 * Sends manipulation-box and sectioning-plane changes to the network, with SetActiveState toggling
 * the handler. Each call has a counterpart on IManipulationActionListener.
 */
using UnityEngine;

namespace XR.MultiUserClient
{
    public interface IManipulationActionHandler
    {
        void SetActiveState(bool isActive);
        void NetworkedClearManipulationBox();
        void NetworkedEncapsulateModels(int index, bool grouped);
        void NetworkedPositionSectioningPlane(int planeIndex, Vector3 position);
        void NetworkedManipulationBoxTransform(Vector3[] transformVectors);
    }
}
