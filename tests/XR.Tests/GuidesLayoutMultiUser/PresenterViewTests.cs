/*
 * Drives PresenterViewManager in a multi-user scene where no WebRTC link can be made, and checks
 * what the presenter and a viewer are shown once their connection fails. OpenPresenterView makes
 * the web service report the legacy presenter view preference as enabled and waits for the
 * preference refresh. It builds the scene and adds the manager with the requested device
 * capability, then steps one frame. Each test then starts a stream or a connection and waits for
 * the panel's header text and buttons to reach their failed state.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using XR.External;

namespace XR.Tests.GuidesLayoutMultiUser
{
    /// <summary>Mirroring the presenter's view (WebRTC): no video link is available here.</summary>
    public class PresenterViewTests : MultiUserSceneTest
    {
        public PresenterViewTests(ITestOutputHelper output) : base(output) { }

        PresenterViewManager _view;

        /// <summary>The session's presenter view, enabled by the web service's preference, on a device of the given capability.</summary>
        void OpenPresenterView(PresenterViewManager.DevicePresenterCapability capability)
        {
            BuildStartup(FreePort());
            // The preference has to be enabled before the scene is built, so the refresh is
            // awaited and checked first.
            Web.On("GET", "ClientApp/VR/Preferences", r => FakeWebService.Response.Text(
                "<ArrayOfPreference><Preference><Name>EnablePresenterViewLegacy</Name><Value>true</Value></Preference></ArrayOfPreference>"));
            PreferenceManager.Instance.BeginRefresh();
            Assert.True(RunUntil(() => !PreferenceManager.Instance.IsProcessing, 5));
            // The preferences outlast the test, so disposal reloads an empty list to keep later
            // tests from seeing the presenter view enabled.
            OnDispose(() =>
            {
                // Leave the preferences as a web service without any would.
                Web.On("GET", "ClientApp/VR/Preferences", r => FakeWebService.Response.Text("<ArrayOfPreference/>"));
                PreferenceManager.Instance.BeginRefresh();
                RunUntil(() => !PreferenceManager.Instance.IsProcessing, 5);
            });
            Assert.True(PreferenceManager.Instance.EnablePresenterView);
            BuildMultiUserScene();
            // The capability is set as a field when the component is added, so that the manager
            // already has it when it is wired.
            _view = AddWired<PresenterViewManager>(("_devicePresenterCapability", capability));
            FrameLoop.Step();
        }

        string Text(string field) => GetField<TextMeshProUGUI>(_view, field).text;
        bool Shown(string field) => GetField<GameObject>(_view, field).activeSelf;

        [Fact]
        public void PresenterView_TheStreamCanNotBeOpened_ThePresenterIsTold()
        {
            OpenPresenterView(PresenterViewManager.DevicePresenterCapability.All);

            // The presenter starts the stream.
            _view.BeginWebRTCNetworkRequest();
            Assert.Equal("Establishing Server", Text("_presenterPanelHeaderText"));
            // The header first reads the establishing text and then changes once the server
            // attempt has failed, which can take up to 5.
            Assert.True(RunUntil(() => Text("_presenterPanelHeaderText") != "Establishing Server", 5));
            Assert.Equal("Server Creation Failed", Text("_presenterPanelHeaderText"));
            // After the failure the presenter has no stream to disconnect, so only the request
            // button is left shown.
            Assert.False(Shown("_presenterDisconnectButton"));
            Assert.True(Shown("_clientRequestButton"));
        }

        [Fact]
        public void PresenterView_AViewerWhoseConnectionFailsCanAskAgain()
        {
            OpenPresenterView(PresenterViewManager.DevicePresenterCapability.ClientOnly);
            Assert.True(Shown("_clientPanel"));
            // The request button is hidden first, so its reappearance later shows that the failure
            // brought it back.
            GetField<GameObject>(_view, "_clientRequestButton").SetActive(false);

            // The presenter accepted: the viewer connects to the named stream.
            _view.ConnectToWebRTC(true, "Line 3 review-Network", 1280, 720);
            Assert.Equal("Connecting to Server", Text("_clientPanelHeaderText"));

            Assert.True(RunUntil(() => Shown("_clientRequestButton"), 5));
            Assert.Equal("Request Presenter View", Text("_clientPanelHeaderText"));
            Assert.False(Shown("_presenterViewImage"));
            // The failed connection is logged as an error, and the request header text is put back
            // so the viewer can ask again.
            Assert.Contains(Errors, e => e.Contains("WebRTC Client Connection Failed"));
        }
    }
}
