using System;
using System.Linq;
using System.Net;
using TMPro;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Xunit.Abstractions;
using XR.General;
using XR.MultiUserClient;

namespace XR.Tests.GuidesLayoutMultiUser
{
    /// <summary>Multi-user sessions: starting one from the lobby, joining, leaving.</summary>
    public class MultiUserTests : MultiUserSceneTest
    {
        public MultiUserTests(ITestOutputHelper output) : base(output) { }

        [Fact]
        public void HostSession_TheLobbyStartsItOnTheWebServiceAndEntersTheMultiUserScene()
        {
            BuildStartup(0);
            Web.On("POST", "MultiUserSessions/Start", r => FakeWebService.Response.Text("7801"));
            var lobby = AddWired<LobbyViewModel>();
            FrameLoop.Step();

            GetField<TMP_InputField>(lobby, "createUserName").text = "ann";
            GetField<TMP_InputField>(lobby, "createSessionName").text = "Line 3 review";
            GetField<UnityEngine.UI.Toggle>(lobby, "_inviteAllToggle").isOn = true;
            lobby.CreateSession();

            Assert.True(RunUntil(() => SceneManager.GetActiveScene().name == "MultiUser", 10));
            var start = Web.Requests.Single(r => r.Path == "MultiUserSessions/Start");
            var form = start.Body.Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => WebUtility.UrlDecode(p[1]));
            Assert.Equal("Line 3 review", form["name"]);
            Assert.Equal("ann", form["creator"]);
            Assert.Equal("true", form["InviteAll"]);
            Assert.Equal(7801, MultiUserGlobalData.Port);
            Assert.Equal("Line 3 review", MultiUserGlobalData.SessionName);
            Assert.Equal("ann", MultiUserGlobalData.AvatarData.userName);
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
            // The Netcode singleton is the program's own client (the server is made after it).
            BuildMultiUserScene();
            var server = HostSessionServer(port);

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
