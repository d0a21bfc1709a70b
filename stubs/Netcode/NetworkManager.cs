// Stand-in for Netcode for GameObjects' NetworkManager, NetworkConfig and connection approval. A session
// runs in this process: StartHost/StartServer listen on the transport's port, the host's own client is
// approved and connected at once (callbacks fire, its player object spawns), and a client started by
// another NetworkManager of this process connects to the server listening on its address and port; a
// server's objects are seen as the first client of this process that joined it sees them (LocalClient).
// Talking to another process is not rebuilt: StartClient towards an address that nothing here hosts keeps
// trying for the transport's ConnectTimeoutMS x MaxConnectAttempts, then reports the failed connection
// through OnClientDisconnectCallback and DisconnectReason and shuts down (OnClientStopped), as Netcode does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace Unity.Netcode
{
    [Serializable]
    public class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
        public GameObject PlayerPrefab;
        public bool ConnectionApproval;
        /// <summary>The payload a client sends with its connection request.</summary>
        public byte[] ConnectionData = Array.Empty<byte>();
    }

    public struct ConnectionApprovalRequest
    {
        public byte[] Payload;
        public ulong ClientNetworkId;
    }

    public class ConnectionApprovalResponse
    {
        public bool Approved;
        public bool CreatePlayerObject;
        public Vector3? Position;
        public Quaternion? Rotation;
        public bool Pending;
        public string Reason;
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        static readonly List<NetworkManager> s_Listening = new List<NetworkManager>();

        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig = new NetworkConfig();

        readonly Dictionary<ulong, NetworkClient> m_ConnectedClients = new Dictionary<ulong, NetworkClient>();
        readonly Dictionary<ulong, NetworkManager> m_InProcessClients = new Dictionary<ulong, NetworkManager>();
        ulong m_NextClientId = 1;
        NetworkSpawnManager m_OwnSpawnManager;
        NetworkSpawnManager m_SpawnManager;

        // client side
        bool m_Connecting;
        float m_ConnectStartTime;
        string m_ConnectAddress;
        ushort m_ConnectPort;
        NetworkManager m_Server;

        public bool IsServer { get; private set; }
        bool m_IsClient, m_IsConnectedClient;
        /// <summary>A server is also a client when a client of this process has joined it (see LocalClient).</summary>
        public bool IsClient => m_IsClient || LocalClient != null;
        public bool IsHost => IsServer && IsClient;
        public bool IsListening { get; private set; }
        public bool IsConnectedClient => m_IsConnectedClient || LocalClient != null;
        public bool IsApproved { get; private set; }
        public bool ShutdownInProgress { get; private set; }
        public ulong LocalClientId { get; private set; }
        public string DisconnectReason { get; private set; } = string.Empty;

        public NetworkSpawnManager SpawnManager
        {
            get => m_SpawnManager ??= OwnSpawnManager;
            private set => m_SpawnManager = value;
        }
        NetworkSpawnManager OwnSpawnManager => m_OwnSpawnManager ??= new NetworkSpawnManager(this);

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;
        public event Action OnServerStarted;
        public event Action OnClientStarted;
        public event Action<bool> OnServerStopped;
        public event Action<bool> OnClientStopped;
        public event Action OnTransportFailure;

        /// <summary>Decides, on the server, whether a connecting client is let in.</summary>
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback { get; set; }

        /// <summary>The clients connected to this server (the server only).</summary>
        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients
        {
            get
            {
                if (!IsServer) throw new NotServerException($"{nameof(ConnectedClients)} should only be accessed on server.");
                return m_ConnectedClients;
            }
        }
        public IReadOnlyList<NetworkClient> ConnectedClientsList
        {
            get
            {
                if (!IsServer) throw new NotServerException($"{nameof(ConnectedClientsList)} should only be accessed on server.");
                return m_ConnectedClients.Values.ToList();
            }
        }
        public IReadOnlyList<ulong> ConnectedClientsIds
        {
            get
            {
                if (IsServer) return m_ConnectedClients.Keys.ToList();
                return m_Server != null ? m_Server.m_ConnectedClients.Keys.ToList() : new List<ulong>();
            }
        }

        /// <summary>
        /// The client of this process that joined this server first, when the server is not a host. There is one copy
        /// of each spawned object in this process, shared by the server and the clients of this process that join it;
        /// it is seen as that client sees it (its user is this process's; the clients that join later stand for users
        /// elsewhere), so the server counts as that client too.
        /// </summary>
        internal NetworkManager LocalClient
            => IsServer && !m_IsClient && m_InProcessClients.Count > 0 ? m_InProcessClients[m_InProcessClients.Keys.Min()] : null;

        /// <summary>The client id this process's user has on this server (see LocalClient).</summary>
        internal ulong LocalViewClientId => LocalClient?.LocalClientId ?? LocalClientId;

        internal bool TryGetClient(ulong clientId, out NetworkClient client) => m_ConnectedClients.TryGetValue(clientId, out client);

        void Awake()
        {
            if (Singleton == null) Singleton = this;
        }

        void OnEnable()
        {
            if (Singleton == null) Singleton = this;
        }

        // ---------------- starting ----------------

        public bool StartServer()
        {
            if (!CanStart("Server")) return false;
            if (!Listen()) return false;
            IsServer = true;
            LocalClientId = ServerClientId;
            OnServerStarted?.Invoke();
            return true;
        }

        public bool StartHost()
        {
            if (!CanStart("Host")) return false;
            if (!Listen()) return false;
            IsServer = true;
            m_IsClient = true;
            LocalClientId = ServerClientId;
            OnServerStarted?.Invoke();
            OnClientStarted?.Invoke();
            var response = Approve(ServerClientId, NetworkConfig.ConnectionData);
            if (!response.Approved)
            {
                Debug.LogWarning($"[Netcode] The host's own client was not approved: {response.Reason}");
                ShutdownInternal();
                return false;
            }
            IsApproved = true;
            m_IsConnectedClient = true;
            AddClient(ServerClientId, response);
            return true;
        }

        public bool StartClient()
        {
            if (!CanStart("Client")) return false;
            if (!(NetworkConfig.NetworkTransport is UnityTransport transport))
            {
                Debug.LogError("[Netcode] The client has no UnityTransport to connect with.");
                return false;
            }
            string address = transport.ConnectionData.Address;
            if (string.IsNullOrEmpty(address) || !IPAddress.TryParse(address, out _))
            {
                Debug.LogError($"Invalid network endpoint: {address}:{transport.ConnectionData.Port}.");
                return false;
            }
            m_IsClient = true;
            IsListening = true;
            LocalClientId = 0;
            DisconnectReason = string.Empty;
            m_Connecting = true;
            m_ConnectStartTime = Time.unscaledTime;
            m_ConnectAddress = address;
            m_ConnectPort = transport.ConnectionData.Port;
            OnClientStarted?.Invoke();
            return true;
        }

        bool CanStart(string what)
        {
            if (IsListening || ShutdownInProgress)
            {
                Debug.LogWarning($"[Netcode] Cannot start {what} while an instance is already running");
                return false;
            }
            if (NetworkConfig.NetworkTransport == null)
            {
                Debug.LogError("[Netcode] No transport has been selected!");
                return false;
            }
            return true;
        }

        bool Listen()
        {
            ushort port = NetworkConfig.NetworkTransport is UnityTransport utp ? utp.ConnectionData.Port : (ushort)0;
            if (s_Listening.Any(m => m != this && m.ListenPort == port))
            {
                Debug.LogError($"[Netcode] Server failed to bind: port {port} is already in use.");
                OnTransportFailure?.Invoke();
                return false;
            }
            IsListening = true;
            s_Listening.Add(this);
            return true;
        }

        ushort ListenPort => NetworkConfig.NetworkTransport is UnityTransport utp ? utp.ConnectionData.Port : (ushort)0;

        bool Hosts(string address, ushort port)
        {
            if (!IsServer || !IsListening || ShutdownInProgress || ListenPort != port) return false;
            if (!IPAddress.TryParse(address, out var target)) return false;
            if (IPAddress.IsLoopback(target)) return true;
            var utp = NetworkConfig.NetworkTransport as UnityTransport;
            string listen = string.IsNullOrEmpty(utp?.ConnectionData.ServerListenAddress) ? utp?.ConnectionData.Address : utp.ConnectionData.ServerListenAddress;
            return listen == "0.0.0.0" || listen == "::" || listen == address;
        }

        // ---------------- connecting ----------------

        ConnectionApprovalResponse Approve(ulong clientId, byte[] payload)
        {
            var response = new ConnectionApprovalResponse { Approved = true, CreatePlayerObject = NetworkConfig.PlayerPrefab != null };
            if (NetworkConfig.ConnectionApproval && ConnectionApprovalCallback != null)
            {
                response = new ConnectionApprovalResponse();
                ConnectionApprovalCallback(new ConnectionApprovalRequest { ClientNetworkId = clientId, Payload = payload ?? Array.Empty<byte>() }, response);
                // A pending response is used as soon as the callback returns, so Approved must
                // already be final. Netcode instead holds the connection until the callback sets
                // Pending to false.
                if (response.Pending)
                    Debug.LogWarning("[Netcode] Pending connection approvals are not kept: the response is taken as it stands.");
            }
            return response;
        }

        void AddClient(ulong clientId, ConnectionApprovalResponse response)
        {
            m_ConnectedClients[clientId] = new NetworkClient(clientId, SpawnManager);
            if (response.CreatePlayerObject && NetworkConfig.PlayerPrefab != null)
            {
                var player = Instantiate(NetworkConfig.PlayerPrefab, response.Position ?? Vector3.zero, response.Rotation ?? Quaternion.identity);
                var networkObject = player.GetComponent<NetworkObject>();
                if (networkObject == null) Debug.LogError($"[Netcode] The player prefab {NetworkConfig.PlayerPrefab.name} has no {nameof(NetworkObject)}.");
                else networkObject.SpawnAsPlayerObject(clientId);
            }
            OnClientConnectedCallback?.Invoke(clientId);
        }

        /// <summary>The server side of a client of this process connecting.</summary>
        bool Accept(NetworkManager client)
        {
            ulong clientId = m_NextClientId++;
            var response = Approve(clientId, client.NetworkConfig.ConnectionData);
            if (!response.Approved)
            {
                client.DisconnectReason = response.Reason ?? string.Empty;
                return false;
            }
            m_InProcessClients[clientId] = client;
            client.LocalClientId = clientId;
            client.m_Server = this;
            client.SpawnManager = new NetworkSpawnManager(client, SpawnManager);
            AddClient(clientId, response);
            return true;
        }

        void Update()
        {
            if (!m_Connecting) return;
            var server = s_Listening.FirstOrDefault(m => m != this && m.Hosts(m_ConnectAddress, m_ConnectPort));
            if (server != null)
            {
                m_Connecting = false;
                if (server.Accept(this))
                {
                    IsApproved = true;
                    m_IsConnectedClient = true;
                    OnClientConnectedCallback?.Invoke(LocalClientId);
                }
                else
                {
                    OnClientDisconnectCallback?.Invoke(LocalClientId);
                    ShutdownInternal();
                }
                return;
            }
            var utp = NetworkConfig.NetworkTransport as UnityTransport;
            float timeout = utp == null ? 0f : utp.ConnectTimeoutMS * (float)utp.MaxConnectAttempts / 1000f;
            if (Time.unscaledTime - m_ConnectStartTime >= timeout)
            {
                m_Connecting = false;
                DisconnectReason = $"Failed to connect to server {m_ConnectAddress}:{m_ConnectPort}: no answer after {utp?.MaxConnectAttempts} attempts.";
                Debug.LogError(DisconnectReason);
                OnClientDisconnectCallback?.Invoke(LocalClientId);
                ShutdownInternal();
            }
        }

        void RemoveClient(ulong clientId)
        {
            if (!m_ConnectedClients.Remove(clientId)) return;
            m_InProcessClients.Remove(clientId);
            SpawnManager.RemoveClientObjects(clientId);
            OnClientDisconnectCallback?.Invoke(clientId);
        }

        /// <summary>Stops the session at the end of this frame (at once when the manager is destroyed).</summary>
        public void Shutdown(bool discardMessageQueue = false)
        {
            // discardMessageQueue is ignored because this stub queues no messages, while Netcode
            // uses it to choose whether queued messages are dropped or sent before the shutdown.
            if (!IsListening && !m_Connecting) return;
            ShutdownInProgress = true;
        }

        void LateUpdate()
        {
            if (ShutdownInProgress) ShutdownInternal();
        }

        void ShutdownInternal()
        {
            bool wasServer = IsServer, wasClient = m_IsClient, wasHost = IsServer && m_IsClient;
            if (wasServer)
            {
                foreach (var pair in m_InProcessClients.ToArray())
                {
                    pair.Value.DisconnectReason = "Disconnected due to host shutting down.";
                    RemoveClient(pair.Key);
                    pair.Value.OnClientDisconnectCallback?.Invoke(pair.Key);
                    pair.Value.ShutdownInternal();
                }
                SpawnManager.DespawnAndDestroyAll();
                m_ConnectedClients.Clear();
                m_NextClientId = 1;
            }
            else if (m_Server != null)
            {
                var server = m_Server;
                m_Server = null;
                server.RemoveClient(LocalClientId);
            }
            s_Listening.Remove(this);
            SpawnManager = OwnSpawnManager;
            m_Connecting = false;
            IsServer = false;
            m_IsClient = false;
            IsListening = false;
            m_IsConnectedClient = false;
            IsApproved = false;
            ShutdownInProgress = false;
            LocalClientId = 0;
            if (wasClient) OnClientStopped?.Invoke(wasHost);
            if (wasServer) OnServerStopped?.Invoke(wasHost);
        }

        void OnDestroy()
        {
            if (IsListening || m_Connecting) ShutdownInternal();
            s_Listening.Remove(this);
            if (Singleton == this) Singleton = null;
        }
    }
}
