using Unity.Netcode;
using UnityEngine;

namespace XR.MultiUserClient
{
    /// <summary>
    /// Network ownership of the object a component sits on, read from its NetworkObject.
    /// </summary>
    public static class NetworkObjectExtensions
    {
        /// <summary>
        /// True when the local client owns the network object of this game object, so its changes
        /// are the ones the others follow. An object that is not networked has no authority.
        /// </summary>
        public static bool HasAuthority(this GameObject gameObject)
        {
            var networkObject = gameObject.GetComponentInParent<NetworkObject>(true);
            return networkObject != null && networkObject.IsSpawned && networkObject.IsOwner;
        }

        /// <summary>
        /// The id of the client that owns the network object of this game object.
        /// </summary>
        public static ulong NetworkID(this GameObject gameObject)
        {
            var networkObject = gameObject.GetComponentInParent<NetworkObject>(true);
            return networkObject != null ? networkObject.OwnerClientId : NetworkManager.ServerClientId;
        }
    }
}
