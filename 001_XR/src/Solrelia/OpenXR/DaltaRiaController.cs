/*
 * Feeds an XR Interaction Toolkit controller state from Input System actions and relays button and
 * thumbstick changes to the gesture handler of a SolreliaControllerHandler. UpdateTrackingInput
 * polls pose and tracking flags every frame. UpdateInput forces select and activate off and
 * mirrors the trigger into UI press only when the gesture handler allows a trigger press. Awake
 * subscribes the button and thumbstick actions once and records each in a dictionary mapping the
 * action to its input type; their started, performed and canceled callbacks look up that type to
 * read and forward a value. Property setters move subscriptions when an action is swapped,
 * OnEnable and OnDisable toggle the directly defined actions, and OnDestroy removes the callbacks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.XR;
using UnityEngine.InputSystem.Controls;
using UnityEngine.XR.Interaction.Toolkit;
using UnityEngine.XR.Interaction.Toolkit.Inputs;

namespace Solrelia.OpenXR
{
    public class DaltaRiaController : XRBaseController
    {
        [Header("Solrelia Input Based System")]
        
        [SerializeField]
        private InputActionProperty _trackedStateAction;
        [SerializeField]
        private InputActionProperty _trackingStateAction;
        [SerializeField]
        private InputActionProperty _positionAction;
        [SerializeField]
        private InputActionProperty _rotationAction;
        [SerializeField]
        private InputActionProperty _thumbstickAction;
        [SerializeField]
        private InputActionProperty _thumbstickClickAction;
        [SerializeField]
        private InputActionProperty _thumbstickTouchAction;
        [SerializeField]
        private InputActionProperty _triggerAction;
        [SerializeField]
        private InputActionProperty _gripAction;
        [SerializeField]
        private InputActionProperty _menuAction;
        [SerializeField]
        private InputActionProperty _rotateAction;
        
        [Header("Controller Handler")]
        [SerializeField]
        private SolreliaControllerHandler _solreliaControllerHandler;
        
        [Header("Gesture Manager")]
        [SerializeField]
        private GestureManager _gestureManager;
        
        [Header("Varjo")]
        [SerializeField]
        private XRNode _xrNode = XRNode.LeftHand;
        
        /// <summary>
        /// Maps each subscribed action to its input type. Filled in Awake and updated by the action
        /// setters; Dictionary.Add throws if two serialized properties resolve to the same InputAction.
        /// </summary>
        private Dictionary<InputAction, ControllerInputType> _inputActionDictionary = new Dictionary<InputAction, ControllerInputType>();

        /// <summary>
        /// This stays false until Awake has subscribed the initial actions. While it is false,
        /// setters only swap the property, because Awake will subscribe whatever the fields hold at
        /// that point.
        /// </summary>
        private bool _actionsSubscribed;

        /// <summary>
        /// Pose and tracking actions are polled rather than subscribed, so their setters swap and
        /// re-enable the action without touching the dictionary.
        /// </summary>
        public InputActionProperty TrackedStateAction
        {
            get => _trackedStateAction; 
            set => SetInputActionProperty(ref _trackedStateAction, value);
        }

        public InputActionProperty TrackingStateAction
        {
            get => _trackingStateAction;
            set => SetInputActionProperty(ref _trackingStateAction, value);
        }

        public InputActionProperty PositionAction
        {
            get => _positionAction;
            set => SetInputActionProperty(ref _positionAction, value);
        }

        public InputActionProperty RotationAction
        {
            get => _rotationAction;
            set => SetInputActionProperty(ref _rotationAction, value);
        }

        public InputActionProperty ThumbstickAction
        {
            get => _thumbstickAction;
            // RebindInputAction runs first because it needs the outgoing action from the field
            // before SetInputActionProperty overwrites it.
            set { RebindInputAction(_thumbstickAction.action, value.action, ControllerInputType.Thumbstick); SetInputActionProperty(ref _thumbstickAction, value); }
        }

        public InputActionProperty ThumbstickClickAction
        {
            get => _thumbstickClickAction;
            set { RebindInputAction(_thumbstickClickAction.action, value.action, ControllerInputType.ThumbstickPress); SetInputActionProperty(ref _thumbstickClickAction, value); }
        }

        public InputActionProperty ThumbstickTouchAction
        {
            get => _thumbstickTouchAction;
            set { RebindInputAction(_thumbstickTouchAction.action, value.action, ControllerInputType.ThumbstickTouch); SetInputActionProperty(ref _thumbstickTouchAction, value); }
        }

        public InputActionProperty TriggerAction
        {
            get => _triggerAction;
            set { RebindInputAction(_triggerAction.action, value.action, ControllerInputType.Trigger); SetInputActionProperty(ref _triggerAction, value); }
        }

        public InputActionProperty GripAction
        {
            get => _gripAction;
            set { RebindInputAction(_gripAction.action, value.action, ControllerInputType.Grip); SetInputActionProperty(ref _gripAction, value); }
        }

        public InputActionProperty MenuAction
        {
            get => _menuAction;
            set { RebindInputAction(_menuAction.action, value.action, ControllerInputType.MenuButton); SetInputActionProperty(ref _menuAction, value); }
        }

        public InputActionProperty RotateAction
        {
            get => _rotateAction;
            set { RebindInputAction(_rotateAction.action, value.action, ControllerInputType.RotateButton); SetInputActionProperty(ref _rotateAction, value); }
        }
        
        protected override void UpdateTrackingInput(XRControllerState controllerState)
        {
            base.UpdateTrackingInput(controllerState);
            if (controllerState == null)
            {
                return;
            }

            var positionAction = _positionAction.action;
            var rotationAction = _rotationAction.action;
            var hasPositionAction = positionAction != null;
            var hasRotationAction = rotationAction != null;
            if (hasPositionAction || hasRotationAction)
            {
                // Only reference-based actions can be disabled at this point, because OnEnable
                // enables the direct ones. This only logs a warning; the pose is still read below.
                if (IsDisabledReferenceAction(_positionAction) || IsDisabledReferenceAction(_rotationAction))
                {
                    Debug.LogWarning("'Enable Input Tracking' is enabled, but Position and/or Rotation Action is disabled. The pose of the controller will not be updated correctly until the Input Actions are enabled. Input Actions in an Input Action Asset must be explicitly enabled to read the current value of the action. The Input Action Manager behavior can be added to a GameObject in a Scene and used to enable all Input Actions in a referenced Input Action Asset.", this);
                }
            }

            controllerState.inputTrackingState = InputTrackingState.None;
            
            var trackingStateAction = _trackingStateAction.action;
            // A tracking-state action is used only if it has bindings. Its integer value is cast
            // straight to InputTrackingState flags.
            if (trackingStateAction != null && trackingStateAction.bindings.Count > 0)
            {
                var inputTrackingState = (InputTrackingState)trackingStateAction.ReadValue<int>();
                controllerState.inputTrackingState = inputTrackingState;
            }
            else
            {
                // Without such an action, the flags come from the TrackedDevice behind each pose
                // action. A null action, no active control or a non-tracked device contributes
                // nothing.
                var trackedDevicePosition = hasPositionAction ? positionAction.activeControl?.device as TrackedDevice : null;
                var trackedDeviceRotation = hasRotationAction ? rotationAction.activeControl?.device as TrackedDevice : null;
                var trackingState = InputTrackingState.None;
                if (trackedDevicePosition != null)
                {
                    trackingState = (InputTrackingState)trackedDevicePosition.trackingState.ReadValue();
                }
                // When position and rotation come from different devices, position bits are taken
                // only from the position device and rotation bits only from the rotation device.
                // For example, a position device reporting Rotation and a rotation device
                // reporting Position|Rotation give None and Rotation, so only Rotation is set.
                if (trackedDevicePosition != trackedDeviceRotation)
                {
                    var trackingStateRot = InputTrackingState.None;
                    if (trackedDeviceRotation != null)
                    {
                        trackingStateRot = (InputTrackingState)trackedDeviceRotation.trackingState.ReadValue();
                    }

                    trackingState &= InputTrackingState.Position;
                    trackingStateRot &= InputTrackingState.Rotation;
                    controllerState.inputTrackingState = trackingState | trackingStateRot;
                }
                else
                {
                    // With the same device for both, its flags are used unmasked; if both are null
                    // this is None.
                    controllerState.inputTrackingState = trackingState;
                }
            }

            // Without the Position flag this method leaves controllerState.position as it was
            // rather than writing zero; rotation below follows the same rule.
            if (hasPositionAction && (controllerState.inputTrackingState & InputTrackingState.Position) != 0)
            {
                var position = positionAction.ReadValue<Vector3>();
                controllerState.position = position;
            }

            if (hasRotationAction && (controllerState.inputTrackingState & InputTrackingState.Rotation) != 0)
            {
                var rotation = rotationAction.ReadValue<Quaternion>();
                controllerState.rotation = rotation;
            }
        }
        
        protected override void UpdateInput(XRControllerState controllerState)
        {
            base.UpdateInput(controllerState);

            if (controllerState == null)
                return;
            
            // Select and activate are cleared every frame, so only the UI press below can become
            // true through this controller.
            controllerState.selectInteractionState.SetFrameState(false, 0f);
            controllerState.activateInteractionState.SetFrameState(false, 0f);

            // Without a handler or gesture handler, or when the gesture handler disallows a
            // trigger press, UI press is held at false with value 0.
            if (_solreliaControllerHandler != null && _solreliaControllerHandler.GestureHandler != null && _solreliaControllerHandler.GestureHandler.CanPerformTriggerPress)
            {
                // IsPressed gives the flag and ReadValue the amount. For example, a trigger axis
                // at 0.95 reports pressed with 0.95, and one at 0.5 reports not pressed with 0.5.
                controllerState.uiPressInteractionState.SetFrameState(IsPressed(_triggerAction.action), ReadValue(_triggerAction.action));
            }
            else
            {
                controllerState.uiPressInteractionState.SetFrameState(false, 0f);
            }
        }

        /// <summary>
        /// Started, performed and canceled share one body, so a press, a change and a release each
        /// reach the gesture handler. The ContainsKey check skips actions whose entry a rebind
        /// removed.
        /// </summary>
        protected virtual void OnActionStarted(InputAction.CallbackContext ctx)
        {
            var inputAction = ctx.action;
            if (_inputActionDictionary.ContainsKey(inputAction))
            {
                UpdateInputValue(inputAction, _inputActionDictionary[inputAction]);
            }
        }
        
        protected virtual void OnActionPerformed(InputAction.CallbackContext ctx)
        {
            var inputAction = ctx.action;
            if (_inputActionDictionary.ContainsKey(inputAction))
            {
                UpdateInputValue(inputAction, _inputActionDictionary[inputAction]);
            }
        }

        protected virtual void OnActionCanceled(InputAction.CallbackContext ctx)
        {
            var inputAction = ctx.action;
            if (_inputActionDictionary.ContainsKey(inputAction))
            {
                UpdateInputValue(inputAction, _inputActionDictionary[inputAction]);
            }
        }
        
        /// <summary>
        /// The thumbstick forwards a Vector2, and every other subscribed type forwards a bool from
        /// IsPressed, read at the moment of the callback. Unlisted types are ignored, and nothing
        /// is sent without a handler and gesture handler.
        /// </summary>
        private void UpdateInputValue(InputAction inputAction, ControllerInputType controllerInputType)
        {
            switch (controllerInputType)
            {
                case ControllerInputType.Thumbstick:
                    var thumbstickValue = ReadVector2Value(inputAction);
                    if (_solreliaControllerHandler != null && _solreliaControllerHandler.GestureHandler != null)
                    {
                        _solreliaControllerHandler.GestureHandler.ControllerValueChange(controllerInputType, thumbstickValue);
                    }
                    break;
                
                case ControllerInputType.Trigger:
                case ControllerInputType.Grip:
                case ControllerInputType.MenuButton:
                case ControllerInputType.RotateButton:
                case ControllerInputType.ThumbstickPress:
                case ControllerInputType.ThumbstickTouch:
                    var buttonValue = IsPressed(inputAction);
                    if (_solreliaControllerHandler != null && _solreliaControllerHandler.GestureHandler != null)
                    {
                        _solreliaControllerHandler.GestureHandler.ControllerValueChange(controllerInputType, buttonValue);
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns zero when the action is null or its active control is not a Vector3Control,
        /// including when no control is active.
        /// </summary>
        protected virtual Vector3 ReadVector3Value(InputAction action)
        {
            if (action == null)
            {
                return default;
            }
            if (action.activeControl is Vector3Control)
            {
                return action.ReadValue<Vector3>();
            }
            return Vector3.zero;
        }
        
        /// <summary>
        /// Follows the same pattern for Vector2, so a thumbstick with no active control reads as
        /// zero.
        /// </summary>
        protected virtual Vector2 ReadVector2Value(InputAction action)
        {
            if (action == null)
            {
                return default;
            }
            if (action.activeControl is Vector2Control)
            {
                return action.ReadValue<Vector2>();
            }
            return Vector2.zero;
        }

        /// <summary>
        /// Axis controls return their value and Vector2 controls their length, so (0.6, 0.8) gives
        /// 1.0. Anything else returns 1 or 0 by IsPressed. ButtonControl derives from AxisControl,
        /// so buttons take the first branch and return their analog value.
        /// </summary>
        protected virtual float ReadFloatValue(InputAction action)
        {
            if (action == null)
            {
                return default;
            }
            if (action.activeControl is AxisControl)
            {
                return action.ReadValue<float>();
            }
            if (action.activeControl is Vector2Control)
            {
                return action.ReadValue<Vector2>().magnitude;
            }
            if (IsPressed(action))
            {
                return 1f;
            }
            return 0f;
        }

        /// <summary>
        /// The ButtonControl check must stay before the AxisControl one, because every
        /// ButtonControl is also an AxisControl. Buttons use their own press threshold, while plain
        /// axes count as pressed at 0.9 or more: 0.89 is released and 0.9 is pressed.
        /// </summary>
        protected virtual bool IsPressed(InputAction action)
        {
            if (action == null)
            {
                return false;
            }
            if (action.activeControl is ButtonControl buttonControl)
            {
                return buttonControl.isPressed;
            }
            if (action.activeControl is AxisControl)
            {
                return action.ReadValue<float>() >= 0.9f;
            }
            // Other control types, or no active control, fall back to the action having triggered
            // this frame or sitting in the Performed phase.
            return action.triggered || action.phase == InputActionPhase.Performed;
        }
        
        /// <summary>
        /// Uses the same rules as ReadFloatValue; UpdateInput uses this one for the UI press value.
        /// </summary>
        protected virtual float ReadValue(InputAction action)
        {
            if (action == null)
            {
                return default;
            }
            if (action.activeControl is AxisControl)
            {
                return action.ReadValue<float>();
            }
            if (action.activeControl is Vector2Control)
            {
                return action.ReadValue<Vector2>().magnitude;
            }
            if (IsPressed(action))
            {
                return 1f;
            }
            return 0f;
        }
        
        /// <summary>
        /// This covers every serialized action, including the polled pose and tracking ones.
        /// EnableDirectAction skips actions supplied through a reference, and those must be enabled
        /// elsewhere, as the warning in UpdateTrackingInput says.
        /// </summary>
        private void EnableAllDirectActions()
        {
            _trackedStateAction.EnableDirectAction();
            _trackingStateAction.EnableDirectAction();
            _positionAction.EnableDirectAction();
            _rotationAction.EnableDirectAction();
            _thumbstickAction.EnableDirectAction();
            _thumbstickClickAction.EnableDirectAction();
            _thumbstickTouchAction.EnableDirectAction();
            _triggerAction.EnableDirectAction();
            _gripAction.EnableDirectAction();
            _menuAction.EnableDirectAction();
            _rotateAction.EnableDirectAction();
        }

        private void DisableAllDirectActions()
        {
            _trackedStateAction.DisableDirectAction();
            _trackingStateAction.DisableDirectAction();
            _positionAction.DisableDirectAction();
            _rotationAction.DisableDirectAction();
            _thumbstickAction.DisableDirectAction();
            _thumbstickClickAction.DisableDirectAction();
            _thumbstickTouchAction.DisableDirectAction();
            _triggerAction.DisableDirectAction();
            _gripAction.DisableDirectAction();
            _menuAction.DisableDirectAction();
            _rotateAction.DisableDirectAction();
        }

        /// <summary>
        /// In play mode the outgoing action is disabled before it is replaced. The new one is
        /// enabled only while this component is active and enabled; otherwise OnEnable enables it
        /// later. In edit mode the value is only assigned.
        /// </summary>
        private void SetInputActionProperty(ref InputActionProperty property, InputActionProperty value)
        {
            if (Application.isPlaying)
            {
                property.DisableDirectAction();
            }
            property = value;
            if (Application.isPlaying && isActiveAndEnabled)
            {
                property.EnableDirectAction();
            }
        }
        
        /// <summary>
        /// Does nothing before Awake has subscribed, or when the action is unchanged, so the same
        /// action is not subscribed twice. The indexer overwrites an existing entry, whereas Add in
        /// Awake would throw.
        /// </summary>
        private void RebindInputAction(InputAction oldAction, InputAction newAction, ControllerInputType controllerInputType)
        {
            if (!_actionsSubscribed || oldAction == newAction)
            {
                return;
            }
            if (oldAction != null)
            {
                _inputActionDictionary.Remove(oldAction);
                oldAction.started -= OnActionStarted;
                oldAction.performed -= OnActionPerformed;
                oldAction.canceled -= OnActionCanceled;
            }
            if (newAction != null)
            {
                _inputActionDictionary[newAction] = controllerInputType;
                newAction.started += OnActionStarted;
                newAction.performed += OnActionPerformed;
                newAction.canceled += OnActionCanceled;
            }
        }

        /// <summary>
        /// Returns true only for a reference-based action that is currently disabled. Direct
        /// actions and missing references return false, since OnEnable enables the direct ones.
        /// </summary>
        private static bool IsDisabledReferenceAction(InputActionProperty property)
        {
            return property.reference != null && property.reference.action != null && !property.reference.action.enabled;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            EnableAllDirectActions();
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            DisableAllDirectActions();
        }

        /// <summary>
        /// Callbacks are subscribed here (and moved by the action setters) and removed in OnDestroy, not in OnEnable/OnDisable,
        /// so they survive the component being disabled; values just stop changing while the direct
        /// actions are disabled.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            
            // Each block stores the type that UpdateInputValue switches on and hooks all three
            // phases. Pose and tracking actions are left out because UpdateTrackingInput polls
            // them.
            var triggerAction = _triggerAction.action;
            if (triggerAction != null)
            {
                _inputActionDictionary.Add(triggerAction, ControllerInputType.Trigger);
                _triggerAction.action.started += OnActionStarted;
                _triggerAction.action.performed += OnActionPerformed;
                _triggerAction.action.canceled += OnActionCanceled;
            }

            var gripAction = _gripAction.action;
            if (gripAction != null)
            {
                _inputActionDictionary.Add(gripAction, ControllerInputType.Grip);
                _gripAction.action.started += OnActionStarted;
                _gripAction.action.performed += OnActionPerformed;
                _gripAction.action.canceled += OnActionCanceled;
            }

            var menuAction = _menuAction.action;
            if (menuAction != null)
            {
                _inputActionDictionary.Add(menuAction, ControllerInputType.MenuButton);
                _menuAction.action.started += OnActionStarted;
                _menuAction.action.performed += OnActionPerformed;
                _menuAction.action.canceled += OnActionCanceled;
            }

            var rotateAction = _rotateAction.action;
            if (rotateAction != null)
            {
                _inputActionDictionary.Add(rotateAction, ControllerInputType.RotateButton);
                _rotateAction.action.started += OnActionStarted;
                _rotateAction.action.performed += OnActionPerformed;
                _rotateAction.action.canceled += OnActionCanceled;
            }
            
            var thumbstickAction = _thumbstickAction.action;
            if (thumbstickAction != null)
            {
                _inputActionDictionary.Add(thumbstickAction, ControllerInputType.Thumbstick);
                _thumbstickAction.action.started += OnActionStarted;
                _thumbstickAction.action.performed += OnActionPerformed;
                _thumbstickAction.action.canceled += OnActionCanceled;
            }
            
            var thumbstickClickAction = _thumbstickClickAction.action;
            if (thumbstickClickAction != null)
            {
                _inputActionDictionary.Add(thumbstickClickAction, ControllerInputType.ThumbstickPress);
                thumbstickClickAction.started += OnActionStarted;
                thumbstickClickAction.performed += OnActionPerformed;
                thumbstickClickAction.canceled += OnActionCanceled;
            }
            
            var thumbstickTouchAction = _thumbstickTouchAction.action;
            if (thumbstickTouchAction != null)
            {
                _inputActionDictionary.Add(thumbstickTouchAction, ControllerInputType.ThumbstickTouch);
                thumbstickTouchAction.started += OnActionStarted;
                thumbstickTouchAction.performed += OnActionPerformed;
                thumbstickTouchAction.canceled += OnActionCanceled;
            }

            // This is set last, so any setter called after this point moves subscriptions through
            // RebindInputAction.
            _actionsSubscribed = true;
        }
        
        /// <summary>
        /// Unsubscribes whatever action each field holds now, which matches what RebindInputAction
        /// left subscribed after any swaps. The dictionary is left as it is.
        /// </summary>
        private void OnDestroy()
        {
            if (_triggerAction.action != null)
            {
                _triggerAction.action.started -= OnActionStarted;
                _triggerAction.action.performed -= OnActionPerformed;
                _triggerAction.action.canceled -= OnActionCanceled;
            }
            
            if (_gripAction.action != null)
            {
                _gripAction.action.started -= OnActionStarted;
                _gripAction.action.performed -= OnActionPerformed;
                _gripAction.action.canceled -= OnActionCanceled;
            }
            
            if (_menuAction.action != null)
            {
                _menuAction.action.started -= OnActionStarted;
                _menuAction.action.performed -= OnActionPerformed;
                _menuAction.action.canceled -= OnActionCanceled;
            }
            
            if (_rotateAction.action != null)
            {
                _rotateAction.action.started -= OnActionStarted;
                _rotateAction.action.performed -= OnActionPerformed;
                _rotateAction.action.canceled -= OnActionCanceled;
            }
            
            if (_thumbstickAction.action != null)
            {
                _thumbstickAction.action.started -= OnActionStarted;
                _thumbstickAction.action.performed -= OnActionPerformed;
                _thumbstickAction.action.canceled -= OnActionCanceled;
            }
            
            if (_thumbstickClickAction.action != null)
            {
                _thumbstickClickAction.action.started -= OnActionStarted;
                _thumbstickClickAction.action.performed -= OnActionPerformed;
                _thumbstickClickAction.action.canceled -= OnActionCanceled;
            }
            
            if (_thumbstickTouchAction.action != null)
            {
                _thumbstickTouchAction.action.started -= OnActionStarted;
                _thumbstickTouchAction.action.performed -= OnActionPerformed;
                _thumbstickTouchAction.action.canceled -= OnActionCanceled;
            }
        }
    }
}
