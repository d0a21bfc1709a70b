using UnityEngine;
using Solrelia.OpenXR;
using XR.ProductionLayout;

public class ControllerCanvasManager : MonoBehaviour
{
    /// <summary>
    /// NotDefined and the enum itself are not used by the code shown.
    /// </summary>
    private enum CanvasPosition { Hands, Controllers, NotDefined }

    [Header("Controller Canvas Elements")]
    [SerializeField]
    private SummonMenuButtonViewModel _primarySummonMenuButton;     // ViewModel for the Primary Controller Summon Menu Buttons

    [SerializeField]
    private SummonMenuButtonViewModel _secondarySummonMenuButton;   // ViewModel for the Secondary Controller Summon Menu Buttons

    [SerializeField]
    private XR.Diagnostics.FPSViewModel _debugPanel;    // ViewModel for the debug panel, contains FPS and latency

    [Header("Controller Canvas Containers")]
    [SerializeField]
    private Transform _primaryControllerCanvasContainer;   // Transform container for the Primary Controller Canvas

    [SerializeField]
    private Transform _secondaryControllerCanvasContainer; // Transform container for the Secondary Controller Canvas

    [Header("Hand Anchors")]
    [SerializeField]
    private Transform _primaryHandAnchorTransform;         // Position of the Primary hand in Proximity Grab Mode

    [SerializeField]
    private Transform _secondaryHandAnchorTransform;       // Position of the Secondary hand in Proximity Grab Mode

    public static ControllerCanvasManager Instance { get; private set; }

    private bool _hasInitialised;

    private LayoutBehaviour _layoutBehaviour;

    /// <summary>
    /// The Diagnostic Info Panel shortcut from the ControllerCanvasManager
    /// </summary>
    public XR.Diagnostics.FPSViewModel DebugPanel
    {
        get { return _debugPanel; }
    }

    /// <summary>
    /// Initialise is private and runs once from Awake. If LayoutBehaviour does not exist yet, it
    /// must call SetLayoutBehaviour itself later.
    /// </summary>
    private void Initialise()
    {
        if (!_hasInitialised)
        {
            Instance = this;

            if (LayoutBehaviour.Instance != null)
            {
                SetLayoutBehaviour(LayoutBehaviour.Instance);
            }

            _hasInitialised = true;
        }
    }

    #region Monobehaviours

    void Awake()
    {
        Initialise();
    }

    private void OnDestroy()
    {
        if(_layoutBehaviour != null)
        {
            _layoutBehaviour.OnGrabModeTwoHandedTogglePressed -= SetSummonMenuButtonsVisibility;
        }
    }

    #endregion // Monobehaviours

    /// <summary>
    /// Set the layout behaviour instance within this ControllerCanvasManager, and performs checks to ensure that if in two-handed grab mode, Summon Menu Buttons are visible
    /// </summary>
    /// <param name="layoutBehaviour">The Instance of the Caller</param>
    public void SetLayoutBehaviour(LayoutBehaviour layoutBehaviour)
    {
        // The first non-null LayoutBehaviour wins; later calls are ignored, so the toggle handler
        // is subscribed only once.
        if (_layoutBehaviour != null || layoutBehaviour == null)
        {
            return;
        }

        _layoutBehaviour = layoutBehaviour;
        _layoutBehaviour.OnGrabModeTwoHandedTogglePressed += SetSummonMenuButtonsVisibility;

        // Buttons are forced visible only in two-handed grab mode with component grab active;
        // otherwise their current visibility is left as it is.
        if (ApplicationManager.Instance.CurrentlyInTwoHandedGrabMode && (_layoutBehaviour.CurrentInteractionMode == LayoutBehaviour.InteractionMode.ComponentGrab))
        {
            SetSummonMenuButtonsVisibility(true);
        }
    }

    /// <summary>
    /// Sets the visibility of the Primary and Secondary Controller SummonMenu Buttons
    /// </summary>
    /// <param name="visible">The flag used to set the visibility of the SummonMenu Buttons</param>
    public void SetSummonMenuButtonsVisibility(bool visible)
    {
        _primarySummonMenuButton.SetButtonVisibility(visible);
        _secondarySummonMenuButton.SetButtonVisibility(visible);
    }

    /// <summary>
    /// Sets the ToggleState flag of the Primary and Secondary SummonMenu Buttons
    /// </summary>
    /// <param name="isOn">Used to determine if SummonMenu Buttons are currently in summon state i.e. ToggleState = true, or are inactive i.e. ToggleState = false</param>
    public void SetSummonMenuButtonsToggleState(bool isOn)
    {
        _primarySummonMenuButton.SetToggleState(isOn);
        _secondarySummonMenuButton.SetToggleState(isOn);
    }

    /// <summary>
    /// Moves the controller canvases into position in proximity mode, or back into position on controller after disabling proximity mode
    /// </summary>
    public void PositionControllerCanvas()
    {
        // Hand anchors are used only in proximity grab mode with component grab; every other case
        // goes back to the controller anchors.
        if ((_layoutBehaviour != null && ApplicationManager.Instance.CurrentlyInProximityGrabMode) && 
                                         (_layoutBehaviour.CurrentInteractionMode == LayoutBehaviour.InteractionMode.ComponentGrab))
        {
            _primaryControllerCanvasContainer.transform.position = _primaryHandAnchorTransform.position;
            _secondaryControllerCanvasContainer.transform.position = _secondaryHandAnchorTransform.position;

            _primaryControllerCanvasContainer.transform.rotation = _primaryHandAnchorTransform.rotation;
            _secondaryControllerCanvasContainer.transform.rotation = _secondaryHandAnchorTransform.rotation;

            return;
        }

        // The primary canvas follows the right controller and the secondary canvas follows the
        // left.
        _primaryControllerCanvasContainer.transform.position = SolreliaControllerManager.Instance.RightController.ControllerCanvasAnchorTransform.position;
        _primaryControllerCanvasContainer.transform.rotation = SolreliaControllerManager.Instance.RightController.ControllerCanvasAnchorTransform.rotation;

        _secondaryControllerCanvasContainer.transform.position = SolreliaControllerManager.Instance.LeftController.ControllerCanvasAnchorTransform.position;
        _secondaryControllerCanvasContainer.transform.rotation = SolreliaControllerManager.Instance.LeftController.ControllerCanvasAnchorTransform.rotation;
    }
}
