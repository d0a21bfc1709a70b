/*
 * Drives the local view of another session user: target pose, avatar data, host status, anchor id,
 * controllers, pointer and pointer pins. Every rotation here is passed as a Vector3, not a
 * Quaternion.
 */
using UnityEngine;

namespace XR.MultiUserClient
{
    /// <summary>
    ///  Enables the display and state management of remote users in a networked sessions.
    /// </summary>
    public interface IRemoteUserBase
    {
        void PromoteUserToHost();
        void SetTargetTransform(Vector3 position, Vector3 rotation);
        void SetUserData(XRServer.AvatarData data);
        void SetAnchorId(string id);
        void SetHostState(bool isHost);
        void SetAvatarState(bool isShowing);
        void SetControllerTransform(Vector3 pPosition, Vector3 pRotation, Vector3 sPosition, Vector3 sRotation);
        void SetPointerTransform(bool transmit, Vector3 position, Vector3 rotation, float length);
        /// <summary>
        /// Pins are created and deleted by the same int index, so the index identifies one pin.
        /// </summary>
        void CreatePointerPin(string meshName, int index, Vector3 position, Vector3 rotation, int componentInstanceID);
        void DeletePointerPin(int index);
        void TeleportToThisUser();
    }
}
