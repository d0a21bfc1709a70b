/*
 * Tracks one active controller gesture mode, turns the primary controller's touchpad into per-mode
 * flags and values that other components read, and routes pointer selections and haptic pulses.
 * The Start and Toggle methods lead into RecognizeGesture, which clears the flags of the outgoing
 * mode, cancels touchpad navigation for any mode other than Tap and swaps the right controller's
 * tooltips. SetGestureOwner lets one component hold a mode until EndGesture or Clear releases it.
 * DetermineGestureValues reads the touchpad either into gesture values or, while navigation mode
 * is on, into GesturePosition with a dead zone. Navigation is switched by SetNavigationMode and
 * suppressed by SetNavigationEnabled, which the linked overlay menu drives through its state
 * event.
 */
using Solrelia.InteractionMenu;
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using XR.General;

namespace Solrelia.OpenXR
{
    public class GestureManager : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake, so when more than one instance wakes, the last one to do so is the
        /// one returned here.
        /// </summary>
        public static GestureManager Instance { get; private set; }

        #region Private Fields

        /// <summary>
        /// Click handlers found by the most recent ProcessSelectionEvent; each call overwrites
        /// them.
        /// </summary>
        private IPointerClickHandler[] _clickHandler;

        [SerializeField]
        private GazeManager _gazeManager;

        [Header("Gesture Handlers")]
        [SerializeField]
        private GestureHandler _primaryControllerGestureHandler;
        [SerializeField]
        private GestureHandler _secondaryControllerGestureHandler;

        /// <summary>
        /// Selection handlers found by the most recent ProcessSelectionEvent; when any exist, click
        /// handlers are not searched.
        /// </summary>
        private ISelectionHandler[] _selectHandler;

        /// <summary>
        /// Tooltips that RecognizeGesture shows on the right controller: move and move-grip for
        /// Follow, revolve for RotateAboutY, rotate for RotateHV and scale for Zoom.
        /// </summary>
        [Header("Controller Tooltip Messages")]
        [SerializeField]
        private ControllerTooltipMessage _moveModeTooltipMessage;
        [SerializeField]
        private ControllerTooltipMessage _moveModeGripTooltipMessage;
        [SerializeField]
        private ControllerTooltipMessage _revolveModeTooltipMessage;
        [SerializeField]
        private ControllerTooltipMessage _rotateModeTooltipMessage;
        [SerializeField]
        private ControllerTooltipMessage _scaleModeTooltipMessage;

        /// <summary>
        /// True after SetNavigationEnabled(false) and false again after SetNavigationEnabled(true);
        /// SetNavigationEnabled compares it with its argument to act only on a real change.
        /// </summary>
        private bool _ignoreNavigationMenu;

        /// <summary>
        /// Navigation mode as set by SetNavigationMode; the public IsNavigating is only true while
        /// this mode is on and the touchpad is outside the dead zone.
        /// </summary>
        private bool _isNavigating;

        /// <summary>
        /// Starts as Tap, so the first RecognizeGesture(Tap) returns at once and does not restore
        /// tooltips.
        /// </summary>
        private GestureAction _gesture = GestureAction.Tap;
        private bool _isActive = true;
        private OverlayMenuManager _overlayMenuManager;
        private bool _overlayMenuActive;

        #endregion Private Fields

        #region Public Properties

        public GestureAction CurrentGesture => _gesture;

        /// <summary>
        /// Component that currently holds the gesture mode; null means any caller may claim it.
        /// </summary>
        public Component GestureOwner { get; private set; }
        public Vector3 GesturePosition { get; protected set; }

        public float GestureValue { get; protected set; }

        public bool IsHold { get; protected set; }

        public bool IsZooming { get; protected set; }

        public bool IsMoving { get; protected set; }

        public bool IsTranslatingX { get; protected set; }

        public bool IsTranslatingY { get; protected set; }

        public bool IsTranslatingZ { get; protected set; }

        public bool IsRotating { get; protected set; }

        public bool IsRotatingAboutX { get; protected set; }

        public bool IsRotatingAboutY { get; protected set; }

        public bool IsRotatingAboutZ { get; protected set; }

        public bool IsFollowZ { get; protected set; }

        /// <summary>
        /// Derived from the current mode rather than stored, so these flags change as soon as
        /// RecognizeGesture switches modes.
        /// </summary>
        public bool IsPositioning => _gesture == GestureAction.Position;

        public virtual bool IsFollowing { get; protected set; }

        public bool IsTap => _gesture == GestureAction.Tap;

        public bool IsActive => _isActive;

        /// <summary>
        /// Set by DetermineGestureValues only while navigation mode is on, and cleared whenever
        /// navigation is switched off or overridden.
        /// </summary>
        public bool IsNavigating { get; private set; }
        public bool OverlayMenuActive => _overlayMenuActive;

        public GestureHandler PrimaryControllerGestureHandler => _primaryControllerGestureHandler;

        public GestureHandler SecondaryControllerGestureHandler => _secondaryControllerGestureHandler;
        /// <summary>
        /// Raised with true when active navigation is cancelled by a gesture or by disabling
        /// navigation, and with false when navigation is enabled again.
        /// </summary>
        public event System.Action<bool> NavigationOverridden;
        /// <summary>
        /// Re-raised from PointerTriggerStateHasChanged and PointerGripStateHasChanged without
        /// filtering, so subscribers receive every state change for both controller priorities.
        /// </summary>
        public event System.Action<bool, ControllerPriority> PointerTriggerStateChanged;
        public event System.Action<bool, ControllerPriority> PointerGripStateChanged;

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Starts the zoom gesture.
        /// Sets the gesture owner.
        /// </summary>
        /// <param name="gestureOwner">The gesture owner.</param>
        public void StartZoomGesture(Component gestureOwner = null)
        {
            // The mode changes only if no other component holds it; for example, while owner A
            // holds a gesture, a call from B or one with a null owner is refused and the mode
            // stays as it is.
            if (SetGestureOwner(gestureOwner))
            {
                RecognizeGesture(GestureAction.Zoom);
            }
        }

        /// <summary>
        /// Starts the move gesture.
        /// Sets the gesture owner.
        /// </summary>
        /// <param name="gestureOwner">The gesture owner.</param>
        public void StartMoveGesture(Component gestureOwner = null)
        {
            if (SetGestureOwner(gestureOwner))
            {
                RecognizeGesture(GestureAction.Move);
            }
        }

        /// <summary>
        /// Starts the rotate gesture.
        /// Sets the gesture owner to null.
        /// </summary>
        public void StartRotateGesture()
        {
            // Unlike the owner-based starts, the rotate starts clear any owner unconditionally, so
            // they always take effect.
            GestureOwner = null;
            RecognizeGesture(GestureAction.RotateHV);
        }

        /// <summary>
        /// Starts the rotate X gesture.
        /// Sets the gesture owner to null.
        /// </summary>
        public void StartRotateXGesture()
        {
            GestureOwner = null;
            RecognizeGesture(GestureAction.RotateAboutX);
        }

        /// <summary>
        /// Starts the rotate Y gesture.
        /// Sets the gesture owner to null.
        /// </summary>
        public void StartRotateYGesture()
        {
            GestureOwner = null;
            RecognizeGesture(GestureAction.RotateAboutY);
        }

        /// <summary>
        /// Starts the rotate Z gesture.
        /// Sets the gesture owner to null.
        /// </summary>
        public void StartRotateZGesture()
        {
            GestureOwner = null;
            RecognizeGesture(GestureAction.RotateAboutZ);
        }

        /// <summary>
        /// Starts the translate X gesture.
        /// Sets the gesture owner.
        /// </summary>
        /// <param name="gestureOwner">The gesture owner.</param>
        public void StartTranslateXGesture(Component gestureOwner = null)
        {
            if (SetGestureOwner(gestureOwner))
            {
                RecognizeGesture(GestureAction.TranslateX);
            }
        }

        /// <summary>
        /// Starts the translate Y gesture.
        /// Sets the gesture owner.
        /// </summary>
        /// <param name="gestureOwner">The gesture owner.</param>
        public void StartTranslateYGesture(Component gestureOwner = null)
        {
            if (SetGestureOwner(gestureOwner))
            {
                RecognizeGesture(GestureAction.TranslateY);
            }
        }

        /// <summary>
        /// Starts the translate Z gesture.
        /// Sets the gesture owner.
        /// </summary>
        /// <param name="gestureOwner">The gesture owner.</param>
        public void StartTranslateZGesture(Component gestureOwner = null)
        {
            if (SetGestureOwner(gestureOwner))
            {
                RecognizeGesture(GestureAction.TranslateZ);
            }
        }

        /// <summary>
        /// Activates the position gesture.
        /// </summary>
        /// <param name="gestureOwner"></param>
        public bool StartPositionGesture(Component gestureOwner = null)
        {
            // Returns false both when Position is already active and when another owner holds the
            // gesture, so a true result means this call switched the mode.
            if (_gesture != GestureAction.Position && SetGestureOwner(gestureOwner))
            {
                RecognizeGesture(GestureAction.Position);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Activates the follow gesture.
        /// </summary>
        /// <param name="gestureOwner"></param>
        public bool StartFollowGesture(Component gestureOwner = null)
        {
            if (_gesture != GestureAction.Follow && SetGestureOwner(gestureOwner))
            {
                RecognizeGesture(GestureAction.Follow);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reset to the Tap gesture action.
        /// </summary>
        public void EndGesture(bool enteringNavigation = false)
        {
            // The owner is released before switching back to Tap, so any component may claim the
            // next gesture.
            GestureOwner = null;
            RecognizeGesture(GestureAction.Tap);

            // The menu row is reset only when this call comes from entering navigation and the
            // navigation singleton exists and asks for a reset.
            if (enteringNavigation && MenuRowNavigation.Instance != null && MenuRowNavigation.Instance.ResetNavigationRow)
            {
                MenuRowNavigation.Instance.ResetRow(false, false);
            }
        }


        /// <summary>
        /// Toggles the zoom gesture.
        /// Sets the gesture owner.
        /// </summary>
        /// <param name="toggleValue">if set to <c>true</c> [toggle value].</param>
        /// <param name="gestureOwner">The gesture owner.</param>
        public void ToggleZoomGesture(bool toggleValue, Component gestureOwner = null)
        {
            if (toggleValue)
            {
                StartZoomGesture(gestureOwner);
            }
            else
            {
                // Turning a toggle off ends the gesture only if that toggle's mode is current, so
                // switching off a stale toggle does not cancel a different active mode.
                if (CurrentGesture == GestureAction.Zoom)
                {
                    EndGesture();
                }
            }
        }

        /// <summary>
        /// Toggles the revolve gesture.
        /// Sets the gesture owner to null.
        /// </summary>
        /// <param name="toggleValue">if set to <c>true</c> [toggle value].</param>
        /// <param name="gestureOwner">The gesture owner.</param>
        public void ToggleRevolveGesture(bool toggleValue, Component gestureOwner = null)
        {
            if (toggleValue)
            {
                StartRotateYGesture();
            }
            else
            {
                if (CurrentGesture == GestureAction.RotateAboutY)
                {
                    EndGesture();
                }
            }
        }

        /// <summary>
        /// Toggles the rotate gesture.
        /// Sets the gesture owner to null.
        /// </summary>
        /// <param name="toggleValue">if set to <c>true</c> [toggle value].</param>
        /// <param name="gestureOwner">The gesture owner.</param>
        public void ToggleRotateGesture(bool toggleValue, Component gestureOwner = null)
        {
            if (toggleValue)
            {
                StartRotateGesture();
            }
            else
            {
                if (CurrentGesture == GestureAction.RotateHV)
                {
                    EndGesture();
                }
            }
        }

        public void ToggleFollowGesture(bool toggleValue, Component gestureOwner = null)
        {
            if (toggleValue)
            {
                // Called without an owner, so it succeeds only while no owner is held, and it does
                // nothing if Follow is already active.
                StartFollowGesture();
            }
            else
            {
                if (CurrentGesture == GestureAction.Follow)
                {
                    EndGesture();
                }
            }
        }

        /// <summary>
        /// Clears current gesture value.
        /// Sets the gesture owner to null.
        /// </summary>
        public void Clear()
        {
            GestureOwner = null;
            // None differs from Tap in RecognizeGesture: both restore the default tooltips, but
            // None also cancels navigation mode.
            RecognizeGesture(GestureAction.None);
        }

        /// <summary>
        /// Recognizes the gesture given as a parameter.
        /// </summary>
        public void RecognizeGesture(GestureAction gesture)
        {
            // if the current gesture is the same as the new gesture
            // we can just get out
            if (_gesture == gesture)
            {
                // Returning early also skips the tooltip update, so repeating the current mode
                // does not reapply its tooltips.
                return;
            }

            // Resolved before any work; the tooltip switch below calls it for the None and Tap
            // cases as well as for the tooltip-bearing modes.
            ControllerTooltipsManager controllerTooltipsManager = ControllerTooltipsManager.Instance;

            // Clean up current state if applicable
            switch (_gesture)
            {
                // Only these four modes keep activity flags, and they are cleared so a flag from
                // the outgoing mode is not left true after the switch.
                case GestureAction.Zoom:
                    IsZooming = false;
                    break;
                case GestureAction.RotateAboutY:
                    IsRotatingAboutY = false;
                    break;
                case GestureAction.RotateHV:
                    IsRotating = false;
                    break;
                case GestureAction.Follow:
                    IsFollowing = false;
                    IsFollowZ = false;
                    break;
            }

            // Any new mode other than Tap cancels navigation mode. SetNavigationMode(true) relies
            // on this: it sets the flag first and then ends the gesture into Tap, which leaves
            // navigation on.
            if (_isNavigating && gesture != GestureAction.Tap)
            {
                IsNavigating = false;
                _isNavigating = false;
                NavigationOverridden?.Invoke(true);
            }

            // Change the current gesture type
            _gesture = gesture;

            // Modes without a case here (Move, Translate, Position, RotateAboutX and RotateAboutZ)
            // leave whatever tooltips were last shown.
            switch (_gesture)
            {
                case GestureAction.None:
                case GestureAction.Tap:
                    controllerTooltipsManager.RestoreDefaultControllerTooltipMessage(ControllerHandedness.Right, ControllerTooltipsManager.ControllerTooltipType.DirectionalInput);
                    controllerTooltipsManager.RestoreDefaultControllerTooltipMessage(ControllerHandedness.Right, ControllerTooltipsManager.ControllerTooltipType.Grip);
                    break;
                case GestureAction.Zoom:
                    controllerTooltipsManager.SetControllerTooltipMessage(ControllerHandedness.Right, ControllerTooltipsManager.ControllerTooltipType.DirectionalInput, _scaleModeTooltipMessage, false);
                    break;
                case GestureAction.RotateHV:
                    controllerTooltipsManager.SetControllerTooltipMessage(ControllerHandedness.Right, ControllerTooltipsManager.ControllerTooltipType.DirectionalInput, _rotateModeTooltipMessage, false);
                    break;
                case GestureAction.RotateAboutY:
                    controllerTooltipsManager.SetControllerTooltipMessage(ControllerHandedness.Right, ControllerTooltipsManager.ControllerTooltipType.DirectionalInput, _revolveModeTooltipMessage, false);
                    break;
                case GestureAction.Follow:
                    controllerTooltipsManager.SetControllerTooltipMessage(ControllerHandedness.Right, ControllerTooltipsManager.ControllerTooltipType.DirectionalInput, _moveModeTooltipMessage, false);
                    controllerTooltipsManager.SetControllerTooltipMessage(ControllerHandedness.Right, ControllerTooltipsManager.ControllerTooltipType.Grip, _moveModeGripTooltipMessage, false);
                    break;
            }
        }

        /// <summary>
        /// Determines the gesture values.
        /// </summary>
        public void DetermineGestureValues()
        {
            // Meant to be polled; only the primary controller's touchpad is read, and its meaning
            // depends on whether navigation mode is on.
            if (!_isNavigating)
            {
                // A zero touchpad ends the current mode's activity but leaves GestureValue and
                // GesturePosition at their last values.
                if (_primaryControllerGestureHandler.TouchPadValue == Vector2.zero)
                {
                    if (_gesture == GestureAction.Zoom)
                    {
                        IsZooming = false;
                    }
                    else if (_gesture == GestureAction.RotateAboutY)
                    {
                        IsRotatingAboutY = false;
                    }
                    else if (_gesture == GestureAction.RotateHV)
                    {
                        IsRotating = false;
                    }
                    else if (_gesture == GestureAction.Follow)
                    {
                        IsFollowing = false;
                        IsFollowZ = false;
                    }
                }
                else
                {
                    // Each mode takes a different axis: for a touchpad of (0.2, -0.6), Zoom gets
                    // GestureValue -0.6, RotateAboutY gets 0.2, and RotateHV gets GesturePosition
                    // (0.2, -0.6, 0).
                    if (_gesture == GestureAction.Zoom)
                    {
                        IsZooming = true;
                        GestureValue = _primaryControllerGestureHandler.TouchPadValue.y;
                    }
                    else if (_gesture == GestureAction.RotateAboutY)
                    {
                        IsRotatingAboutY = true;
                        GestureValue = _primaryControllerGestureHandler.TouchPadValue.x;
                    }
                    else if (_gesture == GestureAction.RotateHV)
                    {
                        IsRotating = true;
                        GesturePosition = _primaryControllerGestureHandler.TouchPadValue;
                    }
                    else if (_gesture == GestureAction.Follow)
                    {
                        IsFollowing = true;
                        // Follow is active for any touch, but depth following and GestureValue are
                        // updated only while the touchpad is held.
                        if (_primaryControllerGestureHandler.IsTouchpadHeld)
                        {
                            IsFollowZ = true;
                            GestureValue = _primaryControllerGestureHandler.TouchPadValue.y;
                        }
                        else
                        {
                            IsFollowZ = false;
                        }
                    }
                }
            }
            else
            {
                if (_primaryControllerGestureHandler.TouchPadValue == Vector2.zero)
                {
                    IsNavigating = false;
                }
                else
                {
                    IsNavigating = true;
                    GesturePosition = _primaryControllerGestureHandler.TouchPadValue;

                    // Dead zone: (0.1, 0.1) has squared length 0.02 and is zeroed with navigation
                    // off, while (0.3, 0) has 0.09 and navigates.
                    if (GesturePosition.sqrMagnitude < 0.05f)
                    {
                        GesturePosition = Vector3.zero;
                        IsNavigating = false;
                    }
                }
            }
        }

        public void ProcessSelectionEvent(ControllerPriority controllerPriority)
        {
            // The primary controller uses the pointer ray and every other priority uses the menu
            // ray.
            GazeRayHandler gazeRayHandler = (controllerPriority == ControllerPriority.Primary)
                ? _gazeManager.PointerRay
                : _gazeManager.MenuRay;

            // Only a focused hologram that is not UI is handled, so hits on UI or on nothing do
            // nothing here.
            if (gazeRayHandler.IsOnHologram
                && !gazeRayHandler.IsOnUI)
            {
                // Trigger click on object.
                _selectHandler = gazeRayHandler.FocusedObject.GetComponents<ISelectionHandler>();

                // If none are found, check the parent object for selection handlers.
                if (_selectHandler == null
                    || _selectHandler.Length == 0)
                {
                    // The fallback searches only the immediate parent, not further ancestors.
                    if (gazeRayHandler.FocusedObject.transform.parent != null)
                    {
                        _selectHandler = gazeRayHandler.FocusedObject.transform.parent.GetComponents<ISelectionHandler>();
                    }
                }

                // If a selection handler has been found
                // process the event
                if (_selectHandler != null
                    && _selectHandler.Length > 0)
                {
                    // Iterate through Selection Handlers.
                    for (int i = 0; i < _selectHandler.Length; i++)
                    {
                        // When selection handlers exist, every one is called and click handlers
                        // are not searched at all.
                        _selectHandler[i].OnSelect(gazeRayHandler);
                    }
                }
                else
                {
                    // Trigger click on object.
                    _clickHandler = gazeRayHandler.FocusedObject.GetComponents<IPointerClickHandler>();

                    // If none are found, check the parent object for click handlers.
                    if (_clickHandler == null
                        || _clickHandler.Length == 0)
                    {
                        // Click handlers use the same one-level parent fallback as selection
                        // handlers.
                        if (gazeRayHandler.FocusedObject.transform.parent != null)
                        {
                            _clickHandler = gazeRayHandler.FocusedObject.transform.parent.GetComponents<IPointerClickHandler>();
                        }
                    }

                    if (_clickHandler != null
                        && _clickHandler.Length > 0)
                    {
                        // Iterate through Click Handlers.
                        for (int i = 0; i < _clickHandler.Length; i++)
                        {
                            // Each click handler is invoked with null event data, so handlers used
                            // here must not read the event.
                            _clickHandler[i].OnPointerClick(null);
                        }
                    }
                }
            }
        }

        public void HapticFeedbackAfterDelay(float delayTimeSeconds, float pulseTimeMilliseconds, int pulseAmount = 1)
        {
            // Runs as a coroutine on this component, so it stops if the component's GameObject is
            // disabled or destroyed.
            StartCoroutine(HapticFeedbackAfterDelayAsync(delayTimeSeconds, pulseTimeMilliseconds, pulseAmount));
        }

        private IEnumerator HapticFeedbackAfterDelayAsync(float delayTimeSeconds, float pulseTimeMilliseconds, int pulseAmount)
        {
            yield return new WaitForSeconds(delayTimeSeconds);

            // A pulse count of zero or less waits the delay and then sends nothing.
            for (int i = 0; i < pulseAmount; i++)
            {
                // Each pulse goes to both controllers at full intensity.
                SolreliaControllerManager.Instance.SendHaptics(ControllerHandedness.Right, 1.0f, pulseTimeMilliseconds, 0.0f);
                SolreliaControllerManager.Instance.SendHaptics(ControllerHandedness.Left, 1.0f, pulseTimeMilliseconds, 0.0f);

                // The wait between pulses is 1.5 times the pulse value, for example 0.15 for a
                // value of 0.1, so consecutive pulses do not run into each other.
                yield return new WaitForSeconds(pulseTimeMilliseconds * 1.5f);
            }
        }

        public enum HapticEvent
        {
            PointerEnter,
            TriggerPress
        }

        /// <summary>
        /// Trigger a controller haptic response based on the event type.
        /// </summary>
        /// <param name="hapticEvent"></param>
        /// <param name="eventData"></param>
        public void HapticFeedback(HapticEvent hapticEvent, PointerEventData eventData)
        {
            // The ray is looked up through GazeManager.Instance rather than the serialized
            // _gazeManager field.
            GazeRayHandler gazeRay = GazeManager.Instance.GetGazeRayForPointerEventData(eventData);
            HapticFeedback(hapticEvent, gazeRay);
        }

        /// <summary>
        /// Trigger a controller haptic response based on the event type.
        /// </summary>
        /// <param name="hapticEvent"></param>
        /// <param name="gazeRayHandler"></param>
        public void HapticFeedback(HapticEvent hapticEvent, IGazeRay gazeRayHandler)
        {
            // A null ray, for example from event data that matches no gaze ray, produces no
            // haptics.
            if (gazeRayHandler == null)
            {
                return;
            }

            // Only the pointer ray maps to the right controller; any other ray drives the left
            // one.
            ControllerHandedness controllerHandedness
                = (gazeRayHandler == GazeManager.Instance.PointerRay)
                    ? ControllerHandedness.Right
                    : ControllerHandedness.Left;

            float pulseTimeMilliseconds;

            // Both events use full intensity; TriggerPress sends a longer pulse than PointerEnter,
            // and any other event value sends nothing.
            switch (hapticEvent)
            {
                case HapticEvent.PointerEnter:
                    pulseTimeMilliseconds = 0.070f;
                    SolreliaControllerManager.Instance.SendHaptics(controllerHandedness, 1f, pulseTimeMilliseconds, 0.0f);
                    break;
                case HapticEvent.TriggerPress:
                    pulseTimeMilliseconds = 0.10f;
                    SolreliaControllerManager.Instance.SendHaptics(controllerHandedness, 1f, pulseTimeMilliseconds, 0.0f);
                    break;
            }
        }

        /// <summary>
        /// Set Gesture Manager to Active or Inactive.
        /// </summary>
        /// <param name="isActive">Whether the Gesture Manager's controller input is received or not.</param>
        public void SetActive(bool isActive)
        {
            // Zeroing the touchpad also clears any movement left from before the state change.
            _isActive = isActive;

            ZeroMovementInput();
        }

        /// <summary>
        /// Sets the touch pad values to zero.
        /// </summary>
        public void ZeroMovementInput()
        {
            // Only the primary touchpad is zeroed; the value is set before TouchValueHasChanged is
            // called on the handler.
            _primaryControllerGestureHandler.TouchPadValue = Vector2.zero;
            _primaryControllerGestureHandler.TouchValueHasChanged();
        }

        /// <summary>
        /// Gets the gesture handler by controller priority.
        /// </summary>
        /// <returns>The gesture handler by controller priority.</returns>
        /// <param name="priority">Priority.</param>
        public GestureHandler GetGestureHandlerByControllerPriority(
            ControllerPriority priority
        )
        {
            // Any priority other than Primary returns the secondary handler.
            switch (priority)
            {
                case ControllerPriority.Primary:
                    return _primaryControllerGestureHandler;

                default:
                    return _secondaryControllerGestureHandler;
            }
        }

        public void SetNavigationEnabled(bool isEnabled)
        {
            // Acts only on a real change: with navigation already enabled, enabling again is a
            // no-op, and disabling twice does nothing the second time.
            if (_ignoreNavigationMenu == isEnabled)
            {
                _ignoreNavigationMenu = !isEnabled;

                // Disabling always clears IsNavigating, but it raises NavigationOverridden only if
                // navigation mode was actually on.
                if (!isEnabled)
                {
                    IsNavigating = false;
                    if (_isNavigating)
                    {
                        _isNavigating = false;
                        NavigationOverridden?.Invoke(true);
                    }
                }
                else
                {
                    // Re-enabling raises the event with false but does not turn navigation mode
                    // back on; that requires SetNavigationMode.
                    NavigationOverridden?.Invoke(false);
                }
            }
        }

        public void SetNavigationMode(bool isNavigating)
        {
            // The flag is set before EndGesture so that its switch to Tap keeps navigation mode
            // on.
            _isNavigating = isNavigating;
            if (isNavigating)
            {
                EndGesture(true);
            }
            else
            {
                IsNavigating = false;
            }
        }

        public void LinkOverlayMenuManager(OverlayMenuManager overlayMenuManager)
        {
            _overlayMenuManager = overlayMenuManager;
            // Once linked, the overlay menu's state drives OverlayMenuActive and enables or
            // disables navigation.
            _overlayMenuManager.OverlayMenuActiveStateChanged += OnOverlayMenuActiveStateChanged;
        }

        public void PointerTriggerStateHasChanged(bool triggerPressed, ControllerPriority priority)
        {
            // Relays controller input state to subscribers unchanged.
            PointerTriggerStateChanged?.Invoke(triggerPressed, priority);
        }

        public void PointerGripStateHasChanged(bool gripPressed, ControllerPriority priority)
        {
            PointerGripStateChanged?.Invoke(gripPressed, priority);
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Called when awake.
        /// </summary>
        private void OnAwake(GestureManager instance)
        {
            // Sets the singleton to this component; the parameter is not read.
            Instance = this;
        }

        private bool SetGestureOwner(Component gestureOwner)
        {
            // The same owner may restart or change its own gesture, and a free slot accepts any
            // caller, including a null owner.
            if (GestureOwner != null
                && GestureOwner != gestureOwner)
            {
                return false;
            }

            GestureOwner = gestureOwner;
            return true;
        }

        private void OnOverlayMenuActiveStateChanged(bool active)
        {
            // An open overlay menu disables navigation, and closing it enables navigation again.
            _overlayMenuActive = active;

            if (active)
            {
                SetNavigationEnabled(false);
            }
            else
            {
                SetNavigationEnabled(true);
            }
        }

        #endregion Private Methods

        private void Awake()
        {
            // Registers the singleton in Awake, so Instance is set before other components' Start
            // methods run.
            OnAwake(this);
        }
    }
}
