/*
 * Builds the StartUp scene in two stages. First it makes the objects CoreUI keeps loaded, sets
 * their private fields through SetField, activates them together and steps one frame. It then
 * builds the sign-in and web-service panels without showing them, and wires the start options and
 * StartUpManager to them. Last, it activates the options, the AD manager, the sign-in view model
 * and the manager, in that order. Load steps no frame after that, so each test runs frames itself
 * to let the manager start. The public fields keep the pieces tests assert on.
 */
using Solrelia.Minimap;
using Solrelia.OpenXR;
using Unity.XR.CoreUtils;
using UnityEngine;
using UnityEngine.UI;
using XR.Diagnostics;
using XR.General;
using XR.ModelSelect;
using XR.StartUp;

namespace XR.Tests.StartUp
{
    public abstract partial class StartUpTest
    {
        /// <summary>
        /// The StartUp scene with what CoreUI keeps loaded for it: the camera and headset rig (minimap,
        /// fade, navigation, player origin, device manager, controller canvas), then StartUpManager with
        /// its panels wired as the scene wires them. The navigation is left disabled: its Start hooks the
        /// controllers' gesture handlers, and no headset is connected here; so is the minimap, whose
        /// Update follows the rig's cameras.
        /// </summary>
        internal sealed class StartUpScene
        {
            public StartUpManager Manager;
            public StartOptionsViewModel Options;
            public SignInPanel SignIn;
            public WebServicePanel WebService;
            public ProgressPanelViewModel Progress;
            public ErrorPanelViewModel ErrorPanel;
            public MessagePanelViewModel MessagePanel;
            public ButtonBehaviour StartButton, MultiUserButton;
            public Image CompanyLogo;
            public Sprite DefaultLogo;
            public GameObject StartUpGroup, LobbyGroup, ShareLinkPanel;

            public static StartUpScene Load()
            {
                // Kept from CoreUI.
                var camera = Ui<Camera>("Main Camera");
                // The MainCamera tag is what Camera.main looks for.
                camera.tag = "MainCamera";
                var kiosk = Make<PanoramaKioskManager>();
                var minimap = Make<MinimapManager>();
                minimap.enabled = false;
                SetField(minimap, "_cameraClippingPlaneVisualiser", new GameObject("ClippingPlane"));
                SetField(minimap, "_minimapPanel", Make<MinimapPanel>());
                var fade = Make<CameraFadeManager>();
                SetField(fade, "_fadePlaneRenderer", Ui<MeshRenderer>("FadePlane"));
                SetField(fade, "_fadePlaneMatOriginal", new Material(Shader.Find("Unlit/Color")));
                var navigation = Make<NavigationBehaviour>();
                navigation.enabled = false;
                var origin = Ui<XROrigin>("XR Origin");
                var ir = Make<IRManager>();
                // IRManager's SDK and origin transform are set directly, since no device supplies
                // them.
                SetField(ir, "_currentVRSDK", VRSDK.OculusQuest);
                SetField(ir, "_xrOrigin", origin.transform);
                var device = Make<DeviceManager>();
                SetField(device, "_xrOrigin", origin);
                var controllerCanvas = Make<ControllerCanvasManager>();
                SetField(controllerCanvas, "_debugPanel", Make<FPSViewModel>());
                // All kept objects are activated together before one frame step, so they have run
                // their first frame before any StartUp object exists.
                foreach (var kept in new Behaviour[] { kiosk, minimap, fade, navigation, ir, device, controllerCanvas })
                    kept.gameObject.SetActive(true);
                FrameLoop.Step();

                // StartUp.
                var s = new StartUpScene();
                // Build leaves both view models inactive; Load activates the sign-in one at its
                // end, and the web-service one stays inactive.
                s.SignIn = SignInPanel.Build();
                s.WebService = WebServicePanel.Build();
                s.Options = Make<StartOptionsViewModel>();
                SetField(s.Options, "multiUserButton", s.MultiUserButton = Button("MultiUser"));
                SetField(s.Options, "settingsVM", Make<SettingsViewModel>());
                // The options panel and the manager get the same SignInViewModel and web-service
                // view model instances, so both act on one panel.
                SetField(s.Options, "signInVM", s.SignIn.VM);
                SetField(s.Options, "webServiceVM", s.WebService.VM);

                s.Manager = Make<StartUpManager>();
                s.Manager.gameObject.AddComponent<BoxCollider>();
                // The default logo is a 4x4 sprite kept on DefaultLogo, so tests can tell by
                // reference whether it was replaced.
                SetField(s.Manager, "_defaultSolreliaLogo", s.DefaultLogo = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), Vector2.zero));
                SetField(s.Manager, "_companyLogoImage", s.CompanyLogo = Ui<Image>("CompanyLogo"));
                SetField(s.Manager, "_startUpGroup", s.StartUpGroup = new GameObject("StartUpGroup"));
                SetField(s.Manager, "_multiUserLobbyGroup", s.LobbyGroup = new GameObject("LobbyGroup"));
                SetField(s.Manager, "messagePanelVM", s.MessagePanel = MessagePanel());
                SetField(s.Manager, "errorPanelVM", s.ErrorPanel = ErrorPanel());
                SetField(s.Manager, "optionsVM", s.Options);
                SetField(s.Manager, "_shareLinkPanel", s.ShareLinkPanel = new GameObject("ShareLinkPanel"));
                SetField(s.Manager, "progressPanelVM", s.Progress = ProgressPanel());
                SetField(s.Manager, "signInVM", s.SignIn.VM);
                SetField(s.Manager, "startButton", s.StartButton = Button("Start"));
                SetField(s.Manager, "webServiceVM", s.WebService.VM);
                s.Options.gameObject.SetActive(true);
                s.SignIn.Ad.gameObject.SetActive(true);
                s.SignIn.VM.gameObject.SetActive(true);
                s.Manager.gameObject.SetActive(true);
                return s;
            }
        }
    }
}
