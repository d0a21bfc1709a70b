using System;
using System.Linq;
using TMPro;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Xunit.Abstractions;
using XR.General;
using XR.External;
using XR.MultiUserClient;
using XRServer;

namespace XR.Tests.GuidesLayoutMultiUser
{
    /// <summary>Multi-user sessions: starting one from the lobby, joining, leaving.</summary>
    public class MultiUserTests : MultiUserSceneTest
    {
        public MultiUserTests(ITestOutputHelper output) : base(output) { }

        /// <summary>
        /// The web service of a run (stubs/WebService) on a data folder of the test's, the start-up scene on it, and
        /// its user ada@example.com, who has no avatar settings there, signed in.
        /// </summary>
        StandIns.WebService StartUpOnWebService()
        {
            var web = ServeDataFolder();
            BuildStartup(0, webService: web.Url);
            var signIn = System.Threading.Tasks.Task.Run(() => WebClientManager.Instance.SignInAsync("ada@example.com", "s3cret pass"));
            Assert.True(RunUntil(() => signIn.IsCompleted) && WebClientManager.Instance.IsSignedIn);
            return web;
        }

        /// <summary>The avatar shown here for the session's user of that name, once it has appeared.</summary>
        static RemoteUserBehaviour AvatarOf(string userName)
        {
            RemoteUserBehaviour avatar = null;
            Assert.True(RunUntil(() => (avatar = UnityEngine.Object.FindObjectsOfType<ClientNetworkBehaviour>()
                .Where(u => !u.IsLocalPlayer && u.RemoteUser != null).Select(u => u.RemoteUser).FirstOrDefault(a => GetField<AvatarData>(a, "_avatarData").userName == userName)) != null, 5));
            return avatar;
        }

        /// <summary>
        /// The lobby creates a session: the web service starts its session server, the program joins it in the
        /// MultiUser scene, its creator presents, and a second user who joins appears here as an avatar.
        /// </summary>
        [Fact]
        public void HostSession_TheLobbyStartsItOnTheWebServiceAndItsCreatorPresentsToWhoeverJoins()
        {
            StartUpOnWebService();
            var lobby = AddWired<LobbyViewModel>();
            FrameLoop.Step();
            GetField<TMP_InputField>(lobby, "createUserName").text = "ann";
            GetField<TMP_InputField>(lobby, "createSessionName").text = "Line 3 review";
            lobby.CreateSession();

            Assert.True(RunUntil(() => SceneManager.GetActiveScene().name == "MultiUser", 10));
            Assert.Equal("Line 3 review", MultiUserGlobalData.SessionName);
            // Without avatar settings on the web service, the user has the default avatar.
            Assert.Equal(Color.white, MultiUserGlobalData.AvatarData.colour);
            Assert.Equal(AvatarBody.Head | AvatarBody.Torso, MultiUserGlobalData.AvatarData.body);
            BuildMultiUserScene();
            Assert.True(RunUntil(() => Client.IsPresenter && Session.IsPresenter, 10));

            JoinAnotherUser((ushort)MultiUserGlobalData.Port, "bob");
            var bob = AvatarOf("bob");
            Assert.False(bob.IsRemoteUserHost);
            Assert.True(Client.IsPresenter);
        }

        /// <summary>
        /// The lobby joins a session that runs on the web service: the user follows, and the session's creator, who
        /// comes in after, appears as an avatar and presents.
        /// </summary>
        [Fact]
        public void JoinSession_TheLobbyJoinsARunningSessionWhoseCreatorPresents()
        {
            var web = StartUpOnWebService();
            // Ann's program has started the session.
            StartSessionOn(web, "Weekly review", "ann");
            var lobby = AddWired<LobbyViewModel>();
            FrameLoop.Step();
            GetField<TMP_InputField>(lobby, "joinUserName").text = "bob";
            var (running, _) = Await(WebClientManager.Instance.GetRunningSessionsAsync());
            lobby.JoinSession(running.Single());

            Assert.True(RunUntil(() => SceneManager.GetActiveScene().name == "MultiUser", 10));
            Assert.Equal("Weekly review", MultiUserGlobalData.SessionName);
            BuildMultiUserScene();
            Assert.True(RunUntil(() => Client.IsConnected && Client.LocalUserBehaviour != null, 10));

            JoinAnotherUser((ushort)MultiUserGlobalData.Port, "ann");
            var ann = AvatarOf("ann");
            Assert.True(RunUntil(() => ann.IsRemoteUserHost, 5));
            Assert.False(Client.IsPresenter);
            Assert.False(Session.IsPresenter);
        }

        /// <summary>
        /// Joining a session nothing hosts: the connection fails after the transport's attempts, the user is
        /// told, and closing the message leaves the session for the start-up scene.
        /// </summary>
        [Fact]
        public void JoinSession_NothingHostsIt_TheFailureIsShownAndClosingItLeaves()
        {
            BuildStartup(FreePort());
            BuildMultiUserScene();

            Assert.True(RunUntil(() => ErrorPanel.gameObject.activeSelf, 10));
            Assert.Equal("Server Error", GetField<TMP_Text>(ErrorPanel, "_titleText").text);
            Assert.False(Client.IsConnected);
            Assert.True(Client.HasShutdown);
            Assert.Contains("Failed to connect to server 127.0.0.1:" + MultiUserGlobalData.Port, ClientNetwork.DisconnectReason);

            ErrorPanel.OnClose();
            Assert.True(RunUntil(() => SceneManager.GetActiveScene().name == "Startup", 10));
        }

        /// <summary>
        /// Joining a session hosted here: the client connects and tells the web service it joined; a server
        /// that then never sends the session's start (the presenter state) within 10 s is taken as lost: the
        /// client disconnects and the user is told.
        /// </summary>
        [Fact]
        public void JoinSession_AHostedSessionIsJoinedThenLeftWhenItNeverStarts()
        {
            var port = FreePort();
            BuildStartup(port);
            // The Netcode singleton is the program's own client (the server is made after it): a server program that
            // lets the client in and never starts the session.
            BuildMultiUserScene();
            var transport = Make<UnityTransport>();
            transport.SetConnectionData("127.0.0.1", port, "0.0.0.0");
            var server = transport.gameObject.AddComponent<NetworkManager>();
            server.NetworkConfig.NetworkTransport = transport;
            transport.gameObject.SetActive(true);
            Assert.True(server.StartServer());

            Assert.True(RunUntil(() => Client.IsConnected, 5));
            Assert.False(Client.IsConnecting);
            Assert.Single(server.ConnectedClientsIds, id => id != NetworkManager.ServerClientId);
            Assert.True(RunUntil(() => Web.Requests.Any(r => r.Path == "MultiUserSessions/UserConnection"), 5));
            Assert.Contains("SessionName=Line%203%20review", Web.Requests.First(r => r.Path == "MultiUserSessions/UserConnection").Body);

            Assert.True(RunUntil(() => ErrorPanel.gameObject.activeSelf, 20));
            Assert.True(Time.time >= 10f);
            Assert.Equal("Server Error", GetField<TMP_Text>(ErrorPanel, "_titleText").text);
            Assert.Equal("Communication with the server has been lost.", Client.Error);
            Assert.True(Client.HasShutdown);
            Assert.Empty(server.ConnectedClientsIds.Where(id => id != NetworkManager.ServerClientId));
        }

        /// <summary>
        /// The lobby starts no session without a name, and tells the user when the web service refuses one
        /// (a session of that name is already running); the user stays in the lobby.
        /// </summary>
        [Theory]
        [InlineData("", 200, "Please enter a name for the session.")]
        [InlineData("Line 3 review", 409, "The session could not be opened as it may currently be running - try to join the session")]
        public void HostSession_TheLobbyRefusesOrReportsARefusedSession(string sessionName, int status, string message)
        {
            BuildStartup(0);
            Web.On("POST", "MultiUserSessions/Start", r => FakeWebService.Response.Text("", status));
            var lobby = AddWired<LobbyViewModel>();
            FrameLoop.Step();
            GetField<TMP_InputField>(lobby, "createUserName").text = "ann";
            GetField<TMP_InputField>(lobby, "createSessionName").text = sessionName;

            lobby.CreateSession();

            var error = GetField<ErrorPanelViewModel>(lobby, "_errorPanelVM");
            Assert.True(RunUntil(() => error.gameObject.activeInHierarchy, 10));
            Assert.Equal("Create Session", GetField<TMP_Text>(error, "_titleText").text);
            Assert.Equal(message, GetField<TMP_Text>(error, "_errorText").text);
            Assert.Equal(status == 409, Web.Requests.Any(r => r.Path == "MultiUserSessions/Start"));
            FrameLoop.Run(10);
            Assert.NotEqual("MultiUser", SceneManager.GetActiveScene().name);
        }
    }
}
