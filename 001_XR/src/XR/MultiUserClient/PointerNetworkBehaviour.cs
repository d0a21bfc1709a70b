using Unity.Netcode;
using UnityEngine;
using XR.Utility;
using XRServer;

namespace XR.MultiUserClient
{
    /// <summary>
    /// The networked laser pointer of one user's controller: how it is drawn, whether it is the
    /// user's primary pointer, and its pose, which the owner sends and every other user receives.
    /// </summary>
    public class PointerNetworkBehaviour : NetworkBehaviour
    {
        /// <summary>
        /// The owner chooses how its laser is drawn for the others.
        /// </summary>
        public readonly NetworkVariable<LaserVisualState> CurrentLaserVisualState =
            new NetworkVariable<LaserVisualState>(LaserVisualState.NotSet, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

        /// <summary>
        /// Set by the server when it creates the pointer: the primary pointer follows the user's
        /// pointer ray, any other the menu ray.
        /// </summary>
        public readonly NetworkVariable<bool> IsPrimaryPointer =
            new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        private IPointerBehaviour _pointerBehaviour;

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            _pointerBehaviour = ClientServerManager.Instance.CreateBehaviour<IPointerBehaviour>(this);
            VerboseDebug.Log($"PointerNetworkBehaviour.OnNetworkSpawn() primary={IsPrimaryPointer.Value} laser={CurrentLaserVisualState.Value} [ID={OwnerClientId}]", LogType.Log);
        }

        /// <summary>
        /// The owner sends its pointer pose (in the space of the pointer's parent) and length.
        /// </summary>
        [ServerRpc]
        public void SetClientTransformServerRpc(Vector3 position, Vector3 rotation, float length)
        {
            _pointerBehaviour?.SetTransform(position, rotation, length);
            PointerTransformClientRpc(position, rotation, length);
        }

        /// <summary>
        /// Every other user moves this pointer to the pose its owner sent.
        /// </summary>
        [ClientRpc]
        private void PointerTransformClientRpc(Vector3 position, Vector3 rotation, float length)
        {
            if (!IsOwner)
            {
                _pointerBehaviour?.SetTransform(position, rotation, length);
            }
        }
    }
}
