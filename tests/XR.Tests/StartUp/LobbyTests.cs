/*
 * Drives the multi-user lobby against a fake web service, then checks what it stores in
 * MultiUserGlobalData and what it posts. The constructor sets up the cache and a running server.
 * It answers the running-sessions call with one session on port 7801 and the saved-sessions call
 * with an empty list. It then points the web client at the fake server and signs a user in. Each
 * test calls OpenLobby, which wires the lobby's serialized fields to freshly made UI objects
 * before activating it. Results are read by running frames until a condition holds and by parsing
 * the request bodies the fake server recorded.
 */
using System;
using System.Linq;
using System.Web;
using Solrelia.BootFiles;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.External;
using XR.General;
using XR.MultiUserClient;
using Xunit;

#pragma warning disable CS0612 // WebClientManager.Create is the call the program makes

namespace XR.Tests.StartUp
{
    /// <summary>
    /// The multi-user lobby's calls to the web service: creating a session, joining a running one,
    /// and opening a saved one from a share link. What follows (the MultiUser scene and its network
    /// session) belongs to the multi-user tests.
    /// </summary>
    public class LobbyTests : StartUpTest
    {
        /// <summary>
        /// Handles kept from OpenLobby so a test can type into the inputs, count the
        /// running-session buttons and read the error panel.
        /// </summary>
        LobbyViewModel _lobby;
        TMP_InputField _createName, _sessionName, _joinName;
        Transform _running;
        ErrorPanelViewModel _errorPanel;

        public LobbyTests()
        {
            RegisterCache();
            ServeRunningServer();
            // A single running session on port 7801: the join test expects it as the only button
            // in the running container and expects 7801 as the port after joining.
            Server.On("GET", "MultiUserSessions/GetRunning", r => Xml("ArrayOfSessionData",
                "<SessionData name=\"Weekly review\" creator=\"bob@example.com\" port=\"7801\" isRunning=\"true\" />"));
            // An empty saved list; OpenLobby waits for this request as its sign that the lobby has
            // finished loading.
            Server.On("GET", "MultiUserSessions/GetPrevious", r => Xml("ArrayOfSessionData", ""));
            WebClientManager.Create(Server.BaseUrl);
            SignInAs("ada@example.com");
        }

        void OpenLobby()
        {
            _lobby = Make<LobbyViewModel>();
            // The share-link test reads this CanvasGroup's alpha and expects it to be 0 once the
            // session has started.
            _lobby.gameObject.AddComponent<CanvasGroup>();
            SetField(_lobby, "createUserName", _createName = Ui<TMP_InputField>("CreateName"));
            SetField(_lobby, "createSessionName", _sessionName = Ui<TMP_InputField>("SessionName"));
            var inviteAll = Ui<Toggle>("InviteAll");
            // Invite-all is switched on, so the create test expects InviteAll=true in the posted
            // form.
            inviteAll.isOn = true;
            SetField(_lobby, "_inviteAllToggle", inviteAll);
            SetField(_lobby, "joinUserName", _joinName = Ui<TMP_InputField>("JoinName"));
            // The session button template is a Button object carrying ButtonBehaviour and
            // SessionButtonViewModel. Its Name child is wired as the text, so listed buttons show
            // their session's name.
            var sessionButton = Ui<Button>("SessionButtonPrefab").gameObject.AddComponent<ButtonBehaviour>().gameObject.AddComponent<SessionButtonViewModel>();
            SetField(sessionButton, "sessionNameText", Child<TextMeshProUGUI>(sessionButton, "Name"));
            SetField(_lobby, "_sessionButtonPrefab", sessionButton);
            SetField(_lobby, "_runningSessionsContainer", _running = Ui<RectTransform>("Running"));
            SetField(_lobby, "_savedSessionsContainer", Ui<RectTransform>("Saved"));
            SetField(_lobby, "progressPanelVM", ProgressPanel());
            SetField(_lobby, "_errorPanelVM", _errorPanel = ErrorPanel());
            // Activation comes after every field is set, so the lobby's start-up code already
            // finds its references in place.
            _lobby.gameObject.SetActive(true);
            // Waits until the saved-sessions list has been requested exactly once, then runs three
            // more frames before the test acts.
            Assert.True(RunUntil(() => Sent("GET", "MultiUserSessions/GetPrevious").Length == 1));
            FrameLoop.Run(3);
        }

        [Fact]
        public void Creating_a_session_asks_the_server_to_start_it_and_keeps_its_port_for_the_session()
        {
            Server.On("POST", "MultiUserSessions/Start", r => FakeWebService.Response.Text("7777"));
            OpenLobby();
            Assert.Equal("ada", _createName.text); // the signed-in user's name

            _sessionName.text = "Line 3  review!";
            _lobby.CreateSession();

            // The server's plain-text answer "7777" becomes the stored port. ModelId stays
            // Guid.Empty because no saved model is involved.
            Assert.True(RunUntil(() => MultiUserGlobalData.Port == 7777));
            Assert.Equal("Line 3 review", MultiUserGlobalData.SessionName);
            Assert.Equal("ada", MultiUserGlobalData.AvatarData.userName);
            Assert.Equal(Guid.Empty, MultiUserGlobalData.ModelId);
            var form = HttpUtility.ParseQueryString(Sent("POST", "MultiUserSessions/Start").Single().Body);
            Assert.Equal(("Line 3 review", "ada", "true"), (form["name"], form["creator"], form["InviteAll"]));
            // The posted ValidTo must lie more than nine years after the current time.
            Assert.True(DateTime.Parse(form["ValidTo"]) > DateTime.Now.AddYears(9));
        }

        /// <summary>
        /// A 409 shows a fixed hint to join instead, whatever the body says. A 500 shows the
        /// server's body as it was sent.
        /// </summary>
        [Theory]
        [InlineData(409, "", "The session could not be opened as it may currently be running - try to join the session")]
        [InlineData(500, "No collaboration server licence", "No collaboration server licence")]
        public void A_session_the_server_will_not_start_is_reported(int status, string body, string shown)
        {
            Server.On("POST", "MultiUserSessions/Start", r => FakeWebService.Response.Text(body, status));
            OpenLobby();
            // The port is captured before the failed start so the test can check that a refusal
            // leaves it unchanged.
            int portBefore = MultiUserGlobalData.Port;

            _sessionName.text = "Line 3 review";
            _lobby.CreateSession();

            Assert.True(RunUntil(() => _errorPanel.gameObject.activeSelf));
            Assert.Equal("Create Session", Title(_errorPanel));
            Assert.Equal(shown, Message(_errorPanel));
            Assert.Equal(portBefore, MultiUserGlobalData.Port);
        }

        [Fact]
        public void A_running_session_is_listed_and_joined_on_its_port()
        {
            OpenLobby();
            // The one session from GetRunning gives exactly one button in the running container,
            // labelled with its name.
            Assert.Equal(1, _running.childCount);
            var button = _running.GetChild(0).GetComponent<SessionButtonViewModel>();
            Assert.Equal("Weekly review", button.GetComponentsInChildren<TextMeshProUGUI>(true).Single(t => t.name == "Name").text);

            // The name typed in the join field becomes the avatar name, not the signed-in user's
            // name.
            _joinName.text = "Ada L.";
            button.Selected();

            Assert.True(RunUntil(() => MultiUserGlobalData.Port == 7801));
            Assert.Equal("Weekly review", MultiUserGlobalData.SessionName);
            Assert.Equal("Ada L.", MultiUserGlobalData.AvatarData.userName);
            // Joining takes the listed port 7801 directly, so no Start request is posted.
            Assert.Empty(Sent("POST", "MultiUserSessions/Start"));
        }

        [Fact]
        public void A_share_link_starts_its_saved_session_on_the_saved_model_and_experience()
        {
            var modelId = Guid.NewGuid();
            Server.On("POST", "MultiUserSessions/Start", r => FakeWebService.Response.Text("7802"));
            OpenLobby();

            // The link carries the server URL, the session name, the saved model id as text and an
            // experience name. The asserts expect the id parsed back to the same Guid and the name
            // posted to Start.
            _lobby.OpenSessionFromShareLink(new ShareLinkSessionData
            {
                Server = Server.BaseUrl, Name = "Line 3 review", SavedModelId = modelId.ToString(), SavedExperienceName = "Layout A"
            });

            Assert.True(RunUntil(() => MultiUserGlobalData.Port == 7802));
            // Once the started session's port is stored, the lobby is hidden by setting its alpha
            // to 0.
            Assert.Equal(0f, _lobby.GetComponent<CanvasGroup>().alpha);
            Assert.Equal("Line 3 review", MultiUserGlobalData.SessionName);
            Assert.Equal(modelId, MultiUserGlobalData.ModelId);
            Assert.Equal("Layout A", MultiUserGlobalData.Experience);
            Assert.Equal("Line 3 review", HttpUtility.ParseQueryString(Sent("POST", "MultiUserSessions/Start").Single().Body)["name"]);
        }
    }
}
