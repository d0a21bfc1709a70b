/*
 * Drives the whole start-up against a fake server. The constructor records scene loads, serves a
 * running server with user-based licensing on and an empty feature list, and sets the last run's
 * web service to its URL; Dispose removes the scene handler before the base clean-up. Start loads
 * the scene, waits for the options panel and steps once more. Tests register any extra replies
 * before loading. They then check the requests sent and their order, the panels and buttons
 * StartUpManager shows, and the values stored in ApplicationManager and in the version and cache
 * managers.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using XR.External;
using XR.General;
using Xunit;

namespace XR.Tests.StartUp
{
    /// <summary>
    /// The StartUp scene driven by StartUpManager: the automatic connection to the last server, the
    /// start of a single-user session, the multi-user gate, the version warning and the
    /// branding and default layout.
    /// </summary>
    public class StartUpSceneTests : StartUpTest
    {
        /// <summary>
        /// _loads collects the names of loaded scenes in load order, so a test can compare it with
        /// the expected list.
        /// </summary>
        readonly List<string> _loads = new List<string>();

        public StartUpSceneTests()
        {
            SceneManager.sceneLoaded += OnLoaded;
            ServeRunningServer(Functionality("UserBasedLicensing", true));
            Server.On("GET", "License/UserFeatures", r => Xml("ArrayOfFeature", ""));
            // It is set in the constructor, so it is in place before any test loads the scene.
            ApplicationManager.Instance.UseCustomWebService(Server.BaseUrl); // the server of the last run
        }

        public override void Dispose()
        {
            SceneManager.sceneLoaded -= OnLoaded;
            base.Dispose();
        }

        void OnLoaded(Scene scene, LoadSceneMode mode) => _loads.Add(scene.name);

        StartUpScene Start()
        {
            var scene = StartUpScene.Load();
            Assert.True(RunUntil(() => scene.Options.gameObject.activeSelf));
            // After the options panel turns active, one more frame lets it start before the test
            // reads its buttons.
            FrameLoop.Step(); // the options panel starts
            return scene;
        }

        [Fact]
        public void On_start_the_last_server_is_validated_and_sign_in_and_the_start_options_are_offered()
        {
            var scene = Start();

            Assert.Equal(Server.BaseUrl, WebClientManager.Instance.WebURL);
            Assert.True(WebClientManager.Instance.IsEnabled);
            Assert.True(Licensing.IsValid);
            Assert.True(scene.SignIn.VM.gameObject.activeSelf);
            Assert.False(GetField<GameObject>(scene.SignIn.VM, "_disableAll").activeSelf);
            Assert.False(scene.ShareLinkPanel.activeSelf);
            Assert.True(scene.StartUpGroup.activeSelf);
            Assert.False(scene.LobbyGroup.activeSelf);
            Assert.False(scene.MultiUserButton.interactable); // not signed in
            Assert.True(scene.StartButton.interactable);
            // Requests become "METHOD path" strings so their order can be compared with IndexOf:
            // the POST to the empty path comes before the functionality query, and that query
            // comes before the VR preferences.
            var paths = Server.Requests.Select(r => r.Method + " " + r.Path).ToList();
            Assert.True(paths.IndexOf("POST ") < paths.IndexOf("GET ClientApp/Functionality"));
            Assert.True(paths.IndexOf("GET ClientApp/Functionality") < paths.IndexOf("GET ClientApp/VR/Preferences"));
            Assert.Contains("GET License/UserFeatures", paths);
            var cache = Managers.Get<FileCacheManager>();
            // The server's cache is selected after start-up, so the test waits until its ServerID
            // matches.
            Assert.True(RunUntil(() => cache.CurrentServerCache?.ServerID == ServerId));
        }
    
        [Fact]
        public void When_the_last_server_does_not_answer_the_web_service_panel_opens_and_leaving_it_quits()
        {
            // Every POST to the empty path answers 503. The panel's text shows the status name,
            // and Exit on that panel must request a quit, which had not been requested before.
            Server.On("POST", "", r => FakeWebService.Response.Text("", 503));
            var scene = StartUpScene.Load();

            Assert.True(RunUntil(() => scene.WebService.VM.gameObject.activeSelf));
            Assert.Equal("Call failed with ServiceUnavailable. Please try again later.", scene.WebService.Error.text);
            Assert.False(scene.SignIn.VM.gameObject.activeSelf);
            Assert.False(scene.Options.gameObject.activeSelf);
            Assert.False(Application.QuitRequested);

            scene.WebService.VM.Exit();

            Assert.True(Application.QuitRequested);
        }

        /// <summary>
        /// At 60 frames a second, 9 * 60 + 30 frames is 9.5 seconds. In that time no second POST
        /// may be sent; the retry then comes, and 30 more seconds bring no third.
        /// </summary>
        [Fact]
        public void A_last_server_still_starting_up_is_asked_once_more_after_ten_seconds()
        {
            Server.On("POST", "", r => FakeWebService.Response.Text("The Web Service is starting up"));
            StartUpScene.Load();

            Assert.True(RunUntil(() => Sent("POST", "").Length == 1 && !Licensing.IsChecking));
            FrameLoop.Run(9 * 60 + 30);
            Assert.Single(Sent("POST", ""));
            Assert.True(RunUntil(() => Sent("POST", "").Length == 2));
            Assert.True(RunUntil(() => !Licensing.IsChecking));
            FrameLoop.Run(30 * 60);
            Assert.Equal(2, Sent("POST", "").Length);
        }

        [Fact]
        public void Start_fades_out_and_loads_the_Visualisation_scene()
        {
            var scene = Start();

            // false chooses a single-user start, which must show its progress message and then
            // load Visualisation alone.
            scene.Options.StartVisualisation(false);

            Assert.Equal("Starting Single User ...", scene.Progress.Message);
            Assert.True(RunUntil(() => _loads.Count > 0));
            Assert.Equal(new[] { "Visualisation" }, _loads);
        }

        /// <summary>
        /// A DisableSingleUser preference of "true" disables the Start button. "false", or no
        /// preference at all (the empty case sends an empty list), leaves it enabled.
        /// </summary>
        [Theory]
        [InlineData("true", false)]
        [InlineData("false", true)]
        [InlineData("", true)]
        public void The_server_can_switch_off_single_user_sessions(string disableSingleUser, bool startAllowed)
        {
            Server.On("GET", "ClientApp/VR/Preferences", r => Xml("ArrayOfPreference", disableSingleUser == "" ? "" : Preference("DisableSingleUser", disableSingleUser)));

            var scene = Start();

            Assert.Equal(startAllowed, scene.StartButton.interactable);
        }

        /// <summary>
        /// The test waits for the software query to finish before choosing multi-user, so the
        /// outcome does not depend on timing. With XRServer listed, the lobby group opens and the
        /// start-up group hides. Without it, the start-up group stays and an error panel titled
        /// "Collaboration Not Available" shows.
        /// </summary>
        [Theory]
        [InlineData(false, false)]
        [InlineData(true, true)]
        public void The_multi_user_lobby_opens_only_when_the_server_has_the_collaboration_software(bool xrServerInstalled, bool lobbyOpens)
        {
            Server.On("GET", "ClientApp/ServerSoftware", r => Xml("ArrayOfSoftware", xrServerInstalled ? Software("XRServer", "1.0.0") : ""));
            var scene = Start();
            Assert.True(RunUntil(() => Sent("GET", "ClientApp/ServerSoftware").Length == 1 && !XR.VersionCompatibility.SoftwareVersionManager.Instance.IsProcessing));

            scene.Options.StartVisualisation(true);

            Assert.Equal(lobbyOpens, scene.LobbyGroup.activeSelf);
            Assert.Equal(!lobbyOpens, scene.StartUpGroup.activeSelf);
            Assert.Equal(!lobbyOpens, scene.ErrorPanel.gameObject.activeSelf);
            if (!lobbyOpens) Assert.Equal("Collaboration Not Available", Title(scene.ErrorPanel));
        }

        /// <summary>
        /// The server version is built from the app's own: for an app of Y.R.v, yearsApart 0 and
        /// releasesApart 1 give Y.(R+1).(v+7). Only year and release count, so a revision 7 apart
        /// alone gives no warning.
        /// </summary>
        [Theory]
        [InlineData(0, 0, false)]
        [InlineData(0, 1, true)]
        [InlineData(1, 0, true)]
        public void A_server_of_another_release_is_warned_about_once(int yearsApart, int releasesApart, bool warned)
        {
            var app = XR.VersionCompatibility.SoftwareVersionManager.Instance.ThisAppVersionNumber;
            var serverVersion = $"{app.Year + yearsApart}.{app.Release + releasesApart}.{app.Revision + 7}";
            Server.On("GET", "ClientApp/ServerSoftware", r => Xml("ArrayOfSoftware", Software("WebApplication", serverVersion)));

            var scene = Start();
            Assert.True(RunUntil(() => Sent("GET", "ClientApp/ServerSoftware").Length == 1 && !XR.VersionCompatibility.SoftwareVersionManager.Instance.IsProcessing));
            FrameLoop.Step();

            // One more frame lets the message panel show before it is checked.
            Assert.Equal(warned, scene.MessagePanel.gameObject.activeSelf);
            if (warned)
            {
                Assert.Equal("Version Mismatch", Title(scene.MessagePanel));
                // The warning text ends with the server's year and release only, not its revision.
                Assert.EndsWith($"TVP version: {app.Year + yearsApart}.{app.Release + releasesApart}", Message(scene.MessagePanel));
                scene.MessagePanel.Close();
                // Running UpdateContentFromTVP(false) again after closing must not reopen the
                // warning, which is the "once" in the test's name.
                scene.Manager.UpdateContentFromTVP(false);
                Assert.False(scene.MessagePanel.gameObject.activeSelf);
            }
        }

        /// <summary>
        /// The logo is a 64x32 PNG; a width of 64 proves the sprite came from the server's image,
        /// and ApplicationManager must hold that very sprite. The default layout text is split into
        /// a model id and an experience name.
        /// </summary>
        [Fact]
        public void The_servers_logo_replaces_the_default_one_and_its_default_layout_is_remembered()
        {
            var logo = new Texture2D(64, 32).EncodeToPNG();
            Server.On("GET", "userdata/companylogo.png", r => new FakeWebService.Response { Body = logo, ContentType = "image/png" });
            Server.On("GET", "userdata/DefaultLayout", r => FakeWebService.Response.Text("guid=8d3c5a0e-64a4-4c1f-9d6e-0a4f1f3f6b11&name=Line 1&user=ada@example.com"));

            var scene = Start();

            Assert.True(RunUntil(() => scene.CompanyLogo.sprite != null));
            Assert.NotSame(scene.DefaultLogo, scene.CompanyLogo.sprite);
            Assert.Equal(64, scene.CompanyLogo.sprite.texture.width);
            Assert.Same(scene.CompanyLogo.sprite, ApplicationManager.Instance.CompanyLogo);
            Assert.True(RunUntil(() => ApplicationManager.Instance.HasDefaultLayout)); // asked for without waiting
            Assert.Equal("8d3c5a0e-64a4-4c1f-9d6e-0a4f1f3f6b11", ApplicationManager.Instance.DefaultLayoutModelID);
            Assert.Equal("Line 1", ApplicationManager.Instance.DefaultLayoutExperienceName);
        }

        /// <summary>
        /// Only well-formed layout text is kept: an extra key is ignored, while a name containing
        /// '=' rejects the whole text. With no reply registered, both values end as empty strings
        /// rather than null, which is what the wait below relies on.
        /// </summary>
        [Theory]
        [InlineData("guid=A1&name=Line 1&user=ada", "A1", "Line 1")]
        [InlineData("guid=A1&name=Line 1&user=ada&createdby=bob", "A1", "Line 1")]
        [InlineData("guid=A1&name=Line=1&user=ada", "", "")]
        [InlineData(null, "", "")]
        public void Without_a_logo_the_default_one_stays_and_only_a_well_formed_default_layout_is_kept(string defaultLayout, string modelId, string layoutName)
        {
            if (defaultLayout != null)
                Server.On("GET", "userdata/DefaultLayout", r => FakeWebService.Response.Text(defaultLayout));

            var scene = Start();

            Assert.True(RunUntil(() => scene.CompanyLogo.sprite != null));
            Assert.Same(scene.DefaultLogo, scene.CompanyLogo.sprite);
            Assert.True(RunUntil(() => ApplicationManager.Instance.DefaultLayoutModelID != null)); // asked for without waiting
            Assert.Equal(modelId, ApplicationManager.Instance.DefaultLayoutModelID);
            Assert.Equal(layoutName, ApplicationManager.Instance.DefaultLayoutExperienceName);
        }

        /// <summary>
        /// Software builds one Software XML element: the name also serves as the description, the
        /// build date is fixed and the version is passed in.
        /// </summary>
        static string Software(string name, string version)
            => $"<Software><Name>{name}</Name><Description>{name}</Description><BuildDate>2024-01-01</BuildDate><Version>{version}</Version></Software>";
    }
}
