using System;
using System.Linq;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using XR.General;
using XR.ModelSelect;
using XR.MultiUserClient;
using XRServer;

namespace XR.Tests.GuidesLayoutMultiUser
{
    /// <summary>
    /// The "MultiUser" scene as the session code expects it: the network client (its NetworkManager and
    /// transport, the client manager) and the multi-user manager, over the rig and the menus that the
    /// start-up scene leaves (model selection, progress and error panels).
    /// </summary>
    public abstract class MultiUserSceneTest : SceneTest
    {
        protected NetworkClientMain Client;
        protected NetworkManager ClientNetwork;
        protected UnityTransport ClientTransport;
        protected MultiUserManager Session;
        protected ErrorPanelViewModel ErrorPanel;
        protected FakeWebService Web;

        protected MultiUserSceneTest(Xunit.Abstractions.ITestOutputHelper output) : base(output) { }

        /// <summary>A port on this machine that nothing listens on.</summary>
        protected static ushort FreePort()
        {
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            var port = (ushort)((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>The rig, the start-up scene's menus, and the session settings the lobby stores.</summary>
        protected void BuildStartup(ushort port, string userName = "ann")
        {
            Web = StartWebService();
            BuildRig();
            var app = ApplicationManager.Instance;
            app.SetMenus(Wired<SelectModelViewModel>(null));
            app.SetProgressIndicator(AddWired<ProgressPanelViewModel>());
            ErrorPanel = Wired<ErrorPanelViewModel>(null);
            app.SetErrorDisplay(ErrorPanel);
            StandbyWired<Solrelia.OpenXR.NavigationBehaviour>();
            MultiUserGlobalData.SetData("Line 3 review", port, new AvatarData { userName = userName, colour = Color.blue, body = AvatarBody.Head | AvatarBody.Torso }, Guid.Empty, string.Empty);
        }

        /// <summary>
        /// A session server in this process, listening on the port (the session server program's part: the
        /// transport and the NetworkManager; the program's own client code connects to it).
        /// </summary>
        protected NetworkManager HostSessionServer(ushort port, bool asHost = false)
        {
            var transport = Make<UnityTransport>();
            transport.SetConnectionData("127.0.0.1", port, "0.0.0.0");
            var server = transport.gameObject.AddComponent<NetworkManager>();
            server.NetworkConfig.NetworkTransport = transport;
            transport.gameObject.SetActive(true);
            Xunit.Assert.True(asHost ? server.StartHost() : server.StartServer());
            return server;
        }

        /// <summary>
        /// The session's action relay (NetworkedBehaviourManager) spawned by the server, as the session server
        /// program spawns it: its action manager and the controllers of each action type come with it.
        /// </summary>
        protected XRServer.NetworkedBehaviourManager SpawnActionRelay(NetworkManager server)
        {
            var relay = Make<NetworkObject>("Networked behaviours");
            var manager = relay.gameObject.AddComponent<XRServer.NetworkedBehaviourManager>();
            relay.gameObject.SetActive(true);
            Xunit.Assert.Same(server, relay.NetworkManager);
            relay.Spawn();
            return manager;
        }

        /// <summary>
        /// The start-up scene, then a session hosted here (the host's own client is this process's user) with the
        /// rig's XR origin and the controllers' grab behaviours, asleep in this rig, given what their start takes.
        /// </summary>
        protected NetworkManager HostSessionWithRig()
        {
            var port = FreePort();
            BuildStartup(port);
            var server = HostSessionServer(port, asHost: true);
            Add<XROriginManager>();
            foreach (var hand in new[] { Solrelia.OpenXR.ControllerHandedness.Right, Solrelia.OpenXR.ControllerHandedness.Left })
                SetField(Solrelia.OpenXR.SolreliaControllerManager.Instance.ControllerHandler(hand).GrabBehaviour, "_gestureManager", Solrelia.OpenXR.GestureManager.Instance);
            return server;
        }

        /// <summary>The client's avatar prefab of the session's users, with its two controller placeholders.</summary>
        protected void UseAvatarPrefab()
        {
            var avatar = Prefab("Remote user", typeof(RemoteUserBehaviour)).GetComponent<RemoteUserBehaviour>();
            SetField(avatar, "_controllerPlaceholders", new Transform[2]);
            Wire(avatar);
            SetField(Client, "remoteUserPrefab", avatar.gameObject);
        }

        /// <summary>A session object spawned by the server, as the session server program spawns it; a player object is its owner's user.</summary>
        protected static T Spawn<T>(string name, ulong owner, bool player) where T : NetworkBehaviour
        {
            var networkObject = Make<NetworkObject>(name);
            var behaviour = networkObject.gameObject.AddComponent<T>();
            networkObject.gameObject.SetActive(true);
            if (player) networkObject.SpawnAsPlayerObject(owner);
            else networkObject.Spawn();
            return behaviour;
        }

        /// <summary>The "MultiUser" scene: the network client (with a short connect timeout) and the session manager.</summary>
        protected void BuildMultiUserScene(int connectTimeoutMs = 250, int connectAttempts = 4)
        {
            ClientTransport = Make<UnityTransport>();
            ClientTransport.ConnectTimeoutMS = connectTimeoutMs;
            ClientTransport.MaxConnectAttempts = connectAttempts;
            ClientNetwork = ClientTransport.gameObject.AddComponent<NetworkManager>();
            ClientNetwork.NetworkConfig.NetworkTransport = ClientTransport;
            ClientTransport.gameObject.SetActive(true);
            StandbyWired<MultiUserConnectionsManager>();
            StandbyWired<XR.ProductStructure.ProductStructureManager>();
            Client = AddWired<NetworkClientMain>(("_networkManager", ClientNetwork), ("_unityTransport", ClientTransport),
                ("_clientManager", AddWired<ClientManager>()));
            Session = AddWired<MultiUserManager>();
        }
    }
}
