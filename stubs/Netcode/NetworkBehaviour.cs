// Stand-in for Netcode for GameObjects' NetworkBehaviour: a MonoBehaviour that belongs to the
// NetworkObject above it and reads its network state (server, client, host, owner, spawned, ids) from
// that object and its NetworkManager. When the object spawns, its NetworkVariable fields are bound to
// the behaviour and OnNetworkSpawn is called; OnNetworkDespawn when it despawns.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Unity.Netcode
{
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        NetworkObject m_NetworkObject;
        List<NetworkVariableBase> m_Variables;
        static readonly RpcTarget s_RpcTarget = new RpcTarget();

        public NetworkObject NetworkObject
        {
            get
            {
                if (m_NetworkObject == null && gameObject != null) m_NetworkObject = GetComponentInParent<NetworkObject>(true);
                return m_NetworkObject;
            }
        }

        public NetworkManager NetworkManager => NetworkObject != null ? NetworkObject.NetworkManager : NetworkManager.Singleton;

        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsClient => NetworkManager != null && NetworkManager.IsClient;
        public bool IsHost => NetworkManager != null && NetworkManager.IsHost;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : NetworkManager.ServerClientId;
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public ushort NetworkBehaviourId { get; internal set; }

        /// <summary>Builds targets for RPCs sent with SendTo.SpecifiedInParams.</summary>
        public RpcTarget RpcTarget => s_RpcTarget;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnGainedOwnership() { }
        public virtual void OnLostOwnership() { }

        public virtual void OnDestroy()
        {
            if (m_Variables == null) return;
            foreach (var variable in m_Variables) variable.Dispose();
            m_Variables = null;
        }

        internal void SetNetworkObject(NetworkObject networkObject) => m_NetworkObject = networkObject;

        /// <summary>Binds every NetworkVariable / NetworkList field of this behaviour to it.</summary>
        internal void InitializeVariables()
        {
            m_Variables = new List<NetworkVariableBase>();
            for (var type = GetType(); type != null && type != typeof(NetworkBehaviour); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!typeof(NetworkVariableBase).IsAssignableFrom(field.FieldType)) continue;
                    if (field.GetValue(this) is NetworkVariableBase variable)
                    {
                        variable.Name = field.Name;
                        variable.Initialize(this);
                        m_Variables.Add(variable);
                    }
                    else Debug.LogError($"{type.FullName}.{field.Name} is null when the object spawns: every NetworkVariable must be created before spawn.");
                }
        }

        internal void InternalOnNetworkSpawn()
        {
            try { OnNetworkSpawn(); }
            catch (Exception e) { Debug.LogException(e, this); }
        }

        internal void InternalOnNetworkDespawn()
        {
            try { OnNetworkDespawn(); }
            catch (Exception e) { Debug.LogException(e, this); }
        }
    }
}
