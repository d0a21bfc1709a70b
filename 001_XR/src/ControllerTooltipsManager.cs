/*
 * Singleton, set in Awake, that routes tooltip messages and visibility to the left and right
 * controller tooltip handlers. Requests are keyed by handedness and tooltip type and kept in a
 * nested dictionary of message states, so they last until the matching handler registers.
 * SetControllerTooltipHandler then assigns default messages and replays the stored state onto the
 * new handler. For the right controller it also sets up the navigation mode hint and swaps the
 * hint container against that controller's tooltip container. Menu mode and overlay menu events,
 * hooked up through the Link methods, adjust the left trigger tooltip and the global enable flag.
 */
using System.Collections.Generic;
using UnityEngine;

public class ControllerTooltipsManager : MonoBehaviour
{
    /// <summary>
    /// Unknown falls to the default branch of GetControllerTooltip, which returns null, so it maps
    /// to no tooltip.
    /// </summary>
    public enum ControllerTooltipType { Unknown, Trigger, Grip, DirectionalInput, MenuButton, AdditionalButton }

    [Header("Default Tooltip Messages - Pointer Controller")]
    [SerializeField]
    private ControllerTooltipMessage _rotateViewRight = null;
    [SerializeField]
    private ControllerTooltipMessage _cycleNavigationMode = null;
    [SerializeField]
    private ControllerTooltipMessage _pointerTriggerDefault = null;

    [Header("Default Tooltip Messages - Menu Controller")]
    [SerializeField]
    private ControllerTooltipMessage _rotateViewLeft = null;
    [SerializeField]
    private ControllerTooltipMessage _menuTriggerDefault = null;

    [Header("Navigation Mode Hint")]
    [SerializeField]
    private GameObject _hintTooltipsContainer = null;
    [SerializeField]
    private ControllerTooltip _navigationModeHint = null;

    [Header("Serialized for Debug")]
    [SerializeField]
    private InteractionMenuMode _currentInterfaceMode = InteractionMenuMode.Pointer;

    /// <summary>
    /// The manager's own record of one tooltip: its current message, the last default message it
    /// was given, and whether it should be shown.
    /// </summary>
    class ControllerTooltipMessageState
    {
        public ControllerTooltipMessage TooltipMessage = null;
        public ControllerTooltipMessage DefaultTooltipMessage = null;
        public bool IsDefaultMessage = false;
        public bool IsActive = false;

        /// <summary>
        /// Always marks the tooltip active. A default message is also kept as the fallback, e.g.
        /// setting A as a default and then B as a normal message leaves TooltipMessage B with
        /// DefaultTooltipMessage A.
        /// </summary>
        public void SetMessage(ControllerTooltipMessage controllerTooltipMessage, bool isDefaultMessage)
        {
            TooltipMessage = controllerTooltipMessage;
            IsDefaultMessage = isDefaultMessage;
            if (IsDefaultMessage)
            {
                DefaultTooltipMessage = TooltipMessage;
            }
            IsActive = true;
        }

        /// <summary>
        /// A null TooltipMessage makes UpdatetControllerTooltipMessage ask the tooltip to restore
        /// its own default. IsActive is turned off only when there is no default, or when the
        /// default has an empty title and body. Otherwise it is left unchanged.
        /// </summary>
        public void RestoreDefaultMessage()
        {
            TooltipMessage = null;
            IsDefaultMessage = false;
            if (DefaultTooltipMessage == null)
            {
                IsActive = false;
            }
            else if (string.IsNullOrEmpty(DefaultTooltipMessage.Title) && string.IsNullOrEmpty(DefaultTooltipMessage.Body))
            {
                IsActive = false;
            }
        }

        /// <summary>
        /// Forgets only the fallback. The current message and IsActive stay the same.
        /// </summary>
        public void ClearDefaultMessage()
        {
            DefaultTooltipMessage = null;
        }

        public void SetTooltipActiveState(bool activeState)
        {
            IsActive = activeState;
        }
    }

    /// <summary>
    /// Maps handedness to tooltip type to state. Entries are created on first use by the public
    /// setters and never removed.
    /// </summary>
    readonly Dictionary<Solrelia.OpenXR.ControllerHandedness, Dictionary<ControllerTooltipType, ControllerTooltipMessageState>> _controllerTooltipMessageStates = new Dictionary<Solrelia.OpenXR.ControllerHandedness, Dictionary<ControllerTooltipType, ControllerTooltipMessageState>>();
    private ControllerTooltipHandler _rightControllerTooltipHandler = null;
    private ControllerTooltipHandler _leftControllerTooltipHandler = null;

    /// <summary>
    /// Applied to the handlers' objects at registration and in SetControllerTooltipsEnabled. It
    /// starts false, so handlers registered before tooltips are enabled start hidden.
    /// </summary>
    private bool _tooltipsEnabled = false;
    private bool _isInMixedRealityMode = false;

    private bool _areTooltipsEnabled = false;

    /// <summary>
    /// Handlers read this during Initialise, so this component's Awake must have run by then.
    /// </summary>
    public static ControllerTooltipsManager Instance { get; private set; }
    public bool IsInMixedRealityMode { get { return _isInMixedRealityMode; } }

    /// <summary>
    /// The default messages here go straight to the tooltips and are not recorded in the state
    /// dictionary.
    /// </summary>
    public void SetControllerTooltipHandler(ControllerTooltipHandler controllerTooltipHandler, Solrelia.OpenXR.ControllerHandedness controllerHandedness)
    {
        switch (controllerHandedness)
        {
            case Solrelia.OpenXR.ControllerHandedness.Left:
                _leftControllerTooltipHandler = controllerTooltipHandler;

                // The left controller gets only its rotate-view default.
                _leftControllerTooltipHandler.AdditionalButton.SetMessage(_rotateViewLeft, true);

                break;

            case Solrelia.OpenXR.ControllerHandedness.Right:
                _rightControllerTooltipHandler = controllerTooltipHandler;

                _rightControllerTooltipHandler.AdditionalButton.SetMessage(_rotateViewRight, true);
                _rightControllerTooltipHandler.MenuButton.SetMessage(_cycleNavigationMode, true);
                _rightControllerTooltipHandler.Trigger.SetMessage(_pointerTriggerDefault, true);

                // Needs the right handler stored above and its rig already linked by Initialise.
                OnControllerDetailsReady();

                // Assignment replaces any listener the handler already had.
                _rightControllerTooltipHandler.TooltipsContainerActiveStateChanged = OnPointerControllerTooltipsActiveStateChanged;

                break;
        }

        // Runs after the defaults, so stored requests override them. Unknown handedness still
        // reaches this step.
        ControllerTooltipState(controllerTooltipHandler, controllerHandedness);

        controllerTooltipHandler.gameObject.SetActive(_tooltipsEnabled);
    }

    /// <summary>
    /// Toggles the handler object directly without changing _tooltipsEnabled, so the next
    /// SetControllerTooltipsEnabled call overrides it. Unknown handedness does nothing.
    /// </summary>
    public void SetControllerTooltipVisibilityOverride(Solrelia.OpenXR.ControllerHandedness controllerHandedness, bool visibility)
    {
        ControllerTooltipHandler controllerTooltipHandler = null;

        if (controllerHandedness == Solrelia.OpenXR.ControllerHandedness.Right)
        {
            controllerTooltipHandler = _rightControllerTooltipHandler;
        }
        else if (controllerHandedness == Solrelia.OpenXR.ControllerHandedness.Left)
        {
            controllerTooltipHandler = _leftControllerTooltipHandler;
        }

        if (controllerTooltipHandler != null)
        {
            controllerTooltipHandler.gameObject.SetActive(visibility);
        }
    }

    /// <summary>
    /// Always records the request. It is applied at once only if that side's handler is registered,
    /// and otherwise replayed when the handler registers.
    /// </summary>
    public void SetControllerTooltipMessage(Solrelia.OpenXR.ControllerHandedness controllerHandedness, ControllerTooltipType controllerTooltipType, ControllerTooltipMessage controllerTooltipMessage, bool isDefaultMessage = false)
    {
        if (!_controllerTooltipMessageStates.ContainsKey(controllerHandedness))
        {
            _controllerTooltipMessageStates.Add(controllerHandedness, new Dictionary<ControllerTooltipType, ControllerTooltipMessageState>());
        }

        if (!_controllerTooltipMessageStates[controllerHandedness].ContainsKey(controllerTooltipType))
        {
            _controllerTooltipMessageStates[controllerHandedness].Add(controllerTooltipType, new ControllerTooltipMessageState());
        }

        _controllerTooltipMessageStates[controllerHandedness][controllerTooltipType].SetMessage(controllerTooltipMessage, isDefaultMessage);

        ControllerTooltipHandler controllerTooltipHandler = null;

        if (controllerHandedness == Solrelia.OpenXR.ControllerHandedness.Right)
        {
            controllerTooltipHandler = _rightControllerTooltipHandler;
        }
        else if (controllerHandedness == Solrelia.OpenXR.ControllerHandedness.Left)
        {
            controllerTooltipHandler = _leftControllerTooltipHandler;
        }

        if (controllerTooltipHandler != null)
        {
            UpdatetControllerTooltipMessage(controllerTooltipHandler, controllerTooltipType, _controllerTooltipMessageStates[controllerHandedness][controllerTooltipType]);
        }
    }

    /// <summary>
    /// Clears the recorded message, so the tooltip falls back to its own default, and applies the
    /// resulting active state.
    /// </summary>
    public void RestoreDefaultControllerTooltipMessage(Solrelia.OpenXR.ControllerHandedness controllerHandedness, ControllerTooltipType controllerTooltipType)
    {
        if (!_controllerTooltipMessageStates.ContainsKey(controllerHandedness))
        {
            _controllerTooltipMessageStates.Add(controllerHandedness, new Dictionary<ControllerTooltipType, ControllerTooltipMessageState>());
        }

        if (!_controllerTooltipMessageStates[controllerHandedness].ContainsKey(controllerTooltipType))
        {
            _controllerTooltipMessageStates[controllerHandedness].Add(controllerTooltipType, new ControllerTooltipMessageState());
        }

        _controllerTooltipMessageStates[controllerHandedness][controllerTooltipType].RestoreDefaultMessage();

        ControllerTooltipHandler controllerTooltipHandler = null;

        if (controllerHandedness == Solrelia.OpenXR.ControllerHandedness.Right)
        {
            controllerTooltipHandler = _rightControllerTooltipHandler;
        }
        else if (controllerHandedness == Solrelia.OpenXR.ControllerHandedness.Left)
        {
            controllerTooltipHandler = _leftControllerTooltipHandler;
        }

        if (controllerTooltipHandler != null)
        {
            UpdatetControllerTooltipMessage(controllerTooltipHandler, controllerTooltipType, _controllerTooltipMessageStates[controllerHandedness][controllerTooltipType]);
        }
    }

    /// <summary>
    /// Clears the fallback both in the record and on the tooltip, but does not push the active
    /// state.
    /// </summary>
    public void ClearDefaultControllerTooltipMessage(Solrelia.OpenXR.ControllerHandedness controllerHandedness, ControllerTooltipType controllerTooltipType)
    {
        if (!_controllerTooltipMessageStates.ContainsKey(controllerHandedness))
        {
            _controllerTooltipMessageStates.Add(controllerHandedness, new Dictionary<ControllerTooltipType, ControllerTooltipMessageState>());
        }

        if (!_controllerTooltipMessageStates[controllerHandedness].ContainsKey(controllerTooltipType))
        {
            _controllerTooltipMessageStates[controllerHandedness].Add(controllerTooltipType, new ControllerTooltipMessageState());
        }

        _controllerTooltipMessageStates[controllerHandedness][controllerTooltipType].ClearDefaultMessage();

        ControllerTooltipHandler controllerTooltipHandler = null;

        if (controllerHandedness == Solrelia.OpenXR.ControllerHandedness.Right)
        {
            controllerTooltipHandler = _rightControllerTooltipHandler;
        }
        else if (controllerHandedness == Solrelia.OpenXR.ControllerHandedness.Left)
        {
            controllerTooltipHandler = _leftControllerTooltipHandler;
        }

        if (controllerTooltipHandler != null)
        {
            // Resolves to the private overload, because the first argument is a handler.
            ClearDefaultControllerTooltipMessage(controllerTooltipHandler, controllerTooltipType);
        }
    }

    /// <summary>
    /// Changes only the active flag. The recorded message stays.
    /// </summary>
    public void SetControllerTooltipActiveState(Solrelia.OpenXR.ControllerHandedness controllerHandedness, ControllerTooltipType controllerTooltipType, bool activeState)
    {
        if (!_controllerTooltipMessageStates.ContainsKey(controllerHandedness))
        {
            _controllerTooltipMessageStates.Add(controllerHandedness, new Dictionary<ControllerTooltipType, ControllerTooltipMessageState>());
        }

        if (!_controllerTooltipMessageStates[controllerHandedness].ContainsKey(controllerTooltipType))
        {
            _controllerTooltipMessageStates[controllerHandedness].Add(controllerTooltipType, new ControllerTooltipMessageState());
        }

        _controllerTooltipMessageStates[controllerHandedness][controllerTooltipType].SetTooltipActiveState(activeState);

        ControllerTooltipHandler controllerTooltipHandler = null;

        if (controllerHandedness == Solrelia.OpenXR.ControllerHandedness.Right)
        {
            controllerTooltipHandler = _rightControllerTooltipHandler;
        }
        else if (controllerHandedness == Solrelia.OpenXR.ControllerHandedness.Left)
        {
            controllerTooltipHandler = _leftControllerTooltipHandler;
        }

        if (controllerTooltipHandler != null)
        {
            UpdateControllerTooltipActiveState(controllerTooltipHandler, controllerTooltipType, activeState);
        }
    }

    /// <summary>
    /// Only logs the request and changes no visibility.
    /// </summary>
    public void SetNavigationTooltipVisibility(bool visible)
    {
        XR.Utility.VerboseDebug.Log("In SetNavigationTooltipVisibility, with visible = " + visible, LogType.Log);
    }

    /// <summary>
    /// The hint container always takes the opposite state to the handlers' objects.
    /// </summary>
    public void SetControllerTooltipsEnabled(bool tooltipsEnabled)
    {
        _tooltipsEnabled = tooltipsEnabled;

        if (_rightControllerTooltipHandler != null)
        {
            _rightControllerTooltipHandler.gameObject.SetActive(_tooltipsEnabled);
        }

        if (_leftControllerTooltipHandler != null)
        {
            _leftControllerTooltipHandler.gameObject.SetActive(_tooltipsEnabled);
        }

        _hintTooltipsContainer.SetActive(!_tooltipsEnabled);
    }

    public void LinkInteractionMenuManager(InteractionMenuManager interactionMenuManager)
    {
        interactionMenuManager.MenuModeChanged += OnMenuModeChanged;
    }

    public void LinkOverlayMenuManager(OverlayMenuManager overlayMenuManager)
    {
        overlayMenuManager.OverlayMenuActiveStateChanged += OnOverlayMenuActiveStateChanged;
    }

    /// <summary>
    /// Shows the text with an empty body, then schedules the hint to disable after the given time.
    /// </summary>
    public void DisplayNavigationModeHint(string text, float time)
    {
        _navigationModeHint.SetMessage(text, "", false);
        _navigationModeHint.DisableAfterElapsedTime(time);
    }

    /// <summary>
    /// Unknown handedness is ignored.
    /// </summary>
    public void CorrectControllerTooltipState(Solrelia.OpenXR.ControllerHandedness handedness, bool controllerActive)
    {
        switch (handedness)
        {
            case Solrelia.OpenXR.ControllerHandedness.Left:
                CorrectLeftControllerTooltipState(controllerActive);
                break;

            case Solrelia.OpenXR.ControllerHandedness.Right:
                CorrectRightControllerTooltipState(controllerActive);
                break;
        }
    }

    public void CorrectLeftControllerTooltipState(bool controllerActive)
    {
        if (_leftControllerTooltipHandler != null)
        {
            _leftControllerTooltipHandler.CorrectControllerTooltipState(controllerActive);
        }
    }

    /// <summary>
    /// When the right controller becomes active, the hint is both scheduled to disable and has its
    /// node disabled at once.
    /// </summary>
    public void CorrectRightControllerTooltipState(bool controllerActive)
    {
        if (_rightControllerTooltipHandler != null)
        {
            _rightControllerTooltipHandler.CorrectControllerTooltipState(controllerActive);
        }

        if (controllerActive)
        {
            _navigationModeHint.DisableAfterElapsedTime(1);
            _navigationModeHint.EnsureNodeDisabled();
        }
    }

    public void SetMixedRealityState(bool isInMixedRealityMode)
    {
        _isInMixedRealityMode = isInMixedRealityMode;
    }

    /// <summary>
    /// Every mode change sets the left trigger default again, which marks it active, and Pointer
    /// mode then turns it off. Other modes leave it shown.
    /// </summary>
    void UpdateControllerTooltips()
    {
        SetControllerTooltipMessage(Solrelia.OpenXR.ControllerHandedness.Left, ControllerTooltipType.Trigger, _menuTriggerDefault, true);

        switch (_currentInterfaceMode)
        {
            case InteractionMenuMode.Pointer:
                SetControllerTooltipActiveState(Solrelia.OpenXR.ControllerHandedness.Left, ControllerTooltipType.Trigger, false);
                break;
        }
    }

    /// <summary>
    /// With no stored state for this handedness, or a null handler, nothing is replayed.
    /// </summary>
    private void ControllerTooltipState(ControllerTooltipHandler controllerTooltipHandler, Solrelia.OpenXR.ControllerHandedness controllerHandedness)
    {
        if (!_controllerTooltipMessageStates.ContainsKey(controllerHandedness) || controllerTooltipHandler == null)
        {
            return;
        }

        foreach (KeyValuePair<ControllerTooltipType, ControllerTooltipMessageState> tooltipState in _controllerTooltipMessageStates[controllerHandedness])
        {
            UpdatetControllerTooltipMessage(controllerTooltipHandler, tooltipState.Key, tooltipState.Value);
        }
    }

    /// <summary>
    /// A null message, after a restore or on a fresh state, restores the tooltip's default.
    /// Otherwise the stored message and default flag are applied. The active state is applied in
    /// both cases.
    /// </summary>
    private void UpdatetControllerTooltipMessage(ControllerTooltipHandler controllerTooltipHandler, ControllerTooltipType controllerTooltipType, ControllerTooltipMessageState controllerTooltipMessageState)
    {
        ControllerTooltip controllerTooltip = GetControllerTooltip(controllerTooltipHandler, controllerTooltipType);
        bool defaultRestore = controllerTooltipMessageState.TooltipMessage == null;

        if (controllerTooltip != null)
        {
            if (defaultRestore)
            {
                controllerTooltip.RestoreDefaultMessage();
            }
            else
            {
                controllerTooltip.SetMessage(controllerTooltipMessageState.TooltipMessage, controllerTooltipMessageState.IsDefaultMessage);
            }

            controllerTooltip.SetTooltipActive(controllerTooltipMessageState.IsActive);
        }
    }

    private void ClearDefaultControllerTooltipMessage(ControllerTooltipHandler controllerTooltipHandler, ControllerTooltipType controllerTooltipType)
    {
        ControllerTooltip controllerTooltip = GetControllerTooltip(controllerTooltipHandler, controllerTooltipType);

        if (controllerTooltip != null)
        {
            controllerTooltip.ClearDefaultMessage();
        }
    }

    private void UpdateControllerTooltipActiveState(ControllerTooltipHandler controllerTooltipHandler, ControllerTooltipType controllerTooltipType, bool activeState)
    {
        ControllerTooltip controllerTooltip = GetControllerTooltip(controllerTooltipHandler, controllerTooltipType);

        if (controllerTooltip != null)
        {
            controllerTooltip.SetTooltipActive(activeState);
        }
    }

    /// <summary>
    /// Returns null for Unknown or any unlisted type, and every caller skips null.
    /// </summary>
    private ControllerTooltip GetControllerTooltip(ControllerTooltipHandler controllerTooltipHandler, ControllerTooltipType controllerTooltipType)
    {
        switch (controllerTooltipType)
        {
            case ControllerTooltipType.Trigger:
                return controllerTooltipHandler.Trigger;

            case ControllerTooltipType.Grip:
                return controllerTooltipHandler.Grip;

            case ControllerTooltipType.DirectionalInput:
                return controllerTooltipHandler.DirectionalInput;

            case ControllerTooltipType.MenuButton:
                return controllerTooltipHandler.MenuButton;

            case ControllerTooltipType.AdditionalButton:
                return controllerTooltipHandler.AdditionalButton;

            default:
                return null;
        }
    }

    private void OnMenuModeChanged(InteractionMenuMode newMenuMode)
    {
        _currentInterfaceMode = newMenuMode;
        UpdateControllerTooltips();
    }

    /// <summary>
    /// Opening the overlay forces tooltips off. Closing it applies the application setting, not the
    /// value held before the overlay opened.
    /// </summary>
    private void OnOverlayMenuActiveStateChanged(bool overlayMenuActive)
    {
        if (overlayMenuActive)
        {
            SetControllerTooltipsEnabled(false);
        }
        else
        {
            SetControllerTooltipsEnabled(ApplicationManager.Instance.ControllerTooltipsEnabled);
        }
    }

    /// <summary>
    /// Initialises the hint, anchors it to the right controller's directional input, then matches
    /// its transform to that controller's DirectionalInput tooltip.
    /// </summary>
    private void OnControllerDetailsReady()
    {
        _navigationModeHint.Initialise();
        _rightControllerTooltipHandler.SetNavigationHint(_navigationModeHint);
        _navigationModeHint.MatchControllerTooltipTransform(_rightControllerTooltipHandler.DirectionalInput);
    }

    /// <summary>
    /// The hint container is visible whenever the pointer controller's tooltip container is hidden.
    /// </summary>
    private void OnPointerControllerTooltipsActiveStateChanged(bool tooltipsActive)
    {
        _hintTooltipsContainer.SetActive(!tooltipsActive);
    }

    /// <summary>
    /// If more than one of these wakes, the last one becomes Instance.
    /// </summary>
    private void Awake()
    {
        Instance = this;
    }
}
