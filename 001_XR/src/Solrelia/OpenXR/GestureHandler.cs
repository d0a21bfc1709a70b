using XR.Utility;

using System;
using System.Collections;
using UnityEngine;

namespace Solrelia.OpenXR
{
    // Class which monitors controller changes and input values from the attached controller class. This is used to determine if it is necessary to fire any subscribed events.
    public class GestureHandler : MonoBehaviour
    {
        // ---------------- INSPECTOR ASSIGNED -------------------

        [SerializeField]
        private SolreliaControllerManager _controllerManager;

        /// <summary>
        /// Supplies controller priority, the gaze ray and the smooth pointer state for this hand.
        /// </summary>
        [SerializeField]
        private SolreliaControllerHandler _attachedControllerHandler;

        /// <summary>
        /// Shared between both hands. It decides whether gestures are active and whether an overlay
        /// menu is open.
        /// </summary>
        [SerializeField]
        private GestureManager _gestureManager;

        /// <summary>
        /// Only exposed through HandIdleTransformLocation.
        /// </summary>
        [SerializeField]
        private Transform _controllerIdleTransformLocation;

        // Location of the idle controller instance.
        public Transform HandIdleTransformLocation { get { return _controllerIdleTransformLocation; } }

        // Property to determine if Solrelia should block the bool TriggerPressed event.
        // This is typically done if another process is handling the trigger differently, and we want to avoid double firing it.
        public bool BlockTrigger { get { return _blockTrigger; } set { _blockTrigger = value; } }

        // ---------------- /INSPECTOR ASSIGNED -------------------

        // Squared magnitude below which thumbstick input is ignored.
        private const float ControllerDeadZoneThreshold = 0.018f;

        // Vertical touchpad value beyond which an up or down press is registered.
        private const float TouchUpThreshold = 0.1f;

        // Time to wait for the other hand's grip before firing a single grip press.
        private const float DoubleGripPause = 0.2f;

        // Internal references to pressed states.
        // Gestures are scans of performed gestures, whereas pressed variables are the literal inputs that occured.

        // Touch Axis Values
        private Vector2 _touchpadValue = Vector2.zero;
        // Touchpad /Thumbstick 
        private bool _touchpadTouched = false;
        /// <summary>
        /// The edge-and-hold pairs below share one scheme. Pressed is true for the first true
        /// report only, and Held is true for later true reports.
        /// </summary>
        private bool _touchpadTouchHeld = false;

        // Touchpad /Thumbstick Clicked
        private bool _touchpadClickPressed = false;
        /// <summary>
        /// Same scheme for the stick click.
        /// </summary>
        private bool _touchpadClickHeld = false;

        // Trigger Input Values
        private bool _triggerPressed = false;
        /// <summary>
        /// Same scheme for the trigger.
        /// </summary>
        private bool _triggerHeld = false;

        // Grip Input Values
        private bool _gripPressed = false;
        /// <summary>
        /// DelayGrip reads this flag to decide whether the grip was still down after the pause.
        /// </summary>
        private bool _gripHeld = false;

        // Menu Button
        private bool _menuButtonPressed = false;

        // Rotate Button
        private bool _rotateButtonPressed = false;

        // Delegate of TriggerPressed, GripPressed, TouchPressed, and TouchValueChanged events.
        // Used to temporarily remove and restore the delegates.
        private Delegate[] _triggerDelegates;
        /// <summary>
        /// The original GripPressed subscribers are cached here and cleared again on restore.
        /// </summary>
        private Delegate[] _gripDelegates;
        /// <summary>
        /// Caches for the touch events are filled by ReplaceTouchPressed.
        /// </summary>
        private Delegate[] _touchDelegates;
        /// <summary>
        /// Up and down subscribers are removed along with TouchPressed, but only TouchPressed gets
        /// the new handler.
        /// </summary>
        private Delegate[] _touchUpDelegates;
        /// <summary>
        /// Restored in RestoreTouchPressed.
        /// </summary>
        private Delegate[] _touchDownDelegates;

        // Property to determine if Solrelia should block the bool TriggerPressed event.
        // This is typically done if another process is handling the trigger differently, and we want to avoid double firing it.
        private bool _blockTrigger = false;

        // Property to determine if Solrelia should ignore the menu button press on the primary controller.
        private bool _ignoreNavigationMenu = false;

        /// <summary>
        /// Property that returns if the TriggerPressed action has any subscriptions.
        /// </summary>
        public bool TriggerPressedHasSubscriptions { get => TriggerPressed != null; }

        /// <summary>
        /// Property that determines if the Trigger press is allowed to be performed, determining if an interactor is not valid.
        /// </summary>
        public bool CanPerformTriggerPress { 
            // Evaluated on every trigger edge, so it follows the current gesture and UI state.
            get 
            {
                // Defaults
                bool triggerPressValue = true;

                // While gestures are inactive, a press passes only if the gaze ray hovers a UI
                // that overrides inactive gestures.
                if (_gestureManager.IsActive == false && _attachedControllerHandler.GazeRayHandler.IsHoveredOverInactiveGestureUIOverride == false)
                {
                    // Blocks TriggerStateChanged and the pointer trigger notification, though not
                    // the press branch below.
                    triggerPressValue = false;
                }
                else if (_blockTrigger == true)
                {
                    // BlockTrigger suppresses the state events even while gestures are active.
                    triggerPressValue = false;
                }

                // True only when gestures are usable and the trigger is not blocked.
                return triggerPressValue;
            }
        }

        /* Suppliable System.Actions used to determine specific input events from the controller. */

        // The action callback that is called when a trackpad touch has begun.
        public event Action TouchStarted;

        // The action callback that is called when a trackpad touch has stopped.
        public event Action TouchStopped;

        // The action callback that is called when the primary input axis (touchpad/thumbstick) is changed.
        public event Action<Vector2> TouchValueChanged;

        // The action callback that is called when the primary input axis (touchpad/thumbstick) is pressed upwards.
        // The event is not subsequent of a 'touch up'.
        public event Action TouchUpPressed;

        // The action callback that is called when the primary input axis (touchpad/thumbstick) is pressed downwards.
        // The event is not subsequent of a 'touch down'.
        public event Action TouchDownPressed;

        // The action callback that is called when the primary input axis(touchpad/ thumbstick) is pressed.
        public event Action TouchPressed;

        // The action callback that is called when the primary input axis(touchpad/ thumbstick) press is stopped.
        public event Action TouchReleased;

        // The action callback that is called when the trigger is pressed.
        public event Action TriggerPressed;

        // The action callback that is called when the trigger press is released.
        public event Action TriggerReleased;

        // The action callback that is called when the grip is pressed.
        public event Action GripPressed;

        // The action callback that is called when the grip press is released.
        public event Action GripReleased;

        // The action callback that is called when the menu button has been pressed.
        public event Action MenuPressed;

        // The action callback that is called when the rotate button has been pressed.
        public event Action RotatePressed;

        // Event that is raised whenever the trigger state changes.
        public event Action<bool> TriggerStateChanged;
        
        // Event that is raised whenever the grip state changes.
        public event Action<bool> GripStateChanged;

        /// <summary>
        /// Supplied event that is called when the grips of both controllers are pressed together.
        /// </summary>
        public event Action DoubleGripPressed;

        /// <summary>
        /// Property for the touchpad/ thumbstick value
        /// </summary>
        public Vector2 TouchPadValue { get { return _touchpadValue; } set { _touchpadValue = value; } }

        /// <summary>
        /// Public property to tell how if the thumbsticj or touchpad is held
        /// </summary>
        public bool IsTouchpadHeld { get { return _touchpadClickHeld; } }

        /// <summary>
        /// Public property to tell if the trigger is held
        /// </summary>
        public bool TriggerHeld { get { return _triggerHeld; } }

        /// <summary>
        /// Public property to tell if the grip is held
        /// </summary>
        public bool GripHeld { get { return _gripHeld; } }

        /// <summary>
        /// Public property to tell if the grip is pressed
        /// </summary>
        public bool GripIsPressed { get { return _gripPressed; } }

        /// <summary>
        /// Called from ControllerInputHandler to update the various button and trigger values.
        /// Automatically ignores pressed inputs if the Gesture Manager is not active and triggers Trigger/ Grip Pressed and Released events.
        /// </summary>
        /// <param name="controllerInputType">Input type, corresponding to the ControllerInputType enum</param>
        /// <param name="value">Value of the input</param>
        public void ControllerValueChange(ControllerInputType controllerInputType, bool value)
        {
            // Each button case keeps the edge scheme. For example, reports true, true, true, false
            // fire a press on the first and a release on the last, and nothing in between.
            switch (controllerInputType)
            {
                // Bool reports for the stick axis are ignored. The axis comes through the Vector2
                // overload.
                case ControllerInputType.Thumbstick:
                    break;

                // Touch events fire only while gestures are active, but the state is tracked
                // either way.
                case ControllerInputType.ThumbstickTouch:
                    // Handle when state changes to value
                    if(value == true)
                    {
                        // Handle 'Just Pressed' and Held scenarios
                        if (_touchpadTouched == true || _touchpadTouchHeld == true)
                        {
                            // The second consecutive true moves from just-pressed to held. Later
                            // trues stay here without firing.
                            _touchpadTouched = false;
                            _touchpadTouchHeld = true;
                            // Leaves early so a held touch never fires TouchStarted again.
                            break;
                        }
                    }

                    // Handle a change in state to a 'just pressed' or 'just released'
                    if (_touchpadTouched != value || _touchpadTouchHeld == true)
                    {
                        // Update values
                        _touchpadTouchHeld = false;
                        // Reached on a real change, or on false after a hold, which counts as the
                        // release.
                        _touchpadTouched = value;

                        // Fire events
                        // Determine if gestures can be used
                        if (_gestureManager.IsActive == true) 
                        {
                            // 'Just Pressed'
                            if (_touchpadTouched == true && TouchStarted != null)
                                TouchStarted();

                            // 'Just  Released'
                            else if (_touchpadTouched == false && TouchStopped != null)
                                TouchStopped();
                        }
                    }
                    // A false while already released changes nothing.
                    break;

                // Also drives the secondary hand's rotate handling.
                case ControllerInputType.ThumbstickPress:
                    // Handle when state is pressed
                    if (value == true)
                    {
                        // Handle 'Just Pressed' and Held scenarios
                        if (_touchpadClickPressed == true || _touchpadClickHeld == true)
                        {
                            // The move to held suppresses repeat TouchPressed events.
                            _touchpadClickPressed = false;
                            _touchpadClickHeld = true;
                            // Same early exit as the touch case.
                            break;
                        }
                    }

                    // Handle a change in state to a 'just pressed' or 'just released'
                    if (_touchpadClickPressed != value || _touchpadClickHeld == true)
                    {
                        // Update values
                        _touchpadClickHeld = false;
                        // Also read by the thumbstick axis handler, which fires up and down only
                        // while the click is just-pressed.
                        _touchpadClickPressed = value;

                        // Fire events
                        // Determine if gestures can be used
                        if (_gestureManager.IsActive == true)
                        {
                            // 'Just Pressed'
                            if (_touchpadClickPressed == true && TouchPressed != null)
                                TouchPressed();

                            // 'Just  Released'
                            else if (_touchpadClickPressed == false && TouchReleased != null)
                                TouchReleased();
                        }

                        // Pass along to rotate handler, if the controller handler 
                        if (_attachedControllerHandler.ControllerPriority == ControllerPriority.Secondary && _touchpadClickPressed == true)
                            DetermineTouchpadPress();
                    }
                    // Rotation is checked only on the secondary hand's press edge, after the touch
                    // events.
                    break;

                // The trigger goes through two gates: CanPerformTriggerPress for state events, and
                // gesture activity or secondary priority for press events.
                case ControllerInputType.Trigger:

                    // Handle when state is pressed
                    if (value == true)
                    {
                        // Handle 'Just Pressed' and Held scenarios
                        if (_triggerPressed == true || _triggerHeld == true)
                        {
                            // A held trigger sends no further press or state events until release.
                            _triggerPressed = false;
                            _triggerHeld = true;
                            // Break prevents a repeated selection while the trigger is held.
                            break;
                        }
                    }

                    // Handle a change in state to a 'just pressed' or 'just released'
                    if (_triggerPressed != value || _triggerHeld == true)
                    {
                        // Update values
                        _triggerHeld = false;
                        // Set before the events so handlers read the new state through
                        // TriggerHeld.
                        _triggerPressed = value;

                        // Fire events

                        // Determine if the smooth pointer handler is active.
                        bool smoothPointerIsActive = _attachedControllerHandler.SmoothPointerHandler.PointerActive;

                        // Pointer state is read before any handler runs, so a handler that toggles
                        // the pointer does not change this edge.
                        if (CanPerformTriggerPress == true)
                        {
                            // Fire Trigger State Changed, when any trigger input is registered.
                            if (TriggerStateChanged != null)
                                TriggerStateChanged(_triggerPressed);

                            // Fire Gesture Manager's PointerTriggerStateHasChanged method when the trigger input is registered, even if the gesture manager is inactive.
                            // This is because we use it for the Control Panel and some other UIs where the gesture manager is not active, but we still need to know the state of the trigger.
                            if (smoothPointerIsActive)
                                _gestureManager.PointerTriggerStateHasChanged(_triggerPressed, _attachedControllerHandler.ControllerPriority);
                        }

                        // The secondary hand can select even with gestures inactive. Release fires
                        // only while gestures are active.
                        if (_gestureManager.IsActive == true || _attachedControllerHandler.ControllerPriority == ControllerPriority.Secondary)
                        {
                            // 'Just Pressed'
                            if (_triggerPressed == true && _blockTrigger == false && _gestureManager.OverlayMenuActive == false)
                            {
                                // Fire event if there is a TriggerPressed.
                                // This event is supplied by the user and can be replaced to reset it externally, and it used across many examples.
                                // NOTE: This event most of the time replaces the function which is called when a trigger input is initially registered, which fires on input.
                                if (TriggerPressed != null)
                                {
                                    // Subscribers replace the default selection entirely.
                                    // Selection runs only when no one is subscribed.
                                    TriggerPressed();
                                }
                                else
                                {
                                    // The default selection is handled by the gesture manager for
                                    // this hand's priority.
                                    _gestureManager.ProcessSelectionEvent(_attachedControllerHandler.ControllerPriority);
                                }
                            }

                            // 'Just  Released'
                            else if (_triggerPressed == false && TriggerReleased != null && _gestureManager.IsActive == true)
                                TriggerReleased();
                        }
                    }
                    // BlockTrigger and an open overlay menu suppress the press, but not the
                    // release.
                    break;

                // Primary and secondary grips behave differently. The primary drags, and the
                // secondary presses, with a possible double grip.
                case ControllerInputType.Grip:

                    // Handle when state is pressed
                    if (value == true)
                    {
                        // Handle 'Just Pressed' and Held scenarios
                        if (_gripPressed == true || _gripHeld == true)
                        {
                            // Held grips send nothing further until release.
                            _gripPressed = false;
                            _gripHeld = true;
                            // Break keeps DelayGrip from being started again while the grip is
                            // held.
                            break;
                        }
                    }

                    // Handle a change in state to a 'just pressed' or 'just released'
                    if (_gripPressed != value || _gripHeld == true)
                    {
                        // Update values
                        _gripHeld = false;
                        // Grip events need gestures to be active, but the state is tracked either
                        // way.
                        _gripPressed = value;

                        // Fire events
                        // Determine if gestures are allowed / gaze manager is active and solrelia has fully drawn
                        if (_gestureManager.IsActive == true)
                        {
                            // Determine if pointer is active
                            bool pointerIsActive = _attachedControllerHandler.SmoothPointerHandler.PointerActive;

                            // This is used for 'dragging' effects, and only needs to fire off the CURRENTLY USED grip handler.
                            if (_attachedControllerHandler.ControllerPriority == ControllerPriority.Primary)
                            {
                                // An open overlay menu swallows the primary press, yet its release
                                // still fires below.
                                if (_gripPressed == true && _gestureManager.OverlayMenuActive == false)
                                {
                                    // Order for the primary press: state event, then gesture
                                    // manager, then GripPressed.
                                    if (GripStateChanged != null)
                                        GripStateChanged(true);

                                    // Tells the gesture manager, which uses it for dragging.
                                    _gestureManager.PointerGripStateHasChanged(true, _attachedControllerHandler.ControllerPriority);

                                    // This is to replicate old behvaiour using the grip, now to be used without the need of any toggles/ useGrip bool
                                    if (GripPressed != null)
                                        GripPressed();
                                }
                                else if (_gripPressed == false)
                                {
                                    // Release events fire even if the press was swallowed by the
                                    // overlay menu.
                                    if (GripStateChanged != null)
                                        GripStateChanged(false);

                                    // Ends any drag in the gesture manager.
                                    _gestureManager.PointerGripStateHasChanged(false, _attachedControllerHandler.ControllerPriority);

                                    // Fires after the gesture manager has been told.
                                    if (GripReleased != null)
                                        GripReleased();
                                }
                            }
                            else
                            {
                                // This one is used for press events, and needs to use both controller grip handlers.
                                if (_gripPressed == true)
                                {
                                    // Fires on the secondary press whether or not there are
                                    // GripPressed subscribers.
                                    if (GripStateChanged != null)
                                        GripStateChanged(true);

                                    // 'Just Pressed'
                                    if (GripPressed != null && _gestureManager.OverlayMenuActive == false)
                                    {
                                        // Determine if the double grip event is being used
                                        if (DoubleGripPressed != null)
                                        {
                                            // Start delay for the grip event; This is to ensure that the grip event is not fired by issues with double grip.
                                            StartCoroutine(DelayGrip());
                                        }
                                        else
                                            GripPressed();

                                        // The gesture manager is told only when GripPressed has
                                        // subscribers and no overlay menu is open.
                                        _gestureManager.PointerGripStateHasChanged(true, _attachedControllerHandler.ControllerPriority);
                                    }
                                }
                                else
                                {
                                    // 'Just  Released'

                                    if (GripStateChanged != null)
                                        GripStateChanged(false);

                                    // The secondary release always notifies, whatever happened on
                                    // press.
                                    if (GripReleased != null)
                                        GripReleased();

                                    // For release, the gesture manager is notified last.
                                    _gestureManager.PointerGripStateHasChanged(false, _attachedControllerHandler.ControllerPriority);
                                }
                            }
                        }
                    }
                    // Repeated false reports after a release do nothing.
                    break;

                // No held state here. Each change of value is handled once.
                case ControllerInputType.MenuButton:
                    // Handle a change in state to a 'just pressed' or 'just released'
                    if (_menuButtonPressed != value)
                    {
                        // The value is stored before the priority check, so releases are tracked
                        // too.
                        _menuButtonPressed = value;

                        // The primary hand can be muted by _ignoreNavigationMenu. The secondary
                        // hand is muted inside panoramic scenes.
                        if (_attachedControllerHandler.ControllerPriority == ControllerPriority.Primary)
                        {
                            if (MenuPressed != null && _menuButtonPressed == true && _ignoreNavigationMenu == false)
                                MenuPressed();
                        }

                        else
                        {
                            // Only invoke the MenuPressed event if we are not in a panoramic scene.
                            if (MenuPressed != null && _menuButtonPressed == true && !ApplicationManager.Instance.IsInPanoramic)
                                MenuPressed();
                        }
                    }
                    // Only the press fires MenuPressed. A release fires nothing.
                    break;

                // Fires on every false-to-true change, with no gesture or menu gating.
                case ControllerInputType.RotateButton:
                    // Handle a change in state to a 'just pressed' or 'just released'
                    if (_rotateButtonPressed != value)
                    {
                        // Releases only reset the value.
                        _rotateButtonPressed = value;

                        // Rotate presses are independent of gesture state.
                        if (RotatePressed != null && _rotateButtonPressed == true)
                            RotatePressed();
                    }
                    // Rotate handling ends here.
                    break;
            }
        }

        /// <summary>
        /// Called from ControllerInputHandler to update the various axis inputs.
        /// Automatically ignores pressed inputs if the Gesture Manager is not active and enables or disables touch positional movement based on them.
        /// </summary>
        /// <param name="controllerInputType">Input type, corresponding to the ControllerInputType enum</param>
        /// <param name="value">Axis value</param>
        public void ControllerValueChange(ControllerInputType controllerInputType, Vector2 value)
        {
            // Only thumbstick axis reports are handled. Other input types are ignored.
            switch (controllerInputType)
            {
                case ControllerInputType.Thumbstick:
                    // Only the primary hand has a deadzone and gesture processing. The secondary
                    // hand forwards the raw value.
                    if (_attachedControllerHandler.ControllerPriority == ControllerPriority.Primary)
                    {
                        // Apply a deadzone
                        if (value.sqrMagnitude < ControllerDeadZoneThreshold)
                        {
                            // The threshold is on squared length, so the radius is about 0.134.
                            // For example, (0.1, 0.05) gives 0.0125, which counts as zero.
                            value = Vector2.zero;
                        }

                        // Stored even while menus or panoramic scenes block movement.
                        _touchpadValue = value;

                        // Gesture values must be computed before TouchValueChanged handlers run.
                        if (_gestureManager.OverlayMenuActive == false && ApplicationManager.Instance.IsInPanoramic == false)
                        {
                            // Reads the deadzoned value stored above.
                            _gestureManager.DetermineGestureValues();

                            if (TouchValueChanged != null)
                                TouchValueChanged(_touchpadValue);

                            // Up and down fire only on the report arriving while the click is
                            // just-pressed, not once it is held.
                            if (_touchpadClickPressed == true)
                            {
                                // Magnitude 0.1 is used for both directions.
                                if (_touchpadValue.y > TouchUpThreshold && TouchUpPressed != null)
                                    TouchUpPressed();
                                else if (_touchpadValue.y < -TouchUpThreshold && TouchDownPressed != null)
                                    TouchDownPressed();
                            }
                        }
                        else
                        {
                            // Keeps movement at zero while blocked, so no stale axis value drifts
                            // the view.
                            _gestureManager.ZeroMovementInput();
                        }
                    }

                    else
                    {
                        // No deadzone here, so small noise reaches subscribers.
                        _touchpadValue = value;

                        // Panoramic scenes do not block the secondary value.
                        if(_gestureManager.OverlayMenuActive == false && TouchValueChanged != null)
                            TouchValueChanged(_touchpadValue);
                    }
                    // End of the thumbstick case.
                    break;
            }
        }

        /// <summary>
        /// Replaces the TriggerPressed event with a new event handler.
        /// </summary>
        /// <param name="handler"></param>
        public void ReplaceTriggerPressed(Action handler)
        {
            // Old subscribers are cached so the restore method can bring them back.
            if(TriggerPressed != null)
                ActionExtensions.RemoveDelegates(ref TriggerPressed, out _triggerDelegates);

            // The new handler may be the only subscriber, which turns off the default selection in
            // ControllerValueChange.
            TriggerPressed += handler;
        }

        /// <summary>
        /// Restores the TriggerPressed event to its original state, with the new handler added.
        /// </summary>
        /// <param name="handler"></param>
        public void RestoreTriggerPressed(Action handler)
        {
            // Remove the same handler instance that was passed to Replace.
            TriggerPressed -= handler;

            // Only cached subscribers are re-added.
            if (_triggerDelegates != null)
                ActionExtensions.AddDelegates(ref TriggerPressed, ref _triggerDelegates);
        }

        /// <summary>
        /// Replaces the GripPressed event with a new event handler.
        /// </summary>
        /// <param name="handler"></param>
        public void ReplacePointerGripPressed(Action handler)
        {
            // With no subscribers, nothing is cached and the previous cache is kept.
            if (GripPressed != null)
            {
                // A snapshot is taken so that removing items does not affect the loop.
                _gripDelegates = GripPressed.GetInvocationList();

                // Each delegate is removed one at a time, in invocation order.
                foreach (var item in _gripDelegates)
                {
                    // The cast holds because GripPressed is an Action event.
                    GripPressed -= (Action)item;
                }
            }

            // The new handler becomes the sole subscriber.
            GripPressed += handler;
        }

        /// <summary>
        /// Restores the GripPressed event to its original state, with the new handler removed and
        /// the original subscribed methods re-added.
        /// </summary>
        /// <param name="handler"></param>

        public void RestorePointerGripPressed(Action handler)
        {
            // The handler is removed before the originals return.
            GripPressed -= handler;

            // Skipped when Replace found no subscribers.
            if (_gripDelegates != null)
            {
                // The original invocation order is restored.
                foreach (var item in _gripDelegates)
                {
                    // The same cast as in Replace.
                    GripPressed += (Action)item;
                }

                // Cleared so a second restore does not add the originals twice.
                _gripDelegates = null;
            }
        }

        /// <summary>
        /// Replaces the TouchPressed, TouchUpPressed and TouchDownPressed event with a new event handler.
        /// </summary>
        /// <param name="handler"></param>
        public void ReplaceTouchPressed(Action handler)
        {
            // Each event is cached separately, so any combination of them may be empty.
            if (TouchPressed != null)
                ActionExtensions.RemoveDelegates(ref TouchPressed, out _touchDelegates);
            // Up and down are emptied too, so directional presses stop during the replacement.
            if (TouchUpPressed != null)
                ActionExtensions.RemoveDelegates(ref TouchUpPressed, out _touchUpDelegates);
            // Down presses are cached the same way.
            if (TouchDownPressed != null)
                ActionExtensions.RemoveDelegates(ref TouchDownPressed, out _touchDownDelegates);

            // Only TouchPressed gets the replacement. With TouchPressed subscribed,
            // DetermineTouchpadPress does nothing.
            TouchPressed += handler;
        }

        /// <summary>
        /// Restores the TouchPressed, TouchUpPressed, and TouchDownPressed events to their original state, with the new handler removed and
        /// the original subscribed methods re-added.
        /// </summary>
        /// <param name="handler"></param>
        public void RestoreTouchPressed(Action handler)
        {
            // The replacement is removed first.
            TouchPressed -= handler;

            // Each cached list is restored only if it was filled by Replace.
            if (_touchDelegates != null)
                ActionExtensions.AddDelegates(ref TouchPressed, ref _touchDelegates);
            // Up presses are restored.
            if(_touchUpDelegates != null)
                ActionExtensions.AddDelegates(ref TouchUpPressed, ref _touchUpDelegates);
            // Down presses are restored.
            if (_touchDownDelegates != null)
                ActionExtensions.AddDelegates(ref TouchDownPressed, ref _touchDownDelegates);
        }

        /// <summary>
        /// Simulates the menu button press, notifying necssary systems that the menu is opened so UI can be updated.
        /// </summary>
        public void MenuHasBeenPressed()
        {
            // No priority, panoramic or ignore checks apply, unlike a real press.
            if (MenuPressed != null)
                MenuPressed();
        }

        /// <summary>
        /// Simulates the input value being changed (called from the ControllerInputHandler) which in turn, notifies other systems of the changed input.
        /// </summary>
        public void TouchValueHasChanged()
        {
            // Republishes the stored value without changing it.
            if (TouchValueChanged != null)
                TouchValueChanged(_touchpadValue);
        }

        /// <summary>
        /// When two-handed navigation is allowed, we need to allow for controller movement inputs (i.e. Right controller touch induces Up and Down, and left controller Left/ Right/ Zoom/ etc.).
        /// This method determines from the Right controller's touchpad input what normalised value it has, and determines which direction it should move by what the other tool is.
        /// 
        /// e.g. if the value is the up value, we then fire the left tools action to turn up and the right hand controller to rotate
        /// </summary>
        private void DetermineTouchpadPress()
        {
            /* NOTE: This only applies if it is for the touchpad/thumbstick and has not being overridden by an attached TouchPressed invoke list.
             */

            // Determine if it is the secondary controller, which is the Right Hand Controller
            // We need to determine if there are NO subscribers, i.e. rotate must not be overridden
            if (_attachedControllerHandler.ControllerPriority == ControllerPriority.Secondary && TouchPressed == null)
            {
                // Determine if the overrides are valid
                float touchUpOverride = 0f;
                // 0 means no limit. A subscribed direction reserves a cone for itself.
                float touchDownOverride = 0f;

                // Rotation is limited to where y is below 0.5, more than 60 degrees from straight
                // up.
                if (TouchUpPressed != null)
                {
                    // For example, (0.9, 0.3) normalizes to y of about 0.32, which is below 0.5,
                    // so it rotates. (0.1, 0.9) gives about 0.99, so up is left to TouchUpPressed.
                    touchUpOverride = 0.5f;
                }

                if (TouchDownPressed != null)
                {
                    // Mirrors the up cone. Rotation happens only where y is above -0.5.
                    touchDownOverride = -0.5f;
                }

                // Remember if one is called
                bool skipOverride = false;

                // Normalize the touchpad value for consistent direction
                Vector2 normalizedValue = _touchpadValue.normalized;

                // Vertical direction check
                float dotProduct = Vector2.Dot(Vector2.up, normalizedValue);

                // A zero stick value normalizes to zero, lands in this branch and counts as the
                // right half.
                if (normalizedValue.y >= 0)
                {
                    // With no TouchUpPressed subscriber, the whole upper half rotates.
                    if (dotProduct < touchUpOverride && TouchUpPressed != null
                        || TouchUpPressed == null)
                    {
                        // Check if it is in the right region so it doesn't interfere with the left hand controller
                        if (normalizedValue.x >= 0)
                        {
                            // Call on the first controller's rotate pressed event, if it exists
                            if (_gestureManager.PrimaryControllerGestureHandler.RotatePressed != null)
                            {
                                // The right half rotates through the primary handler.
                                _gestureManager.PrimaryControllerGestureHandler.RotatePressed();
                            }
                        }
                        else
                        {
                            // Call on the second controller's rotate pressed event, if it exists
                            if (_gestureManager.SecondaryControllerGestureHandler.RotatePressed != null)
                            {
                                // The left half rotates through the secondary handler.
                                _gestureManager.SecondaryControllerGestureHandler.RotatePressed();
                            }
                        }

                        // Once rotation is chosen, up and down presses are skipped.
                        skipOverride = true;
                    }
                }
                else
                {
                    // Same rule for the lower half, using the down cone.
                    if (dotProduct > touchDownOverride && TouchDownPressed != null
                        || TouchDownPressed == null)
                    {
                        // Check if it is in the right region so it doesn't interfere with the left hand controller
                        if (normalizedValue.x >= 0)
                        {
                            // Call on the first controller's rotate pressed event, if it exists
                            if (_gestureManager.PrimaryControllerGestureHandler.RotatePressed != null)
                            {
                                // Right half rotates through the primary handler.
                                _gestureManager.PrimaryControllerGestureHandler.RotatePressed();
                            }
                        }
                        else
                        {
                            // Call on the second controller's rotate pressed event, if it exists
                            if (_gestureManager.SecondaryControllerGestureHandler.RotatePressed != null)
                            {
                                // Left half rotates through the secondary handler.
                                _gestureManager.SecondaryControllerGestureHandler.RotatePressed();
                            }
                        }

                        // Suppresses the directional fallback.
                        skipOverride = true;
                    }
                }

                // Gesture manager is active and the rotate pressed event wasn't called, we should proceed with regular actions
                if (_gestureManager.IsActive == true && skipOverride == false)
                {
                    // Same 0.1 threshold as on the primary hand. This fallback runs only inside a
                    // subscribed cone.
                    if (_touchpadValue.y > TouchUpThreshold && TouchUpPressed != null)
                        TouchUpPressed();
                    else if (_touchpadValue.y < -TouchUpThreshold && TouchDownPressed != null)
                        TouchDownPressed();
                }
            }
        }

        // Grip Delay
        private IEnumerator DelayGrip()
        {
            // Replacement for where we would normally call GripPressed - we check if the other hand is pressed (if so, we fire DoubleGripPressed.
            yield return new WaitForSeconds(DoubleGripPause);

            // Give some time for the second hand to check if we proceed with our value and with the event firing,
            // or we do not allow the event to fire as the second hand has pressed its grip.

            // Fetch the other controller
            GestureHandler otherController = (this == _gestureManager.PrimaryControllerGestureHandler ? _gestureManager.SecondaryControllerGestureHandler : _gestureManager.PrimaryControllerGestureHandler);

            // Determine twice if the grip is still being pressed.
            if (_gripHeld == true)
            {

                // Either state of the other hand counts, whether just-pressed or held.
                if (otherController.GripIsPressed == true || otherController.GripHeld == true)
                {
                    // DoubleGripPressed fires from whichever secondary hand's delay ran.
                    // GripPressed is not fired then.
                    if (DoubleGripPressed != null)
                        DoubleGripPressed();
                }
                else
                {
                    // Held alone fires a delayed single press.
                    if (GripPressed != null)
                        GripPressed();
                }
            }
            else
            {
                // A grip released within 0.2 s, or never reported twice, still fires GripPressed
                // after the delay.
                if (GripPressed != null)
                    GripPressed();
            }
        }

        // Input button names used to toggle fullscreen mode.
        private string FullScreen = "Fullscreen Toggle";
        /// <summary>
        /// Button names from the legacy Input Manager. They must exist there, or GetButton throws.
        /// </summary>
        private string FSAlt = "Fullscreen Toggle Alt";
        /// <summary>
        /// The combo may be pressed in either order. The second key must go down while the first is
        /// held.
        /// </summary>
        private string FSEnter = "Fullscreen Toggle Enter";

        /// <summary>
        /// Runs every frame on each hand, so with two hands both zero movement and the fullscreen
        /// toggle can run twice per frame.
        /// </summary>
        private void Update()
        {
            // Zero movement input while an overlay menu is active or we're in a panoramic scene.
            if (_gestureManager.OverlayMenuActive == true || ApplicationManager.Instance.IsInPanoramic)
            {
                // Repeats the zeroing every frame, so axis events cannot reintroduce movement.
                _gestureManager.ZeroMovementInput();
            }

            // Input to toggle fullscreen mode.
            if (UnityEngine.Input.GetButtonDown(FullScreen) || ((UnityEngine.Input.GetButton(FSEnter) && UnityEngine.Input.GetButtonDown(FSAlt) || UnityEngine.Input.GetButton(FSAlt) && UnityEngine.Input.GetButtonDown(FSEnter))))
            {
                // Both hands' handlers see the same key press and each call this.
                ApplicationManager.Instance.ToggleFullscreenMode();
            }
        }
    }
}
