/*
 * Lets either controller grab a panel by pointing at its title bar and pressing the trigger, then
 * carry it along that controller's ray. A grab parents the panel under a new holder object placed
 * at the hit point. Each Update moves every holder to the ray origin plus the ray's forward
 * direction times a stored distance, and the touchpad's y value changes that distance. Trigger
 * events are routed per hand through the holding flags. Release restores each panel's original
 * parent at its current world position and destroys the holder. Navigation is off while the
 * primary hand grabs, and back on once no grabs remain.
 */
using System.Collections.Generic;
using Solrelia.OpenXR;
using XR.ProductionLayout;
using Tallafen.Guides;
using Solrelia.Panels;
using UnityEngine;

public class PanelTransformManager : MonoBehaviour
{
    public static PanelTransformManager Instance;

    /// <summary>
    /// This is a divisor for the touchpad: holding y = 1 at the default 50 adds 0.02 units of
    /// distance per frame.
    /// </summary>
    [SerializeField] private int _speedOfPanelMovement = 50;

    [SerializeField] private Transform _interactionMenuCanvasTransform;
    [SerializeField] private Transform _panels;

    private GestureManager _gestureManager;

    public const string PANEL_TITLE_BAR_TAG_TEXT = "PanelTitleBar";

    /// <summary>
    /// Each flag is set when its hand starts a grab and cleared when it releases or hands the panel
    /// to the other hand.
    /// </summary>
    private bool _primaryTriggerIsHolding;
    private bool _secondaryTriggerIsHolding;
    
    private List<GrabbedPanelData> _currentlyGrabbedPanels = new List<GrabbedPanelData>();
    public Transform PanelsContainer => _panels;

    void Start()
    {
        _gestureManager = GestureManager.Instance;
        _gestureManager.PointerTriggerStateChanged += OnPointerTriggerStateChanged;
        Instance = this;
    }

    private void Update()
    {
        // The manager's own transform copies the interaction menu canvas every frame.
        transform.SetPositionAndRotation(_interactionMenuCanvasTransform.position, _interactionMenuCanvasTransform.rotation);

        foreach (var grabbedPanel in _currentlyGrabbedPanels)
        {
            var rayHandler = grabbedPanel.GrabbingRayHandler;
            // Ray data is re-read each frame from whichever handler owns the grab now, which
            // changes when the other hand takes the panel over.
            grabbedPanel.IsHit = rayHandler.IsHit;
            grabbedPanel.RayForward = rayHandler.RayOriginForward;
            grabbedPanel.RayOrigin = rayHandler.RayOriginPosition;
            grabbedPanel.HitInfo = rayHandler.Hit;

            if (grabbedPanel.HolderObject != null)
            {
                // For example, with the ray origin at (0, 1, 0), forward (0, 0, 1) and distance 2,
                // the holder goes to (0, 1, 2), and the panel follows as its child.
                grabbedPanel.HolderObject.position = grabbedPanel.RayOrigin + grabbedPanel.RayForward * grabbedPanel.PanelDistance;

                // If there is input on the pad, the panel should move closer or further away
                Vector2 touchpadValue = GestureManager.Instance.GetGestureHandlerByControllerPriority(grabbedPanel.GrabbingControllerPriority).TouchPadValue;

                if (touchpadValue != Vector2.zero)
                {
                    // Up will move the panel away, down will bring it closer
                    grabbedPanel.PanelDistance += touchpadValue.y / _speedOfPanelMovement;
                    
                    // The distance is clamped at zero so pulling the panel in cannot carry it
                    // behind the ray origin.
                    if (grabbedPanel.PanelDistance < 0)
                    {
                        grabbedPanel.PanelDistance = 0;
                    }
                }
            }
        }
    }

    private void OnDestroy()
    {
        _gestureManager.PointerTriggerStateChanged -= OnPointerTriggerStateChanged;
    }

    private void ReleasePanels(List<GrabbedPanelData> panelsToRelease)
    {
        foreach (var panelData in panelsToRelease)
        {
            var panelTransform = panelData.HitPanel;
            var pos = panelTransform.position;

            // The world position is read before reparenting and written back afterwards, so the
            // panel stays where it was dropped.
            panelTransform.SetParent(panelData.OriginalParent);
            panelTransform.position = pos;

            Destroy(panelData.HolderObject.gameObject);

            // Callers pass a separate list, so removing entries here does not disturb the loop.
            _currentlyGrabbedPanels.Remove(panelData);

            // Navigation returns only when the last grabbed panel has been released.
            if (_currentlyGrabbedPanels.Count == 0)
            {
                GestureManager.Instance.SetNavigationEnabled(true);
            }

            if (!panelTransform.gameObject.activeInHierarchy)
            {
                panelTransform.gameObject.SetActive(false);
                panelTransform.gameObject.SetActive(true);
            }
        }
    }

    private void GrabPanel(SolreliaControllerHandler controllerHandler)
    {
        var rayHandler = controllerHandler.GazeRayHandler;
        var controllerPriority = controllerHandler.ControllerPriority;

        GrabbedPanelData newGrabbedPanelData = new GrabbedPanelData();

        if (controllerPriority == ControllerPriority.Primary)
        {
            _primaryTriggerIsHolding = true;

            GestureManager.Instance.SetNavigationEnabled(false);
        }
        else if (controllerPriority == ControllerPriority.Secondary)
        {
            _secondaryTriggerIsHolding = true;
        }

        // Check to see if the panel is already being grabbed by the other hand
        foreach (var otherGrabbedPanelData in _currentlyGrabbedPanels)
        {
            // A panel is identified by the root reached through the PanelTitleBar on the hit
            // collider, so both hands hitting the same panel find the same entry.
            if (otherGrabbedPanelData.HitPanel == rayHandler.Hit.collider.GetComponent<PanelTitleBar>().PanelRoot)
            {
                // If the other hand already holds this panel, the grab is handed over. The
                // previous hand's flag is cleared, and the existing entry is pointed at the new
                // ray, keeping its holder and distance.
                if (otherGrabbedPanelData.GrabbingControllerPriority == ControllerPriority.Primary)
                {
                    _primaryTriggerIsHolding = false;

                    GestureManager.Instance.SetNavigationEnabled(true);
                }
                else if (otherGrabbedPanelData.GrabbingControllerPriority == ControllerPriority.Secondary)
                {
                    _secondaryTriggerIsHolding = false;
                }

                otherGrabbedPanelData.GrabbingRayHandler = rayHandler;
                otherGrabbedPanelData.GrabbingControllerPriority = controllerPriority;
                return;
            }
        }

        newGrabbedPanelData.GrabbingRayHandler = rayHandler;
        newGrabbedPanelData.GrabbingControllerPriority = controllerPriority;
        newGrabbedPanelData.RayForward = rayHandler.RayOriginForward;
        newGrabbedPanelData.RayOrigin = rayHandler.RayOriginPosition;

        newGrabbedPanelData.HitPanel = rayHandler.Hit.collider.GetComponent<PanelTitleBar>().PanelRoot;
        // The original parent is kept so that release can restore it.
        newGrabbedPanelData.OriginalParent = newGrabbedPanelData.HitPanel.parent;

        var holder = new GameObject("GrabbedPanel").transform;
        newGrabbedPanelData.HolderObject = holder;

        // The holder is placed at the hit point before the panel is parented, so the panel keeps
        // its offset from the point grabbed. The initial distance is measured from the ray origin
        // to this point.
        holder.position = rayHandler.Hit.point;
        newGrabbedPanelData.HitPanel.SetParent(holder);

        // Calculate initial holderObject distance from the start of the controller
        newGrabbedPanelData.PanelDistance = (holder.position - rayHandler.Origin).magnitude;

        _currentlyGrabbedPanels.Add(newGrabbedPanelData);
    }

    private void OnPointerTriggerStateChanged(bool state, ControllerPriority controllerPriority)
    {
        if (controllerPriority == ControllerPriority.Primary)
        {
            OnPrimaryTriggerStateChanged(state);
        }
        else if (controllerPriority == ControllerPriority.Secondary)
        {
            OnSecondaryTriggerStateChanged(state);
        }
    }

    private void OnPrimaryTriggerStateChanged(bool state)
    {
        // A pressed state starts a grab only while this hand is not holding. Every other state
        // takes the release path, which does nothing unless the hand is holding.
        if (state && !_primaryTriggerIsHolding)
        {
            OnTriggerPressed(ControllerPriority.Primary);
        }
        else
        {
            OnPrimaryTriggerReleased();
        }
    }

    private void OnSecondaryTriggerStateChanged(bool state)
    {
        if (state && !_secondaryTriggerIsHolding)
        {
            OnTriggerPressed(ControllerPriority.Secondary);
        }
        else
        {
            OnSecondaryTriggerReleased();
        }
    }

    private void OnTriggerPressed(ControllerPriority controllerPriority)
    {
        // Primary maps to the right controller; any other priority maps to the left.
        SolreliaControllerHandler controllerHandler = (controllerPriority == ControllerPriority.Primary) ? SolreliaControllerManager.Instance.RightController : SolreliaControllerManager.Instance.LeftController;

        var rayHandler = controllerHandler.GazeRayHandler;

        var grabBehaviour = controllerHandler.GrabBehaviour;

        bool isHit = rayHandler.IsHit;
        RaycastHit hit = rayHandler.Hit;

        if (isHit && hit.collider.CompareTag(PANEL_TITLE_BAR_TAG_TEXT))
        {
            // When a guides manager exists, the guides grab behaviour decides whether a hand is
            // busy; otherwise the controller's own grab behaviour decides. In both cases the grab
            // proceeds whenever there is no layout instance.
            if (GuidesManager.Instance != null)
            {
                if (LayoutBehaviour.Instance == null || !GuidesGrabBehaviour.Instance.IsGrabbing)
                {
                    GrabPanel(controllerHandler);
                }
            }
            else if (LayoutBehaviour.Instance == null || !grabBehaviour.IsGrabbing)
            {
                GrabPanel(controllerHandler);
            }
        }
    }

    private void OnPrimaryTriggerReleased()
    {
        if (_primaryTriggerIsHolding)
        {
            _primaryTriggerIsHolding = false;

            OnTriggerReleased(ControllerPriority.Primary);
        }
    }

    private void OnSecondaryTriggerReleased()
    {
        if (_secondaryTriggerIsHolding)
        {
            _secondaryTriggerIsHolding = false;
            
            OnTriggerReleased(ControllerPriority.Secondary);
        }
    }

    private void OnTriggerReleased(ControllerPriority controllerPriority)
    {
        // This uses the same primary-to-right, otherwise-left mapping as a press.
        GazeRayHandler rayHandler = (controllerPriority == ControllerPriority.Primary) ? SolreliaControllerManager.Instance.RightController.GazeRayHandler : SolreliaControllerManager.Instance.LeftController.GazeRayHandler;

        var localGrabbedPanelData = new List<GrabbedPanelData>();

        foreach (var grabbedPanel in _currentlyGrabbedPanels)
        {
            // Entries are matched by ray handler, so a panel handed over to the other hand is
            // released only by that hand.
            if (grabbedPanel.GrabbingRayHandler == rayHandler)
            {
                localGrabbedPanelData.Add(grabbedPanel);
            }
        }

        if (localGrabbedPanelData.Count > 0)
        {
            ReleasePanels(localGrabbedPanelData);
        }
    }
}
