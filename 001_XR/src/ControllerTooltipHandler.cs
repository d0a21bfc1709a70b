/*
 * Manages one controller's five button tooltips and shows or hides their shared container
 * depending on whether the controller is in the user's view. Initialise must be called once with
 * the controller's transform rig. It collects and initialises the tooltips, parents each one to
 * its button's position on the rig, starts everything hidden, and registers this handler with the
 * tooltip manager singleton under its handedness. After that, trigger events from an object tagged
 * "CenterOfVision" toggle the container. They are gated by the application-wide tooltip setting
 * and by whether the controller is active. Every container change is reported through
 * TooltipsContainerActiveStateChanged.
 */
using UnityEngine;

/// <summary>
/// Unity sends OnTriggerEnter and OnTriggerExit only when a collider is present and a Rigidbody
/// takes part in the contact.
/// </summary>
[RequireComponent(typeof(Rigidbody))]
[RequireComponent(typeof(BoxCollider))]
public class ControllerTooltipHandler : MonoBehaviour
{
    /// <summary>
    /// Parent object shown and hidden as a whole. TooltipContainerActive reports its own
    /// activeSelf.
    /// </summary>
    [SerializeField]
    private GameObject _tooltipsContainer = null;
    /// <summary>
    /// The manager stores a reference to this handler only for Left or Right. With Unknown it still
    /// replays state and sets the active flag.
    /// </summary>
    [SerializeField]
    private Solrelia.OpenXR.ControllerHandedness _controllerHandedness = Solrelia.OpenXR.ControllerHandedness.Unknown;

    [Header("Tooltips")]
    [SerializeField]
    private ControllerTooltip _tooltipTrigger = null;
    [SerializeField]
    private ControllerTooltip _tooltipGrip = null;
    [SerializeField]
    private ControllerTooltip _tooltipDirectionalInput = null;
    [SerializeField]
    private ControllerTooltip _tooltipMenuButton = null;
    [SerializeField]
    private ControllerTooltip _tooltipAdditionalButton = null;

    /// <summary>
    /// A plain delegate field, so assigning to it replaces any earlier listener. It receives the
    /// new container state, and also a bare false from CorrectControllerTooltipState.
    /// </summary>
    public System.Action<bool> TooltipsContainerActiveStateChanged;

    public ControllerTooltip Trigger { get { return _tooltipTrigger;  } }
    public ControllerTooltip Grip { get { return _tooltipGrip; } }
    public ControllerTooltip DirectionalInput { get { return _tooltipDirectionalInput; } }
    public ControllerTooltip MenuButton { get { return _tooltipMenuButton; } }
    public ControllerTooltip AdditionalButton { get { return _tooltipAdditionalButton; } }
    public bool TooltipContainerActive { get { return _tooltipsContainer.activeSelf; } }

    /// <summary>
    /// Filled once in Initialise in a fixed order, so the loops here do nothing before Initialise.
    /// </summary>
    readonly System.Collections.Generic.List<ControllerTooltip> _allTooltips = new System.Collections.Generic.List<ControllerTooltip>();
    private Solrelia.OpenXR.ControllerTransformRig _controllerTransformRig = null;

    /// <summary>
    /// Starts true and is updated only at the end of CorrectControllerTooltipState.
    /// </summary>
    private bool _controllerActive = true;
    private bool _hasInitialised = false;
    /// <summary>
    /// Remembers whether the view is on the controller, even while the controller is inactive, so
    /// CorrectControllerTooltipState can show the container again.
    /// </summary>
    private bool _tooltipsActive = false;

    /// <summary>
    /// Guarded by _hasInitialised, so later calls are ignored, including calls with a different
    /// rig.
    /// </summary>
    public void Initialise(Solrelia.OpenXR.ControllerTransformRig controllerTransformRig)
    {
        if (!_hasInitialised)
        {
            _controllerTransformRig = controllerTransformRig;

            _allTooltips.Add(_tooltipTrigger);
            _allTooltips.Add(_tooltipGrip);
            _allTooltips.Add(_tooltipDirectionalInput);
            _allTooltips.Add(_tooltipMenuButton);
            _allTooltips.Add(_tooltipAdditionalButton);

            foreach (ControllerTooltip tooltip in _allTooltips)
            {
                tooltip.Initialise();
            }

            // Linking needs each tooltip to have been initialised first.
            LinkControllerTooltips();

            // Starts hidden, which also fires the container event with false.
            SetTooltipsContainerActiveState(false);
            SetTooltipsActiveState(false);

            // Registers last, because the manager immediately sets messages on these tooltips and
            // replays any stored state onto them.
            ControllerTooltipsManager.Instance.SetControllerTooltipHandler(this, _controllerHandedness);

            _hasInitialised = true;
        }
    }

    /// <summary>
    /// A null tooltip only logs a warning. A line is shown only when a target exists. With
    /// disableIfLinkFails set, a missing target marks the tooltip invalid and hides it.
    /// </summary>
    static void AttemptTooltipOriginLink(ControllerTooltip tooltip, Transform targetTransform, bool disableIfLinkFails = false)
    {
        if (tooltip == null)
        {
            Debug.LogWarning("Missing dragged reference to tooltip component, can't attempt link to controller element");
            return;
        }

        if (targetTransform != null)
        {
            tooltip.SetOriginNodeParent(targetTransform);
        }

        tooltip.SetLineActive(targetTransform != null);

        if (disableIfLinkFails && targetTransform == null)
        {
            tooltip.SetValidTooltip(false);
            tooltip.SetTooltipActive(false);
        }            
    }

    /// <summary>
    /// Uses the rig, so it only works after Initialise. A missing directional input position only
    /// hides the hint's line, because disableIfLinkFails is off.
    /// </summary>
    public void SetNavigationHint(ControllerTooltip navigationHint)
    {
        AttemptTooltipOriginLink(navigationHint, _controllerTransformRig.DirectionalInputPosition);
    }

    /// <summary>
    /// Active, with tooltips enabled and in view, shows the container. Active and enabled but not
    /// in view disables each tooltip node and leaves the container as it is. Active with tooltips
    /// disabled reports false and disables the nodes. Inactive hides the container.
    /// </summary>
    public void CorrectControllerTooltipState(bool controllerActive)
    {
        if (controllerActive)
        {
            if (ApplicationManager.Instance.ControllerTooltipsEnabled)
            {
                if (_tooltipsActive)
                {
                    SetTooltipsContainerActiveState(true);
                }
                else
                {
                    foreach (ControllerTooltip tooltip in _allTooltips)
                    {
                        tooltip.EnsureNodeDisabled();
                    }
                }
            }
            else
            {
                // Tells listeners false without touching the container itself.
                TooltipsContainerActiveStateChanged?.Invoke(false);

                foreach (ControllerTooltip tooltip in _allTooltips)
                {
                    tooltip.EnsureNodeDisabled();
                }
            }
        }
        else
        {
            SetTooltipsContainerActiveState(false);
        }

        // Stored last, so later trigger events use the new state.
        _controllerActive = controllerActive;
    }

    /// <summary>
    /// The container and its event always change together.
    /// </summary>
    void SetTooltipsContainerActiveState(bool active)
    {
        _tooltipsContainer.SetActive(active);
        TooltipsContainerActiveStateChanged?.Invoke(active);
    }

    void SetTooltipsActiveState(bool tooltipsActive)
    {
        foreach (ControllerTooltip tooltip in _allTooltips)
        {
            tooltip.SetTooltipActive(tooltipsActive);
        }
    }

    /// <summary>
    /// Each button tooltip is disabled if its rig position is missing.
    /// </summary>
    void LinkControllerTooltips()
    {
        AttemptTooltipOriginLink(_tooltipTrigger, _controllerTransformRig.TriggerPosition, true);
        AttemptTooltipOriginLink(_tooltipGrip, _controllerTransformRig.GripPosition, true);
        AttemptTooltipOriginLink(_tooltipDirectionalInput, _controllerTransformRig.DirectionalInputPosition, true);
        AttemptTooltipOriginLink(_tooltipMenuButton, _controllerTransformRig.MenuButtonPosition, true);
        AttemptTooltipOriginLink(_tooltipAdditionalButton, _controllerTransformRig.AdditionalButtonPosition, true);
    }

    /// <summary>
    /// Nothing changes while tooltips are disabled application-wide. While the controller is
    /// inactive, only the in-view flag is recorded.
    /// </summary>
    private void OnTriggerEnter(Collider other)
    {
        if (other.gameObject.CompareTag("CenterOfVision"))
        {
            if (ApplicationManager.Instance.ControllerTooltipsEnabled)
            {
                if (_controllerActive)
                {
                    SetTooltipsContainerActiveState(true);
                }

                _tooltipsActive = true;
            }
        }
    }

    /// <summary>
    /// Mirrors OnTriggerEnter: the container is hidden only while the controller is active, and the
    /// flag is cleared either way.
    /// </summary>
    private void OnTriggerExit(Collider other)
    {
        if (other.gameObject.CompareTag("CenterOfVision"))
        {
            if (ApplicationManager.Instance.ControllerTooltipsEnabled)
            {
                if (_controllerActive)
                {
                    SetTooltipsContainerActiveState(false);
                }

                _tooltipsActive = false;
            }
        }
    }
}
