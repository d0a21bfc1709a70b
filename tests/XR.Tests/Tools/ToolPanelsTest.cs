using System.Reflection;
using Solrelia.OpenXR;
using Solrelia.Panels;
using UnityEngine;
using UnityEngine.UI;
using XR.External;
using XR.General;
using XR.ModelSelect;

namespace XR.Tests.Tools
{
    /// <summary>
    /// The parts of the start scene that the tool panels lean on, made as the scene holds them: the main
    /// camera, the panels manager with its list interface, the gesture manager with both hands, the licensing
    /// manager, and the web client pointed at a test's service.
    /// </summary>
    public abstract class ToolPanelsTest : EngineTest
    {
        /// <summary>An inactive UI object (with a rect transform) with a component, to wire before it wakes.</summary>
        protected static T MakeUi<T>(string name = null) where T : Component
        {
            var go = new GameObject(name ?? typeof(T).Name, typeof(RectTransform));
            go.SetActive(false);
            return go.AddComponent<T>();
        }

        protected static Camera MainCamera()
        {
            var go = new GameObject("Main Camera") { tag = "MainCamera" };
            return go.AddComponent<Camera>();
        }

        /// <summary>
        /// The interaction menu. Its own start-up needs the whole controller rig (overlay menu, controller
        /// manager, tooltips, debug canvas); the panels only read its override state, its transform and its
        /// model list, so the real component is registered as the menu without starting it.
        /// </summary>
        protected static InteractionMenuManager Menu()
        {
            var menu = Make<InteractionMenuManager>("InteractionMenu");
            SetField(menu, "_selectModelVM", Make<SelectModelViewModel>("SelectModel"));
            typeof(InteractionMenuManager).GetProperty(nameof(InteractionMenuManager.Instance), BindingFlags.Public | BindingFlags.Static)
                .SetValue(null, menu);
            return menu;
        }

        /// <summary>The panels manager and the panel list it places panels with (in front of the main camera).</summary>
        protected static PanelsManager Panels()
        {
            var manager = new GameObject("PanelsManager").AddComponent<PanelsManager>();
            var listInterface = Make<PanelsManagerInterface>("PanelsInterface");
            var rows = Ui.Child(listInterface, "Rows");
            var row = Make<PanelInterfaceListRow>("PanelRow");
            SetField(row, "_panelNameText", Ui.Text(row, "Name"));
            SetField(row, "_panelIconImage", Ui.Image(row, "Icon"));
            SetField(row, "_closeButton", Ui.Child(row, "Close").AddComponent<Button>());
            SetField(row, "_pinStateToggle", Ui.Child(row, "Pin").AddComponent<Toggle>());
            SetField(row, "_showHideStateButtonImage", Ui.Image(row, "ShowHide"));
            SetField(listInterface, "_panelsParent", new GameObject("Panels").transform);
            SetField(listInterface, "_rowParent", rows.transform);
            SetField(listInterface, "_panelRowPrefab", row);
            listInterface.Initialise();
            return manager;
        }

        /// <summary>Every panel prefab carries a title bar.</summary>
        protected static PanelTitleBar TitleBar(BasePanelBehaviour panel)
        {
            var bar = Ui.Child(panel, "TitleBar").AddComponent<PanelTitleBar>();
            SetField(bar, "_panelRoot", panel.transform);
            SetField(bar, "_titleText", Ui.Text(bar, "Title"));
            SetField(bar, "_iconImage", Ui.Image(bar, "Icon"));
            SetField(bar, "_closeButton", Ui.Child(bar, "Close").AddComponent<Button>());
            SetField(bar, "_lockToggle", Ui.Child(bar, "Lock").AddComponent<Toggle>());
            SetField(panel, "_panelTitleBar", bar);
            return bar;
        }

        /// <summary>The gesture manager and the gesture handlers of both controllers.</summary>
        protected static GestureManager Gestures()
        {
            var manager = Make<GestureManager>("GestureManager");
            foreach (var hand in new[] { "_primaryControllerGestureHandler", "_secondaryControllerGestureHandler" })
            {
                var handler = new GameObject(hand).AddComponent<GestureHandler>();
                SetField(handler, "_gestureManager", manager);
                SetField(manager, hand, handler);
            }
            manager.gameObject.SetActive(true);
            return manager;
        }

        /// <summary>
        /// The player rig: the XR origin at a position with the head camera above it (the main camera), the
        /// player collider, and the managers that find the player (IRManager, GazeManager, IRPlayerManager,
        /// which is ready after the next frame).
        /// </summary>
        protected static Transform Player(Vector3 originPosition, float headHeight = 1.7f, float yaw = 0f)
        {
            var origin = new GameObject("XR Origin").transform;
            origin.position = originPosition;
            var head = MainCamera();
            head.transform.SetParent(origin, false);
            head.transform.localPosition = new Vector3(0, headHeight, 0);
            head.transform.localRotation = Quaternion.Euler(0, yaw, 0);
            Ui.Child(head, "PlayerCollider").AddComponent<XR.Player.PlayerCollider>();
            var ir = Make<IRManager>();
            SetField(ir, "_currentVRSDK", VRSDK.OculusQuest);
            SetField(ir, "_xrOrigin", origin);
            ir.gameObject.SetActive(true);
            var gaze = Make<GazeManager>();
            SetField(gaze, "_daltaRiaRayInteractors", new DaltaRiaRayInteractor[0]);
            gaze.gameObject.SetActive(true);
            new GameObject("PlayerManager").AddComponent<IRPlayerManager>();
            return origin;
        }

        protected static ProgressPanelViewModel Progress(Component parent)
        {
            var progress = Ui.Child(parent, "Progress").AddComponent<ProgressPanelViewModel>();
            progress.gameObject.SetActive(false);
            SetField(progress, "_progressBar", Ui.Image(progress, "Bar"));
            SetField(progress, "_progressMessage", Ui.Text(progress, "Message"));
            return progress;
        }

        protected static ErrorPanelViewModel Error(Component parent, out TMPro.TMP_Text message)
        {
            var error = Ui.Child(parent, "Error").AddComponent<ErrorPanelViewModel>();
            error.gameObject.SetActive(false);
            SetField(error, "_titleText", Ui.Text(error, "Title"));
            message = Ui.Text(error, "Message");
            SetField(error, "_errorText", message);
            return error;
        }

        /// <summary>
        /// The file of the model the user opened, as the model loader sets it; the metadata panel of the core
        /// UI is registered first, since opening a model clears it.
        /// </summary>
        protected static void OpenedModel(CADFile file)
        {
            var metaData = Make<XR.MetaData.MetaDataPanelViewModel>("MetaDataPanel");
            SetField(metaData, "_nameText", Ui.Text(metaData, "Name"));
            SetField(metaData, "_noMetaDataMessage", Ui.Text(metaData, "NoData"));
            SetField(metaData, "_metaDataFilteringButton", Ui.Child(metaData, "Filter"));
            SetField(metaData, "_metaDataFilteringPanel", Ui.Child(metaData, "Filtering").AddComponent<XR.MetaData.MetaDataFilteringPanel>());
            ApplicationManager.Instance.SetMetaDataPanel(metaData);
            ApplicationManager.Instance.SetCurrentBaseCADFile(file);
        }

        /// <summary>
        /// The file cache that start-up registers once connected (here in the test's data folder), using the
        /// cache of the connected server.
        /// </summary>
        protected FileCacheManager FileCache()
        {
            var cache = new TutorialSupportedCacheManager(DataPath);
            Managers.Add<FileCacheManager>(cache);
            cache.ChangeServerCache(System.Guid.NewGuid(), "127.0.0.1");
            return cache;
        }

        /// <summary>
        /// The licensing manager of the start scene, and the web client pointed at the service as the
        /// program points it at a server (replacing a client checks the licences in with the old one first),
        /// connected, as start-up leaves it.
        /// </summary>
        protected static void UseWebService(FakeWebService service)
        {
            new GameObject("Licensing").AddComponent<LicensingManager>();
            FrameLoop.Step();
#pragma warning disable CS0612
            WebClientManager.Create(service.BaseUrl);
#pragma warning restore CS0612
            // connected at start-up: the program stops working offline
            LicensingManager.Instance.SetWorkOfflineStatus(false);
        }
    }
}
