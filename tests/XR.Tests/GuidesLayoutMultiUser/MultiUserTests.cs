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
    }
}
