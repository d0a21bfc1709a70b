/*
 * Builds a player for the tool tests by hand, setting each private reference by reflection. Every
 * root object is created inactive, so components are fully wired before any Awake runs. Create
 * then switches the roots on in a fixed order: the event system, the managers, both hands, the
 * overlay menu, the overlays, the canvases, the panels, the interaction menu and the minimap. Each
 * group therefore wakes after the ones it refers to. It then steps one frame. The input helpers
 * stand in for a device: they rotate the right controller's transform or feed values straight to a
 * hand's gesture handler, stepping frames where the result needs one.
 */
using System.Collections.Generic;
using Solrelia.GraphicsSettings;
using Solrelia.OpenXR;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit.Interactors;
using XR.General;
using XR.ProductionLayout;
using static XR.Tests.Tools.ToolsScene;
using static XR.Tests.EngineTest;

namespace XR.Tests.Tools
{
    /// <summary>
    /// The player of the Player scene as the tools use it: the head camera, two controllers (right: primary, the
    /// pointer; left: secondary, the menu hand) each with its smooth pointer, ray interactor, gaze ray, tooltip,
    /// grab behaviour and gesture handler; the gaze, gesture and controller managers, the controller tooltips, the
    /// overlay menu and the controller overlays. The objects are the program's own, wired as the prefab wires
    /// them; no device is connected, so the test moves the controller transforms and presses the buttons through
    /// the gesture handlers, as the input handler would.
    /// </summary>
    public sealed class PlayerRig
    {
        /// <summary>
        /// Collects the components of one controller object so tests can reach them directly. Root
        /// carries most of them; the grab behaviour and tooltip handler sit on its children.
        /// </summary>
        public sealed class Hand
        {
            public GameObject Root;
            public SolreliaControllerHandler Controller;
            public SmoothPointerHandler Pointer;
            public DaltaRiaRayInteractor Ray;
            public XRRayInteractor Interactor;
            public GazeRayHandler Gaze;
            public GestureHandler Gestures;
            public GrabBehaviour Grab;
            public GazeRayTooltipHandler Tooltip;
        }

        public Camera Camera;
        public GazeManager GazeManager;
        public GestureManager GestureManager;
        public SolreliaControllerManager ControllerManager;
        public ControllerTooltipsManager Tooltips;
        public OverlayMenuManager OverlayMenu;
        public ControllerOverlayViewModel PointerOverlay;
        /// <summary>
        /// Only this overlay is given overlay data sets; the pointer overlay has none.
        /// </summary>
        public ControllerOverlayViewModel OtherOverlay;
        public InteractionMenuManager Menu;
        public ControllerCanvasManager ControllerCanvas;
        public Solrelia.Panels.PanelsManager Panels;
        public Solrelia.Minimap.MinimapManager Minimap;
        /// <summary>
        /// Right is made the primary controller, and its gaze ray is the gaze manager's pointer
        /// ray; Left is secondary, and its gaze ray is the menu ray.
        /// </summary>
        public Hand Right;
        public Hand Left;

        /// <summary>Builds and wakes the player; the camera is at head height, 3 m back from the origin, facing +Z.</summary>
        public static PlayerRig Create()
        {
            var rig = new PlayerRig();

            // The MainCamera tag lets Camera.main find it. MakeHand places the hands relative to
            // this position, so the camera must exist first.
            var cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
            cameraObject.transform.position = new Vector3(0f, 1.6f, -3f);
            rig.Camera = cameraObject.AddComponent<Camera>();

            // Components added to an inactive object do not wake until it is activated near the
            // end of Create, after all the wiring below.
            var managers = new GameObject("PlayerManagers");
            managers.SetActive(false);
            // The switcher is held inactive the same way and handed to each hand's ray interactor.
            var switcherObject = new GameObject("EventSystem");
            switcherObject.SetActive(false);
            var switcher = switcherObject.AddComponent<EventSystemSwitcher>();

            rig.GazeManager = managers.AddComponent<GazeManager>();
            rig.GestureManager = managers.AddComponent<GestureManager>();
            rig.ControllerManager = managers.AddComponent<SolreliaControllerManager>();
            rig.Tooltips = managers.AddComponent<ControllerTooltipsManager>();

            // The hands are built after the managers exist, because MakeHand gives their gaze and
            // gesture handlers references to those managers. The managers receive references back
            // to the hands just below.
            rig.Right = MakeHand(rig, "RightController", ControllerPriority.Primary, ControllerHandedness.Right, switcher);
            rig.Left = MakeHand(rig, "LeftController", ControllerPriority.Secondary, ControllerHandedness.Left, switcher);

            SetField(rig.GazeManager, "_daltaRiaRayInteractors", new[] { rig.Right.Ray, rig.Left.Ray });
            SetField(rig.GazeManager, "_pointerRay", rig.Right.Gaze);
            SetField(rig.GazeManager, "_menuRay", rig.Left.Gaze);
            SetField(rig.GestureManager, "_gazeManager", rig.GazeManager);
            SetField(rig.GestureManager, "_primaryControllerGestureHandler", rig.Right.Gestures);
            SetField(rig.GestureManager, "_secondaryControllerGestureHandler", rig.Left.Gestures);
            SetField(rig.ControllerManager, "_rightController", rig.Right.Controller);
            SetField(rig.ControllerManager, "_leftController", rig.Left.Controller);
            SetField(rig.ControllerManager, "_gestureManager", rig.GestureManager);
            // The pointer smoothing presets of the settings (none, then low to high).
            var smoothing = managers.AddComponent<SmoothPointerManager>();
            // Index 0 turns smoothing off; indices 1 to 3 give PositionSmoothing 0.005, 0.010 and
            // 0.015.
            var presets = new List<PointerSmoothingSettings> { new PointerSmoothingSettings { UseSmoothing = false } };
            for (int i = 1; i <= 3; i++) presets.Add(new PointerSmoothingSettings { UseSmoothing = true, PositionSmoothing = 0.005f * i });
            SetField(smoothing, "_pointerSmoothingSettingList", presets);
            SetField(smoothing, "_smoothPointerHandlers", new[] { rig.Right.Pointer, rig.Left.Pointer });
            Widgets(rig.GestureManager);
            Widgets(rig.Tooltips);

            // The overlay menu and the controller overlays, which wake after the managers they subscribe to.
            var overlayRoot = new GameObject("OverlayMenu");
            overlayRoot.SetActive(false);
            var overlayObject = new GameObject("OverlayMenuManager");
            overlayObject.transform.SetParent(overlayRoot.transform, false);
            rig.OverlayMenu = overlayObject.AddComponent<OverlayMenuManager>();
            SetField(rig.OverlayMenu, "_sceneSelectionPanel", Add<SceneSelectionPanel>(Child(overlayObject, "SceneSelection")));
            SetField(rig.OverlayMenu, "_microphonePickerPanel", Add<DissonanceMicrophonePickerPanel>(Child(overlayObject, "MicrophonePicker")));
            SetField(rig.OverlayMenu, "_graphicsSettings", Add<GraphicsSettingsPanel>(Child(overlayObject, "GraphicsSettings")));
            Widgets(rig.OverlayMenu);
            // The menu's sibling keeps the player's root active when the closed menu hides its own hierarchy.
            new GameObject("OverlayAnchor").transform.SetParent(overlayRoot.transform, false);

            var overlays = new GameObject("ControllerOverlays");
            overlays.SetActive(false);
            rig.PointerOverlay = Add<ControllerOverlayViewModel>(Child(overlays, "PointerOverlay"));
            rig.OtherOverlay = Add<ControllerOverlayViewModel>(Child(overlays, "OtherOverlay"));
            // The data sets the program switches the left controller's overlay to.
            var overlayMaterial = new Material(Shader.Find("Unlit/Transparent"));
            SetField(rig.OtherOverlay, "overlayData", new[]
            {
                new OverlayData { overlayName = "HideShow", upperFull = overlayMaterial, lower = overlayMaterial },
                new OverlayData { overlayName = "UndoRedo", upperFull = overlayMaterial, lower = overlayMaterial },
            });
            // Sits on the overlays root and refers to both view models, which are activated
            // together with it.
            var overlayManager = overlays.AddComponent<ControllerOverlayManager>();
            SetField(overlayManager, "pointerController", rig.PointerOverlay);
            SetField(overlayManager, "otherController", rig.OtherOverlay);

            // The controller canvases (Player scene) and the interaction menu (CoreUI scene), with its select-model
            // panel, which stays closed once a model is loaded.
            var canvases = new GameObject("ControllerCanvases");
            // The debug panel, audio feedback and coroutine managers all wake when this object is
            // activated.
            canvases.SetActive(false);
            rig.ControllerCanvas = canvases.AddComponent<ControllerCanvasManager>();
            SetField(rig.ControllerCanvas, "_debugPanel", Add<XR.Diagnostics.FPSViewModel>(Child(canvases, "DebugPanel")));
            Widgets(rig.ControllerCanvas);
            canvases.AddComponent<AudioFeedbackManager>();
            canvases.AddComponent<CoroutineManager>();

            var panelsObject = new GameObject("Panels");
            panelsObject.SetActive(false);
            rig.Panels = panelsObject.AddComponent<Solrelia.Panels.PanelsManager>();
            // The panels list starts hidden (its Initialise hides it; shown, it refreshes the PDF selector).
            var panelsInterfaceObject = Child(panelsObject, "PanelsInterface");
            // Being inactive itself, this object stays asleep when Panels is activated; Initialise
            // is called on it directly instead.
            panelsInterfaceObject.SetActive(false);
            var panelsInterface = panelsInterfaceObject.AddComponent<Solrelia.Panels.PanelsManagerInterface>();
            var rowPrefab = new GameObject("PanelRow");
            // The row template is an inactive root object, so no row component on it wakes while
            // it waits to be copied.
            rowPrefab.SetActive(false);
            SetField(panelsInterface, "_panelRowPrefab", Add<Solrelia.Panels.PanelInterfaceListRow>(rowPrefab));
            // Where panels are placed: beside the list, not in it.
            SetField(panelsInterface, "_panelsParent", Child(panelsObject, "PanelsContainer").transform);
            Widgets(panelsInterface);
            SetField(rig.Panels, "_interface", panelsInterface);
            Widgets(rig.Panels);

            var menuObject = new GameObject("InteractionMenu");
            menuObject.SetActive(false);
            rig.Menu = menuObject.AddComponent<InteractionMenuManager>();
            var selectModel = Child(menuObject, "SelectModel");
            // Inactive on its own, so the select-model panel does not open when the menu object is
            // activated.
            selectModel.SetActive(false);
            SetField(rig.Menu, "_selectModelVM", selectModel.AddComponent<XR.ModelSelect.SelectModelViewModel>());
            var menuCanvas = Child(menuObject, "InteractionMenuCanvas");
            menuCanvas.AddComponent<CanvasGroup>();
            SetField(rig.Menu, "_interactionMenuCanvasGO", menuCanvas);
            SetField(rig.Menu, "_questionDialogVM", Add<XR.ProductionLayout.QuestionDialogViewModel>(Child(menuObject, "QuestionDialog")));
            Widgets(rig.Menu);

            // The order below sets the order of Awake calls. For example, the overlay menu and
            // overlays are activated after the managers they subscribe to.
            switcherObject.SetActive(true);
            managers.SetActive(true);
            rig.Right.Root.SetActive(true);
            rig.Left.Root.SetActive(true);
            overlayRoot.SetActive(true);
            overlays.SetActive(true);
            canvases.SetActive(true);
            panelsObject.SetActive(true);
            // CoreUISceneManager.Awake: the panels list links itself to the panels manager.
            panelsInterface.Initialise();
            menuObject.SetActive(true);
            // The minimap and its panel (CoreUISceneManager.Start initialises the panel).
            var minimapObject = new GameObject("Minimap");
            // The minimap manager is woken by itself after the interaction menu is active.
            minimapObject.SetActive(false);
            rig.Minimap = minimapObject.AddComponent<Solrelia.Minimap.MinimapManager>();
            Widgets(rig.Minimap);
            minimapObject.SetActive(true);
            var minimapPanel = Child(menuObject, "MinimapPanel");
            // The panel object is left inactive, and its Initialise is called directly.
            minimapPanel.SetActive(false);
            Add<Solrelia.Minimap.MinimapPanel>(minimapPanel).Initialise();
            // VRStart puts the menu in the visualisation mode once a model is loaded.
            rig.Menu.SetInteractionMenuMode(InteractionMenuMode.SingleUserVisualisation);
            switcher.SetUIInputModuleType(EventSystemSwitcher.UIInputModuleType.XR);
            // One frame lets Start methods run, with the menu mode and the XR input module already
            // chosen, before the rig is returned.
            FrameLoop.Step();
            return rig;
        }

        /// <summary>
        /// Builds one controller under an inactive root, which Create activates. Its position is
        /// the camera plus (±0.2, -0.3, 0.3): with the camera at (0, 1.6, -3), the right hand sits
        /// at (0.2, 1.3, -2.7) and the left at (-0.2, 1.3, -2.7).
        /// </summary>
        static Hand MakeHand(PlayerRig rig, string name, ControllerPriority priority, ControllerHandedness handedness, EventSystemSwitcher switcher)
        {
            var hand = new Hand { Root = new GameObject(name) };
            hand.Root.SetActive(false);
            var go = hand.Root;
            go.transform.position = rig.Camera.transform.position + new Vector3(handedness == ControllerHandedness.Right ? 0.2f : -0.2f, -0.3f, 0.3f);

            hand.Controller = go.AddComponent<SolreliaControllerHandler>();
            hand.Pointer = go.AddComponent<SmoothPointerHandler>();
            hand.Interactor = go.AddComponent<XRRayInteractor>();
            hand.Ray = go.AddComponent<DaltaRiaRayInteractor>();
            hand.Gaze = go.AddComponent<GazeRayHandler>();
            hand.Gestures = go.AddComponent<GestureHandler>();
            // The tracking, display, haptics, hand display, curve, cursor, grab and tooltip parts
            // each sit on their own child object.
            var tracking = Add<ControllerTrackingHandler>(Child(go, "Tracking"));
            var display = Add<ControllerDisplayHandler>(Child(go, "Display"));
            var haptics = Add<ControllerHapticsHandler>(Child(go, "Haptics"));
            var handDisplay = Child(go, "HandDisplay").AddComponent<HandDisplayHandler>();
            SetField(handDisplay, "_handModelBehaviour", Add<HandModelBehaviour>(Child(handDisplay.gameObject, "HandModel")));
            Widgets(handDisplay);
            var curve = Add<BezierCurvePath>(Child(go, "Curve"));
            var cursor = Child(go, "WorldCursor").AddComponent<WorldCursor>();
            SetField(cursor, "_pointer", hand.Pointer);
            Widgets(cursor);
            hand.Grab = Child(go, "Grab").AddComponent<GrabBehaviour>();
            SetField(hand.Grab, "_attachedControllerHandler", hand.Controller);
            Widgets(hand.Grab);
            hand.Tooltip = Child(go, "Tooltip").AddComponent<GazeRayTooltipHandler>();
            SetField(hand.Tooltip, "_closeTooltip", Tooltip(hand.Tooltip.gameObject, "Close"));
            SetField(hand.Tooltip, "_farTooltip", Tooltip(hand.Tooltip.gameObject, "Far"));

            // The controller handler receives its priority, handedness and a reference to every
            // sub-handler made above.
            SetField(hand.Controller, "_controllerPriority", priority);
            SetField(hand.Controller, "_controllerHandedness", handedness);
            SetField(hand.Controller, "_controllerTrackingHandler", tracking);
            SetField(hand.Controller, "_controllerDisplayHandler", display);
            SetField(hand.Controller, "_controllerHapticsHandler", haptics);
            SetField(hand.Controller, "_handDisplayHandler", handDisplay);
            SetField(hand.Controller, "_smoothPointerHandler", hand.Pointer);
            SetField(hand.Controller, "_grabBehaviour", hand.Grab);
            SetField(hand.Controller, "_gazeRayHandler", hand.Gaze);
            SetField(hand.Controller, "_gazeRayTooltipHandler", hand.Tooltip);
            SetField(hand.Controller, "_gestureHandler", hand.Gestures);

            // The pointer visual is a separate child, while its target is the root transform, so
            // rotating the root (as Aim does) is what the pointer follows.
            SetField(hand.Pointer, "_pointerTransform", Child(go, "PointerVisual").transform);
            SetField(hand.Pointer, "_pointerTargetTransform", go.transform);
            SetField(hand.Pointer, "_bezierCurvePath", curve);
            SetField(hand.Pointer, "_pointerStartsActive", true);

            SetField(hand.Ray, "_eventSystemSwitcher", switcher);
            SetField(hand.Ray, "_smoothPointerHandler", hand.Pointer);
            SetField(hand.Ray, "_worldCursor", cursor);
            SetField(hand.Ray, "_xrRayInteractor", hand.Interactor);
            // ~0 sets every bit of the mask, so the ray tests against all layers.
            SetField(hand.Ray, "_raycastLayerMask", (LayerMask)~0);

            // The managers exist already because Create added them before calling MakeHand.
            SetField(hand.Gaze, "_gazeManager", rig.GazeManager);
            SetField(hand.Gaze, "_rayInteractor", hand.Ray);

            SetField(hand.Gestures, "_controllerManager", rig.ControllerManager);
            SetField(hand.Gestures, "_attachedControllerHandler", hand.Controller);
            SetField(hand.Gestures, "_gestureManager", rig.GestureManager);
            return hand;
        }

        /// <summary>
        /// Builds one tooltip with a LookAtCamera child; each hand gets a close tooltip and a far
        /// one.
        /// </summary>
        static GazeRayTooltip Tooltip(GameObject parent, string name)
        {
            var tooltip = Child(parent, name).AddComponent<GazeRayTooltip>();
            SetField(tooltip, "_lookAtCamera", Add<LookAtCamera>(Child(tooltip.gameObject, "LookAtCamera")));
            Widgets(tooltip);
            return tooltip;
        }

        /// <summary>
        /// SetParent with worldPositionStays false keeps the new child's zero local position, so it
        /// sits exactly at its parent.
        /// </summary>
        static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        /// <summary>Points the right controller from where it is at a world point and lets a frame pass.</summary>
        public void Aim(Vector3 target)
        {
            var t = Right.Root.transform;
            // Faces along the vector from the controller to the target. For example, a controller
            // at (0.2, 1.3, -2.7) aimed at the origin faces (-0.2, -1.3, 2.7).
            t.rotation = Quaternion.LookRotation(target - t.position, Vector3.up);
            // The frame lets the ray and cursor pick up the new aim before the caller checks what
            // is hit.
            FrameLoop.Step();
        }

        /// <summary>Presses or releases the right trigger, as the controller input handler reports it.</summary>
        public void RightTrigger(bool pressed) => Right.Gestures.ControllerValueChange(ControllerInputType.Trigger, pressed);

        /// <summary>Pushes the left thumbstick one way and clicks it, as the input handler reports it.</summary>
        public void LeftStickClick(Vector2 direction)
        {
            // The stick is pushed, then pressed and released, then returned to zero, so the click
            // carries a direction and later input starts from rest.
            Left.Gestures.ControllerValueChange(ControllerInputType.Thumbstick, direction);
            Left.Gestures.ControllerValueChange(ControllerInputType.ThumbstickPress, true);
            Left.Gestures.ControllerValueChange(ControllerInputType.ThumbstickPress, false);
            Left.Gestures.ControllerValueChange(ControllerInputType.Thumbstick, Vector2.zero);
        }

        /// <summary>Squeezes the left grip for the given frames, then lets it go.</summary>
        public void LeftGrip(int frames)
        {
            // The grip is pressed once and then re-reported before each stepped frame. For
            // LeftGrip(3), that is one press, three press-and-step pairs, and a release that only
            // the caller's next frame processes.
            Left.Gestures.ControllerValueChange(ControllerInputType.Grip, true);
            for (int i = 0; i < frames; i++)
            {
                Left.Gestures.ControllerValueChange(ControllerInputType.Grip, true);
                FrameLoop.Step();
            }
            Left.Gestures.ControllerValueChange(ControllerInputType.Grip, false);
        }
    }
}
