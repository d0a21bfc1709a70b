/*
 * Drives the miscellaneous row of the interaction menu. UI toggle and button events reach the
 * On... handlers, which forward either to application-wide singletons (ApplicationManager,
 * DissonanceClient, MultiUserManager, InteractionMenuManager) or to callbacks injected through
 * SetVisualisationActions. OnMenuModeChanged first hides every control, then turns back on only
 * the ones each menu mode needs. It also records the mode so that the next change can tell whether
 * it follows NoInteraction. Initialise must run first: it sets up the transition and point-cloud
 * scaling managers and claims the static Instance. MenuRowNavigation later adds the pointer toggle
 * to its shared action toggle group through EstablishActionGroupLinking and
 * DisbandActionGroupLinking.
 */
using Dissonance;
using TMPro;
using XR.MetaData;
using UnityEngine;
using XR.External;
using XR.RoomTransition;

namespace Solrelia.InteractionMenu
{
    public class MenuRowMiscellaneous : InteractionMenuRow
    {
        [Header("Miscellaneous Specific Fields")]
        [SerializeField] private InteractionMenuToggle _shrinkwrapToggle;
        [SerializeField] private InteractionMenuToggle _panelsToggle;
        [SerializeField] private InteractionMenuToggle _enableMicToggle;
        [SerializeField] private InteractionMenuButton _chooseModelButton;
        [SerializeField] private InteractionMenuToggle _pointerToggle;
        [SerializeField] private InteractionMenuToggle _toggleAvatarsButton;
        [SerializeField] private InteractionMenuButton _leaveMultiUserSessionButton;
        [SerializeField] private TransitionInterfaceManager _transitionInterfaceManager;
        [SerializeField] private PointCloudScalingManager _pointCloudScalingManager;

        /// <summary>
        /// Raised only when a MultiUserManager exists, and only after the pointer state has been
        /// transmitted.
        /// </summary>
        public System.Action<bool> PointerValueChanged;

        /// <summary>
        /// SetVisualisationActions fills InfoPressed, ChooseModelPressed and
        /// SwapMaterialValueChanged. The handlers call them with null-conditional invokes, so a
        /// callback that was never set does nothing.
        /// </summary>
        private System.Action InfoPressed;
        private System.Action<bool> SwapMaterialValueChanged;
        private System.Action<bool> AnimationValueChanged;
        private System.Action<bool> MicMuteValueChanged;
        private System.Action SaveLayoutPressed;
        private System.Action AuthoringPressed;
        private System.Action ChooseModelPressed;
        private System.Action LeaveSessionPressed;

        /// <summary>
        /// Holds the avatars toggle state across ResetRow so that the base reset cannot change it.
        /// </summary>
        private bool _userAvatarsToggleWasOnBeforeReset;
        /// <summary>
        /// Mode at the end of the last OnMenuModeChanged; it is compared with NoInteraction to
        /// decide whether the transition toggle is switched on.
        /// </summary>
        private InteractionMenuMode _previousMenuMode;
        
        /// <summary>
        /// Group key stored by EstablishActionGroupLinking and given to the pointer toggle.
        /// </summary>
        private string _activeActionKey;

        /// <summary>
        /// The first row to initialise becomes Instance; later rows do not replace it.
        /// </summary>
        public static MenuRowMiscellaneous Instance { get; private set; }

        public InteractionMenuToggle EnableMicToggle => _enableMicToggle;

        public override void Initialise()
        {
            // _hasInitialised comes from InteractionMenuRow; once it is set, repeat calls skip all
            // setup, including the two managers' Initialise.
            if (_hasInitialised)
                return;

            base.Initialise();

            // Flags the mic toggle as able to ignore reset requests sent to the row.
            _enableMicToggle.SetCanIgnoreResetRequests(true);
            _transitionInterfaceManager.Initialise();
            _pointCloudScalingManager.Initialise();

            if (Instance == null)
                Instance = this;
        }

        public override void ResetRow(bool isIgnorable = false, bool clearQuickSelectable = true)
        {
            // The state is captured before the base reset and written back after it. Setting isOn
            // on a Unity Toggle raises its onValueChanged whenever the value actually changes.
            _userAvatarsToggleWasOnBeforeReset = _toggleAvatarsButton.LinkedToggle.isOn;

            base.ResetRow(isIgnorable, clearQuickSelectable);

            _toggleAvatarsButton.LinkedToggle.isOn = _userAvatarsToggleWasOnBeforeReset;
        }

        /// <summary>
        /// Each call replaces all three callbacks; leaving swapMaterial null makes
        /// OnSwapMaterialValueChanged a no-op.
        /// </summary>
        public void SetVisualisationActions(System.Action info, System.Action chooseModel,
            System.Action<bool> swapMaterial = null)
        {
            InfoPressed = info;
            ChooseModelPressed = chooseModel;
            SwapMaterialValueChanged = swapMaterial;
        }


        //----- MULTI USER MODE -----

        public void OnPanelsDisplayValueChanged(bool isOn)
        {
            InteractionMenuManager.Instance.SetPanelsDisplayActiveState(isOn);
        }

        //----- VISUALIZATION MODE -----

        public void OnInfoPressed(bool value)
        {
            // Takes the toggle's bool straight to ApplicationManager instead of going through
            // InfoPressed.
            ApplicationManager.Instance.SetShowMetaDataVisibility(value);
        }

        public void OnSwapMaterialValueChanged(bool value)
        {
            SwapMaterialValueChanged?.Invoke(value);
        }

        public void OnSectionValueChanged(bool value)
        {
            Debug.LogError("No supporting sectioning logic available via this method");
        }

        public void OnShrinkwrapValueChanged(bool value)
        {
            ApplicationManager.Instance.SetShrinkwrapMode(value);
        }

        public void OnEnableMicToggleValueChanged(bool enableMic)
        {
            // The toggle means "enabled", so the mute flag is its inverse: isOn true calls
            // SetMicrophoneMuted(false).
            if (DissonanceClient.Instance != null)
                DissonanceClient.Instance.SetMicrophoneMuted(!enableMic);
            else
                Debug.LogWarning("Mic Mute toggle interacted with but DissonanceClient not available");
        }

        public void OnPointerVisibilityValueChanged(bool isVisible)
        {
            // With no MultiUserManager, nothing is transmitted and PointerValueChanged is not
            // raised.
            if (MultiUserManager.Instance != null)
            {
                MultiUserManager.Instance.TransmitClientPointer(isVisible);
                PointerValueChanged?.Invoke(isVisible);
            }
        }

        public void OnAuthoringPressed()
        {
            ApplicationManager.Instance.StartAuthoringMode();
        }

        public void OnChooseModelPressed()
        {
            ChooseModelPressed?.Invoke();
        }

        public void OnLeaveMultiUserSessionPressed()
        {
            if (MultiUserManager.Instance != null)
                MultiUserManager.Instance.ExitSession();
            else
                Debug.LogError("Leave Session button pressed, but no MultiUserManager available");
        }

        protected override void OnMenuModeChanged(InteractionMenuMode newMenuMode)
        {
            // Baseline for every mode: row visible, all selectables hidden, panels toggle shown,
            // pointer toggle forced off and hidden. Modes without a case below, such as
            // NoInteraction, keep just the panels toggle.
            SetRowActiveState(true);
            SetAllSelectablesActiveState(false);

            _panelsToggle.SetSelectableActiveState(true);
            _pointerToggle.SetToggleState(false);
            _pointerToggle.SetSelectableActiveState(false);
            
            switch (newMenuMode)
            {
                case InteractionMenuMode.SingleUserVisualisation:
                    _chooseModelButton.SetSelectableActiveState(
                        true);
                    // Shrinkwrap appears only in single-user visualisation, and only when
                    // ApplicationManager reports that it is available.
                    _shrinkwrapToggle.SetSelectableActiveState(ApplicationManager.Instance.ShrinkwrapAvailable);
                    break;
                case InteractionMenuMode.SingleUserExperience:
                    _chooseModelButton.SetSelectableActiveState(
                        true);
                    break;
                case InteractionMenuMode.SingleUserGuides:
                    _chooseModelButton.SetSelectableActiveState(false);
                    // Guides also hides the panels toggle, so no control from this row's list
                    // stays enabled.
                    _panelsToggle.SetSelectableActiveState(false);
                    break;
                case InteractionMenuMode.MultiUserHost:
                    _chooseModelButton.SetSelectableActiveState(
                        true);
                    _enableMicToggle.SetSelectableActiveState(true);
                    _toggleAvatarsButton.SetSelectableActiveState(true);
                    break;
                case InteractionMenuMode.MultiUserHostLayouts:
                    _enableMicToggle.SetSelectableActiveState(true);
                    _toggleAvatarsButton.SetSelectableActiveState(true);
                    break;
                case InteractionMenuMode.MultiUserClient:
                    _enableMicToggle.SetSelectableActiveState(true);
                    _leaveMultiUserSessionButton.SetSelectableActiveState(true);
                    _pointerToggle.SetSelectableActiveState(true);
                    _toggleAvatarsButton.SetSelectableActiveState(true);
                    // Only the client restores the pointer toggle from the saved preference; every
                    // other mode leaves it off from the baseline.
                    _pointerToggle.SetToggleState(PreferenceManager.Instance.ClientPointerEnabled);
                    break;
                case InteractionMenuMode.PanoramicImages:
                    _chooseModelButton.SetSelectableActiveState(
                        !ApplicationManager.Instance.IsInPanoramicKioskMode);
                    break;
            }

            bool isInTransitionMode = ApplicationManager.Instance.IsTransitionMode;
            // Transition UI availability follows the application state in every mode, not just in
            // the cases above.
            _transitionInterfaceManager.SetAvailableState(isInTransitionMode);

            // Example: going from NoInteraction to SingleUserVisualisation while in transition
            // mode turns the transition toggle on. Switching between two interactive modes leaves
            // it as the user set it.
            if (_previousMenuMode == InteractionMenuMode.NoInteraction && isInTransitionMode) 
                _transitionInterfaceManager.SetToggleIsOnState(true);

            base.OnMenuModeChanged(newMenuMode);
            // Updated last so that the NoInteraction check above still sees the mode being left.
            _previousMenuMode = newMenuMode;
        }

        public void CloseMetaDataPanel()
        {
        }

        public void ResetMicState()
        {
            // Flips the toggle to the opposite state and back, so it ends where it started. If
            // SetToggleState raises the change event, OnEnableMicToggleValueChanged reapplies the
            // current mute state to DissonanceClient.
            bool currentMicMuteState = _enableMicToggle.LinkedToggle.isOn;
            _enableMicToggle.SetToggleState(!currentMicMuteState);

            _enableMicToggle.SetToggleState(currentMicMuteState);
        }

        public void SetMicrophoneEnabledStartState(bool micEnabled)
        {
            _enableMicToggle.SetToggleState(micEnabled);
        }

        public void SetPanelsToggleState(bool isOn)
        {
            _panelsToggle.SetToggleState(isOn);
        }

        public void SetPointerState(bool isOn)
        {
            _pointerToggle.SetToggleState(isOn);
        }

        public void SetPointCloudScalingAvailability(bool availability)
        {
            _pointCloudScalingManager.SetAvailableState(availability);
        }

        public void EstablishActionGroupLinking(string activeActionKey)
        {
            // Tags the pointer toggle with the key and registers it with the manager, so it joins
            // the same group that MenuRowNavigation.SetToggleGroup builds for its own toggles.
            _activeActionKey = activeActionKey;
            
            _pointerToggle.SetInteractionToggleGroupKey(_activeActionKey);
            InteractionMenuManager.Instance.AddToInteractionToggleGroup(_activeActionKey, _pointerToggle);
        }
        
        public void DisbandActionGroupLinking(string activeActionKey)
        {
            // Removes the pointer toggle from the named group; the stored _activeActionKey is left
            // as it was.
            InteractionMenuManager.Instance.RemoveFromInteractionToggleGroup(activeActionKey, _pointerToggle);
        }
    }
}
