/*
 * Scene-wide owner of the layout tools. It holds the single Instance and equips at most one tool
 * at a time onto a slot under the pointer hand. It also switches the controller visuals, pointer
 * smoothing, pointer visibility and mesh line drawing to suit the equipped tool, handling the
 * eraser apart from the drawing tools. It keeps the tool colour and pushes changes to the line
 * manager, the indicator material, the panel and subscribers of ToolColorChanged. The tools panel
 * is offered only when tools are enabled in preferences and this client is presenter or no
 * multi-user manager exists. Opening the overlay menu unequips the tool, and closing it re-equips
 * it.
 */
using MeshLineRenderer;
using System.Collections.Generic;
using Solrelia.OpenXR;
using UnityEngine;
using XR.MultiUserClient;

namespace XR.ProductionLayout
{
    public class ToolManager : MonoBehaviour
    {
        [SerializeField]
        private ToolSelector _toolsPanel;
        [SerializeField]
        private Color _toolColor = Color.magenta;
        [SerializeField]
        private Material _colorIndicatorTemplateMat;
        /// <summary>
        /// While true, Update shows the pointer only when it is over UI. Drawing tools set it and
        /// the eraser and Unequip clear it, so the inspector value is replaced on the first equip
        /// or unequip.
        /// </summary>
        [SerializeField]
        private bool _displayPointerWhenOverUI;

        [Header("Mesh Line Manager")]
        [SerializeField]
        private DrawMeshLineManager _meshLineManager;

        [Header("Tools")]
        [SerializeField]
        private List<LayoutTool> _tools;
        
        [Header("Parent Transforms")]
        [SerializeField]
        private Transform _toolContainer;
        [SerializeField]
        private Transform _sealerGunLineParent;

        [Header("Controller Tooltip Messages")]
        [SerializeField]
        private ControllerTooltipMessage _eraserTooltipMessage;

        /// <summary>
        /// Every tool subscribes in its Initialise; SetColor raises it last.
        /// </summary>
        public System.Action<Color> ToolColorChanged;

        /// <summary>
        /// Makes sure the panel's Initialise runs once per spell as presenter; it is reset on
        /// losing presenter status.
        /// </summary>
        private bool _panelEstablished = false;

        public static ToolManager Instance { get; private set; }

        public LayoutTool EquippedTool { get; private set; }

        /// <summary>
        /// Tool to re-equip when the overlay menu closes; null if none was equipped when it opened.
        /// </summary>
        private LayoutTool _equippedToolBeforeOverlayMenuEnabled;

        private bool _hasInitialised;

        private Transform _toolSlot;
        public Transform SealerGunLineParent => _sealerGunLineParent;

        private IRManager _IRManager;
        private MultiUserManager _multiUserManager;
        private ControllerOverlayViewModel _pointerOverlay;
        private GazeRayHandler _pointerRayHandler;
        /// <summary>
        /// The user's pointer smoothing from PlayerPrefs (0 if never saved), restored on unequip
        /// and for the eraser; drawing tools force 0.
        /// </summary>
        private int _pointerSmoothingSetting;

        //Controller accesse
        public Transform PointerHand => GestureManager.Instance.PrimaryControllerGestureHandler.transform;
        public Transform ToolAnchorTransform => SolreliaControllerManager.Instance.RightController.ControllerToolAnchorTransform;

        public Transform ToolSlot => _toolSlot;
        public Transform ToolContainer => _toolContainer;

        public Color ToolColor => _toolColor;

        public ToolSelector ToolsPanel => _toolsPanel;

        private Material _colorIndicatorMat;

        /// <summary>
        /// Created on first access as a copy of the template tinted with the current tool colour.
        /// </summary>
        public Material ColorIndicatorMaterial
        {
            get
            {
                if (_colorIndicatorMat == null)
                {
                    _colorIndicatorMat = Instantiate(_colorIndicatorTemplateMat);
                    _colorIndicatorMat.color = _toolColor;
                    _colorIndicatorMat.name = "ColorIndicator-Instance";
                }
                return _colorIndicatorMat;
            }
        }

        /// <summary>
        /// Safe with nothing equipped: the UI-pointer flag and the panel's current tool are reset
        /// either way.
        /// </summary>
        public void Unequip()
        {
            if (EquippedTool != null)
            {
                EquippedTool.SetEquippedState(false);
                _meshLineManager.SetActiveState(false);
                SetControllerVisualsActiveState(true);
                SmoothPointerManager.Instance.SetPointerSmoothingSetting(_pointerSmoothingSetting);
                // Compares the GameObject name, not the tool's Name property used in EquipTool.
                if (EquippedTool.name == "Eraser")
                {
                    _meshLineManager.SetLineColliderStates(false);
                    ControllerTooltipsManager.Instance.RestoreDefaultControllerTooltipMessage(ControllerHandedness.Right, ControllerTooltipsManager.ControllerTooltipType.Trigger);
                }
                EquippedTool = null;
            }
            _displayPointerWhenOverUI = false;
            _toolsPanel.SetCurrentTool(null);
        }

        public void ExitToolMode()
        {
            Unequip();
            _toolsPanel.ResetInterface();
        }

        /// <summary>
        /// Updates lines, indicator and panel, then subscribers; with no subscribers the null check
        /// skips the event.
        /// </summary>
        public void SetColor(Color newColor)
        {
            _toolColor = newColor;
            _meshLineManager.SetColour(_toolColor);
            ColorIndicatorMaterial.color = newColor;
            _toolsPanel.UpdateColorDisplay(_toolColor);

            ToolColorChanged?.Invoke(newColor);
        }

        /// <summary>
        /// index must be within _tools, or the list indexer throws.
        /// </summary>
        public void EquipToolAtIndex(int index)
        {
            EquipTool(_tools[index]);
        }

        /// <summary>
        /// Ignored with nothing equipped; the line width is read back from the tool, so it is the
        /// new preset width.
        /// </summary>
        public void SetCurrentToolWidth(int widthIndex)
        {
            if (EquippedTool != null)
            {
                EquippedTool.SetCurrentWidthIndex(widthIndex);
                _meshLineManager.SetWidth(EquippedTool.CurrentWidth);
                _toolsPanel.SetEnabledWidthToggle(widthIndex);
            }
        }

        public void SetCurrentToolCustomWidth(float width, LayoutTool.WidthType type)
        {
            if (EquippedTool != null)
            {
                // The tool keeps one cache per mode, so switching modes later restores the last
                // value of that mode.
                EquippedTool.SetWidth(width, type);
                _meshLineManager.SetWidth(EquippedTool.CurrentWidth);
            }
        }

        public void EquipTool(LayoutTool tool)
        {
            // Unequipping first restores visuals, smoothing and colliders from any previous tool,
            // even when re-equipping the same one.
            Unequip();

            LayoutBehaviour.Instance.ToolMode(true);
            InteractionMenuLayoutManager.Instance.SetGrabModeToggle(false);
            EquippedTool = tool;
            EquippedTool.SetEquippedState(true);
            _toolsPanel.SetCurrentTool(EquippedTool);
            // Needs EquippedTool set above, since the hidden-visuals path reads its ray origin.
            SetControllerVisualsActiveState(false);
            SmoothPointerManager.Instance.SetPointerSmoothingSetting(0);
            _meshLineManager.SetActiveState(true);
            _meshLineManager.SetRayOrigin(EquippedTool.RayOrigin);
            // The eraser branch undoes part of the defaults just applied: visuals back on, user
            // smoothing restored, line colliders on and the pointer shown.
            if (tool.Name == "Eraser")
            {
                //Eraser tool needs the full controller to be visible, can't use "RayOrigin" as a tooltip for eraser
                SetControllerVisualsActiveState(true);
                //Eraser tool uses the Mesh Line Renderer colliders as well as UI panel
                _meshLineManager.SetLineColliderStates(true);
                _pointerRayHandler.SetPointerVisible(true);
                SmoothPointerManager.Instance.SetPointerSmoothingSetting(_pointerSmoothingSetting);
                _displayPointerWhenOverUI = false;
                ControllerTooltipsManager.Instance.SetControllerTooltipMessage(ControllerHandedness.Right, ControllerTooltipsManager.ControllerTooltipType.Trigger, _eraserTooltipMessage, false);
            }
            else
            {
                //All other tools need the width and persistent pointer overruled
                _meshLineManager.SetWidth(EquippedTool.CurrentWidth);
                _displayPointerWhenOverUI = true;
            }
        }

        /// <summary>
        /// When active is true, the EquippedTool check is short-circuited, so a null tool is fine;
        /// when false, a tool must be equipped. The ray origin moves to the tool's RayOrigin only
        /// for a non-eraser tool with visuals hidden.
        /// </summary>
        private void SetControllerVisualsActiveState(bool active)
        {
            _pointerOverlay.SetTouchpadState(active);
            _pointerOverlay.SetGripState(active);
            SolreliaControllerManager.Instance.SetHandState(ControllerHandedness.Right, active ? HandVisualsDisplay.Hand : HandVisualsDisplay.Unknown);
            // The tooltip override is only touched when controller tooltips are enabled in the
            // application.
            if (ApplicationManager.Instance.ControllerTooltipsEnabled)
            {
                ControllerTooltipsManager.Instance.SetControllerTooltipVisibilityOverride(ControllerHandedness.Right, active);
            }
            SolreliaControllerHandler controllerHandler = SolreliaControllerManager.Instance.ControllerHandler(ControllerHandedness.Right);
            //When using tools, controller needs to be moved to correct ray origin
            if (active || EquippedTool.Name == "Eraser")
            {
                //Eraser tool has the controller active and needs to be centred at all times
                controllerHandler.SmoothPointerHandler.ResetRayOrigin();
            }
            else
            {
                controllerHandler.SmoothPointerHandler.MoveRayOrigin(EquippedTool.RayOrigin);
            }
            _pointerRayHandler.SetPointerVisible(active);
        }

        /// <summary>
        /// Does nothing while tools are disabled in preferences. Losing presenter status fully
        /// exits tool mode, closes the panel and turns line colliders off.
        /// </summary>
        private void PresenterChanged(bool isPresenter)
        {
            if (!XR.External.PreferenceManager.Instance.ToolsEnabled)
            {
                return;
            }
            if (isPresenter)
            {
                if (!_panelEstablished)
                {
                    _toolsPanel.Initialise();
                    _panelEstablished = true;
                }
                _toolsPanel.SetPanelIsAvailable(true);
                _meshLineManager.SetColour(_toolColor);
            }
            else
            {
                ExitToolMode();
                _toolsPanel.SetPanelIsAvailable(false);
                _toolsPanel.ClosePanel();
                _panelEstablished = false;
                _meshLineManager.SetLineColliderStates(false);
            }
        }

        private void OnOverlayMenuActiveStateChanged(bool overlayMenuActive)
        {
            // The equipped tool is remembered even when null, so closing the menu re-equips only
            // if something was equipped when it opened.
            if (overlayMenuActive)
            {
                _equippedToolBeforeOverlayMenuEnabled = EquippedTool;
                if (EquippedTool != null)
                {
                    Unequip();
                }
            }
            else
            {
                if (_equippedToolBeforeOverlayMenuEnabled != null)
                {
                    EquipTool(_equippedToolBeforeOverlayMenuEnabled);
                }
            }
        }

        private void Start()
        {
            Initialise();
        }

        private void Initialise()
        {
            if (_hasInitialised)
            {
                return;
            }

            // Instance is set before the tools initialise, since each tool's Initialise reads
            // ToolManager.Instance.
            Instance = this;
            _meshLineManager.Initialise(this);
            _IRManager = IRManager.Instance;
            _pointerRayHandler = GazeManager.Instance.PointerRay;
            _pointerOverlay = ControllerOverlayManager.PointerController;
            _pointerSmoothingSetting = PlayerPrefs.GetInt("PointerSmoothingSetting");
            OverlayMenuManager.Instance.OverlayMenuActiveStateChanged += OnOverlayMenuActiveStateChanged;
            foreach (LayoutTool tool in _tools)
            {
                tool.Initialise();
            }
            // A fresh slot at the pointer hand's origin; equipped tools are parented here so they
            // follow the controller.
            _toolSlot = new GameObject("ToolSlot").transform;
            _toolSlot.SetParent(PointerHand);
            _toolSlot.localPosition = Vector3.zero;
            _toolSlot.localEulerAngles = Vector3.zero;

            // register tools panel
            if (XR.External.PreferenceManager.Instance.ToolsEnabled)
            {
                // In panoramic mode the panel isn't linked to the panels manager, but it still
                // gets the tool list.
                if (!ApplicationManager.Instance.IsInPanoramic)
                {
                    Solrelia.Panels.PanelsManager.Instance.LinkPanel(_toolsPanel);
                }
                _toolsPanel.SetAvailableTools(_tools);
            }
            else
            {
                // With tools disabled, setup ends here with no presenter wiring, so the panel
                // stays closed.
                _toolsPanel.ClosePanel();
                _hasInitialised = true;
                return;
            }

            // With a multi-user manager, presenter changes are followed and the current state is
            // applied at once; without one, this client acts as presenter.
            if (MultiUserManager.Instance != null)
            {
                _multiUserManager = MultiUserManager.Instance;
                BaseNetworkClientMain.Instance.OnPresenterStateChange += PresenterChanged;
                PresenterChanged(BaseNetworkClientMain.Instance.IsPresenter);
            }
            else
            {
                PresenterChanged(true);
            }
            _hasInitialised = true;
        }

        /// <summary>
        /// Only drawing tools set the flag; the pointer then follows the ray's IsOnUI each frame.
        /// </summary>
        private void Update()
        {
            if (_displayPointerWhenOverUI)
            {
                _pointerRayHandler.SetPointerVisible(_pointerRayHandler.IsOnUI);
            }
        }

        /// <summary>
        /// Unequip runs only when tools are enabled; the panel and the tool slot are destroyed in
        /// every case.
        /// </summary>
        private void OnDestroy()
        {
            if (XR.External.PreferenceManager.Instance.ToolsEnabled)
            {
                Unequip();
            }
            OverlayMenuManager.Instance.OverlayMenuActiveStateChanged -= OnOverlayMenuActiveStateChanged;
            ToolsPanel.DestroyPanel();
            if (MultiUserManager.Instance != null)
            {
                BaseNetworkClientMain.Instance.OnPresenterStateChange -= PresenterChanged;
            }

            Destroy(_toolSlot.gameObject);
        }
    }
}
