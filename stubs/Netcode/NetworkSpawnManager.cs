// Stand-in for Netcode for GameObjects' NetworkSpawnManager, NetworkClient and NetworkSceneManager: the
// server's list of spawned objects by id, who owns them and which is each client's player object.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Unity.Netcode
{
    public class NetworkClient
    {
        readonly NetworkSpawnManager m_SpawnManager;

        internal NetworkClient(ulong clientId, NetworkSpawnManager spawnManager)
        {
            ClientId = clientId;
            m_SpawnManager = spawnManager;
        }

        public ulong ClientId { get; }
        public NetworkObject PlayerObject { get; internal set; }
    }

    public class NetworkSpawnManager
    {
        readonly NetworkManager m_NetworkManager;
        ulong m_NextNetworkObjectId = 1;

        /// <summary>The spawned objects by NetworkObjectId.</summary>
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects;
        public readonly HashSet<NetworkObject> SpawnedObjectsList;

        internal NetworkSpawnManager(NetworkManager networkManager)
        {
            m_NetworkManager = networkManager;
            SpawnedObjects = new Dictionary<ulong, NetworkObject>();
            SpawnedObjectsList = new HashSet<NetworkObject>();
        }

        /// <summary>A client in this process sees the objects of the server it is connected to.</summary>
        internal NetworkSpawnManager(NetworkManager networkManager, NetworkSpawnManager serverView)
        {
            m_NetworkManager = networkManager;
            SpawnedObjects = serverView.SpawnedObjects;
            SpawnedObjectsList = serverView.SpawnedObjectsList;
        }

        public NetworkObject GetPlayerNetworkObject(ulong clientId)
            => SpawnedObjectsList.FirstOrDefault(o => o.IsPlayerObject && o.OwnerClientId == clientId);

        internal void Spawn(NetworkObject networkObject, NetworkManager manager, ulong ownerClientId, bool playerObject, bool destroyWithScene)
        {
            if (playerObject && GetPlayerNetworkObject(ownerClientId) != null)
                throw new SpawnStateException($"Client {ownerClientId} already has a player object");
            ulong id = m_NextNetworkObjectId++;
            SpawnedObjects[id] = networkObject;
            SpawnedObjectsList.Add(networkObject);
            if (playerObject && manager.TryGetClient(ownerClientId, out var client)) client.PlayerObject = networkObject;
            networkObject.OnSpawned(manager, id, ownerClientId, playerObject, destroyWithScene);
        }

        internal void Despawn(NetworkObject networkObject, bool destroy)
        {
            if (!SpawnedObjects.Remove(networkObject.NetworkObjectId)) return;
            SpawnedObjectsList.Remove(networkObject);
            if (networkObject.IsPlayerObject && m_NetworkManager.TryGetClient(networkObject.OwnerClientId, out var client) && client.PlayerObject == networkObject)
                client.PlayerObject = null;
            networkObject.OnDespawned();
            if (destroy && networkObject != null) Object.Destroy(networkObject.gameObject);
        }

        internal void ChangeOwnership(NetworkObject networkObject, ulong newOwnerClientId)
        {
            // Nothing here checks that the object is spawned, unlike Netcode, which throws a
            // SpawnStateException when ownership of an unspawned object is changed; here the owner
            // id and the ownership callbacks change anyway.
            ulong previous = networkObject.OwnerClientId;
            if (previous == newOwnerClientId) return;
            networkObject.OwnerChanged(previous, newOwnerClientId, m_NetworkManager);
        }

        /// <summary>What a leaving client owned: its player object and other objects go, or pass to the server.</summary>
        internal void RemoveClientObjects(ulong clientId)
        {
            foreach (var networkObject in SpawnedObjectsList.Where(o => o.OwnerClientId == clientId).ToArray())
            {
                if (!networkObject.IsPlayerObject && networkObject.DontDestroyWithOwner) ChangeOwnership(networkObject, NetworkManager.ServerClientId);
                else Despawn(networkObject, true);
            }
        }

        /// <summary>Despawns and destroys everything the server spawned (the server is shutting down).</summary>
        internal void DespawnAndDestroyAll()
        {
            foreach (var networkObject in SpawnedObjectsList.ToArray()) Despawn(networkObject, true);
            m_NextNetworkObjectId = 1;
        }
    }

    /// <summary>
    /// Empty in this stub, unlike Netcode's NetworkSceneManager, which loads and unloads scenes for
    /// all clients and raises scene events.
    /// </summary>
    public class NetworkSceneManager
    {
    }
}
