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

        /// <summary>
        /// The rig, the start-up scene's menus, and the session settings the lobby stores; the web service is the
        /// test's own, or the one at the URL given.
        /// </summary>
        protected void BuildStartup(ushort port, string userName = "ann", string webService = null)
        {
            if (webService == null) Web = StartWebService();
            else UseWebService(webService);
            BuildRig();
            // The rig's XR origin, the player that a session places (as IRManager names it on a headset), and the
            // device manager that gives the users' device icons.
            Add<XROriginManager>();
            StandbyWired<DeviceManager>();
            SetField(IRManager.Instance, "<CurrentVRPlayer>k__BackingField", Go("Player").transform);
            var app = ApplicationManager.Instance;
            app.SetMenus(Wired<SelectModelViewModel>(null));
            app.SetProgressIndicator(AddWired<ProgressPanelViewModel>());
            ErrorPanel = Wired<ErrorPanelViewModel>(null);
            app.SetErrorDisplay(ErrorPanel);
            StandbyWired<Solrelia.OpenXR.NavigationBehaviour>();
            MultiUserGlobalData.SetData("Line 3 review", port, new AvatarData { userName = userName, colour = Color.blue, body = AvatarBody.Head | AvatarBody.Torso }, Guid.Empty, string.Empty);
            // The rig and the menus stay when the lobby loads the MultiUser scene.
            foreach (var root in UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects()) UnityEngine.Object.DontDestroyOnLoad(root);
        }

        /// <summary>
        /// The session server of a session that "ann" created, started on the port as the web service starts it
        /// (stubs/SessionServer): before the program's client, so it is Netcode's singleton, as in a run.
        /// </summary>
        protected static void StartSessionServer(ushort port, string creator = "ann")
            => Xunit.Assert.NotNull(StandIns.SessionServer.Launch(port, creator));

        /// <summary>The session started on the web service as its creator's lobby starts it (the web service runs its session server); its port.</summary>
        protected static ushort StartSessionOn(StandIns.WebService web, string name, string creator)
        {
            var start = System.Threading.Tasks.Task.Run(() => new System.Net.Http.HttpClient().PostAsync(web.Url + "MultiUserSessions/Start",
                new System.Net.Http.FormUrlEncodedContent(new System.Collections.Generic.Dictionary<string, string> { ["name"] = name, ["creator"] = creator })));
            Xunit.Assert.True(RunUntil(() => start.IsCompleted) && start.Result.IsSuccessStatusCode);
            return ushort.Parse(Await(start.Result.Content.ReadAsStringAsync()));
        }

        /// <summary>
        /// The start-up scene, then a session that this process's user ("ann") created, with the controllers' grab
        /// behaviours, asleep in this rig, given what their start takes.
        /// </summary>
        protected ushort SessionWithRig()
        {
            var port = FreePort();
            BuildStartup(port);
            StartSessionServer(port);
            foreach (var hand in new[] { Solrelia.OpenXR.ControllerHandedness.Right, Solrelia.OpenXR.ControllerHandedness.Left })
                SetField(Solrelia.OpenXR.SolreliaControllerManager.Instance.ControllerHandler(hand).GrabBehaviour, "_gestureManager", Solrelia.OpenXR.GestureManager.Instance);
            return port;
        }

        /// <summary>
        /// Another user joins the session on the port, as that user's program does: its client connects and, once the
        /// server has spawned its user, sends its avatar. Only its client runs here, not its scene.
        /// </summary>
        protected static UserNetworkBehaviour JoinAnotherUser(ushort port, string userName)
        {
            var transport = Make<UnityTransport>();
            transport.SetConnectionData("127.0.0.1", port);
            var client = transport.gameObject.AddComponent<NetworkManager>();
            client.NetworkConfig.NetworkTransport = transport;
            transport.gameObject.SetActive(true);
            Xunit.Assert.True(client.StartClient());
            UserNetworkBehaviour user = null;
            Xunit.Assert.True(RunUntil(() => client.IsConnectedClient && (user = UnityEngine.Object.FindObjectsOfType<UserNetworkBehaviour>().FirstOrDefault(u => u.OwnerClientId == client.LocalClientId)) != null, 5));
            user.SetUserDataServerRpc(new AvatarData { userName = userName, colour = Color.red, body = AvatarBody.Head | AvatarBody.Torso });
            return user;
        }

        /// <summary>
        /// The "MultiUser" scene: the network client (with a short connect timeout and the avatar prefab of the
        /// session's users, with its body parts and two controller placeholders) and the session manager.
        /// </summary>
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
            var avatar = Prefab("Remote user", typeof(RemoteUserBehaviour)).GetComponent<RemoteUserBehaviour>();
            SetField(avatar, "_controllerPlaceholders", new Transform[2]);
            var options = AvatarOptions();
            SetField(avatar, "maleOptions", options);
            SetField(avatar, "femaleOptions", options);
            Wire(avatar);
            SetField(Client, "remoteUserPrefab", avatar.gameObject);
            Session = AddWired<MultiUserManager>();
        }
    }
}
