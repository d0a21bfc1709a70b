// Stand-in for the multi-user session server program, the collaboration server that the web service starts on a
// port for each session: its part that the program meets through Netcode. It runs a Netcode server on the port in
// this process (the Netcode stand-in joins only a server here), as Netcode's singleton, since it starts before the
// program's client. When the first user joins it spawns the session's objects, the action relay
// (XRServer.NetworkedBehaviourManager) and the CAD model object; for each client that connects it spawns that
// client's UserNetworkBehaviour as its player object, placed (Initialise) and given the session's default comment
// permissions. The user whose avatar bears the creator's name is made the presenter (SetActiveHost) while the session
// has none, and the presenter owns the relay and the model object, whose server RPCs are the presenter's to send.
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using XRServer;

namespace StandIns
{
    public class SessionServer : MonoBehaviour
    {
        string _creator;
        NetworkManager _network;
        NetworkObject _relay, _model;
        readonly List<ulong> _joined = new List<ulong>();

        /// <summary>Starts the session server of the creator's session on the port; null when the port is taken.</summary>
        public static SessionServer Launch(ushort port, string creator)
        {
            var go = new GameObject("Session server " + port);
            go.SetActive(false);
            var transport = go.AddComponent<UnityTransport>();
            transport.SetConnectionData("127.0.0.1", port, "0.0.0.0");
            var server = go.AddComponent<SessionServer>();
            server._creator = creator;
            server._network = go.AddComponent<NetworkManager>();
            server._network.NetworkConfig.NetworkTransport = transport;
            server._network.OnClientConnectedCallback += server.ClientConnected;
            go.SetActive(true);
            DontDestroyOnLoad(go);
            if (server._network.StartServer()) return server;
            Destroy(go);
            return null;
        }

        public void Stop() => Destroy(gameObject);

        void ClientConnected(ulong clientId) => _joined.Add(clientId);

        /// <summary>A client that has joined gets its user at the end of the frame, so that the user's parts start before they first update.</summary>
        void LateUpdate()
        {
            foreach (var clientId in _joined.ToArray())
                if (_network.ConnectedClientsIds.Contains(clientId)) SpawnUser(clientId);
            _joined.Clear();
        }

        void SpawnUser(ulong clientId)
        {
            if (_relay == null)
            {
                // Spawned with the first user: in this process the session's objects are that user's too, and the
                // program's parts that they start with are there once its client connects.
                var relay = Spawn<NetworkedBehaviourManager>("Networked behaviours", null);
                var actions = typeof(NetworkedBehaviourManager).GetField("_networkedActionManager", BindingFlags.Instance | BindingFlags.NonPublic);
                actions.SetValue(relay, RelayActions.Around((INetworkedActionManager)actions.GetValue(relay)));
                _relay = relay.NetworkObject;
                _model = Spawn<CADModelNetworkBehaviour>("CAD model", null).NetworkObject;
            }
            var defaults = Users().Select(u => u.DefaultCommentsPermissions).FirstOrDefault();
            var user = Spawn<UserNetworkBehaviour>("User " + clientId, clientId);
            user.Initialise(Vector3.zero, Vector3.zero);
            user.SetDefaultCommentsPermissions(defaults);
            user.SetInitialCommentsPermissions(defaults);
        }

        void Update()
        {
            if (_relay == null) return;
            var users = Users();
            if (!users.Any(u => u.IsActiveHost))
                users.FirstOrDefault(u => u.HasAvatarData && u.AvatarData.userName == _creator)?.SetActiveHost();
            var presenter = users.FirstOrDefault(u => u.IsActiveHost);
            foreach (var sessionObject in new[] { _relay, _model })
                if (presenter != null && sessionObject.OwnerClientId != presenter.OwnerClientId) sessionObject.ChangeOwnership(presenter.OwnerClientId);
        }

        UserNetworkBehaviour[] Users() => _network.ConnectedClientsList
            .Select(c => c.PlayerObject != null ? c.PlayerObject.GetComponent<UserNetworkBehaviour>() : null).Where(u => u != null).ToArray();

        static T Spawn<T>(string name, ulong? player) where T : NetworkBehaviour
        {
            var go = new GameObject(name);
            var networkObject = go.AddComponent<NetworkObject>();
            networkObject.DontDestroyWithOwner = true;
            var behaviour = go.AddComponent<T>();
            DontDestroyOnLoad(go);
            if (player.HasValue) networkObject.SpawnAsPlayerObject(player.Value);
            else networkObject.Spawn();
            return behaviour;
        }
    }

    /// <summary>
    /// The relay's action manager in this process, where the relay is the server's object and this process's user's at
    /// once, with that user's action manager: the server's own apply of an action (in the relay's server RPC) is not
    /// the user's, so only the relay's client RPCs hand actions to the user, and the presenter who sent one (the relay's
    /// owner) gets none back. The server keeps no action state of its own: the session's state is the one the user holds.
    /// </summary>
    public class RelayActions : DispatchProxy
    {
        INetworkedActionManager _user;

        internal static INetworkedActionManager Around(INetworkedActionManager user)
        {
            var proxy = Create<INetworkedActionManager, RelayActions>();
            ((RelayActions)(object)proxy)._user = user;
            return proxy;
        }

        protected override object Invoke(MethodInfo method, object[] args)
        {
            if (method.Name.StartsWith("Perform") && CalledByServerRpc()) return null;
            try { return method.Invoke(_user, args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }

        static bool CalledByServerRpc()
        {
            var rpc = new StackTrace().GetFrames().Select(f => f.GetMethod()).FirstOrDefault(m => m?.DeclaringType == typeof(NetworkedBehaviourManager));
            return rpc != null && rpc.Name.EndsWith("ServerRpc");
        }
    }
}
