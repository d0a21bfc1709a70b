// Stand-in for Netcode for GameObjects' NetworkObject: the component that makes a GameObject a network
// object. The server spawns it (it gets an id, an owner and a place in SpawnManager.SpawnedObjects, its
// NetworkBehaviours get their variables bound and OnNetworkSpawn called), changes its owner, and
// despawns it (OnNetworkDespawn, then destroyed unless asked not to).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public sealed class NetworkObject : MonoBehaviour
    {
        NetworkManager m_NetworkManager;
        List<NetworkBehaviour> m_ChildNetworkBehaviours;

        public ulong NetworkObjectId { get; internal set; }
        public ulong OwnerClientId { get; internal set; }
        public bool IsSpawned { get; internal set; }
        public bool IsPlayerObject { get; internal set; }
        /// <summary>False for objects spawned at run time (all of them here: scenes are not network-loaded).</summary>
        public bool? IsSceneObject { get; internal set; }
        public bool DestroyWithScene { get; set; }
        public bool DontDestroyWithOwner;

        public NetworkManager NetworkManager => m_NetworkManager != null ? m_NetworkManager : NetworkManager.Singleton;

        public bool IsOwner => NetworkManager != null && OwnerClientId == NetworkManager.LocalViewClientId;

        /// <summary>The NetworkBehaviours on this object and its children that belong to it.</summary>
        public List<NetworkBehaviour> ChildNetworkBehaviours
        {
            get
            {
                if (m_ChildNetworkBehaviours != null) return m_ChildNetworkBehaviours;
                m_ChildNetworkBehaviours = new List<NetworkBehaviour>();
                foreach (var behaviour in GetComponentsInChildren<NetworkBehaviour>(true))
                    if (behaviour.GetComponentInParent<NetworkObject>(true) == this)
                    {
                        behaviour.SetNetworkObject(this);
                        behaviour.NetworkBehaviourId = (ushort)m_ChildNetworkBehaviours.Count;
                        m_ChildNetworkBehaviours.Add(behaviour);
                    }
                return m_ChildNetworkBehaviours;
            }
        }

        public void Spawn(bool destroyWithScene = false) => SpawnInternal(NetworkManager.ServerClientId, false, destroyWithScene);
        public void SpawnAsPlayerObject(ulong clientId, bool destroyWithScene = false) => SpawnInternal(clientId, true, destroyWithScene);

        /// <summary>Gives the object to another client (the server only).</summary>
        public void ChangeOwnership(ulong newOwnerClientId)
        {
            if (!NetworkManager.IsServer) throw new NotServerException("Only the server can change ownership");
            NetworkManager.SpawnManager.ChangeOwnership(this, newOwnerClientId);
        }

        void SpawnInternal(ulong ownerClientId, bool playerObject, bool destroyWithScene)
        {
            var manager = NetworkManager;
            if (manager == null || !manager.IsListening)
                throw new NotListeningException($"{nameof(NetworkManager)} is not listening, start a server or host before spawning objects");
            if (!manager.IsServer)
                throw new NotServerException($"Only server can spawn {nameof(NetworkObject)}s");
            if (IsSpawned)
                throw new SpawnStateException("Object is already spawned");
            manager.SpawnManager.Spawn(this, manager, ownerClientId, playerObject, destroyWithScene);
        }

        internal void OnSpawned(NetworkManager manager, ulong id, ulong ownerClientId, bool playerObject, bool destroyWithScene)
        {
            m_NetworkManager = manager;
            NetworkObjectId = id;
            OwnerClientId = ownerClientId;
            IsPlayerObject = playerObject;
            IsSceneObject = false;
            DestroyWithScene = destroyWithScene;
            IsSpawned = true;
            var behaviours = ChildNetworkBehaviours;
            foreach (var behaviour in behaviours) behaviour.InitializeVariables();
            foreach (var behaviour in behaviours) behaviour.InternalOnNetworkSpawn();
        }

        internal void OnDespawned()
        {
            IsSpawned = false;
            foreach (var behaviour in ChildNetworkBehaviours)
                if (behaviour != null) behaviour.InternalOnNetworkDespawn();
        }

        internal void OwnerChanged(ulong previousOwner, ulong newOwner, NetworkManager manager)
        {
            OwnerClientId = newOwner;
            foreach (var behaviour in ChildNetworkBehaviours)
            {
                if (previousOwner == manager.LocalViewClientId) behaviour.OnLostOwnership();
                if (newOwner == manager.LocalViewClientId) behaviour.OnGainedOwnership();
            }
        }

        /// <summary>
        /// This stub has no public Despawn, unlike Netcode's NetworkObject, whose Despawn(bool
        /// destroy = true) lets the server despawn an object and choose whether to keep its
        /// GameObject; here the server despawns an object by destroying it.
        /// </summary>
        void OnDestroy()
        {
            // Destroying a spawned object on the server despawns it, as Netcode does.
            if (IsSpawned && m_NetworkManager != null && m_NetworkManager.IsServer)
                m_NetworkManager.SpawnManager.Despawn(this, false);
        }
    }

    public class NotServerException : Exception
    {
        public NotServerException() { }
        public NotServerException(string message) : base(message) { }
    }

    public class NotListeningException : Exception
    {
        public NotListeningException() { }
        public NotListeningException(string message) : base(message) { }
    }

    public class SpawnStateException : Exception
    {
        public SpawnStateException() { }
        public SpawnStateException(string message) : base(message) { }
    }
}
