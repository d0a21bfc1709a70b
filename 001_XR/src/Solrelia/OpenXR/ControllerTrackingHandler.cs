using System;
using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Solrelia.OpenXR
{
    /// <summary>
    /// Provides controller tracking state and events for Solrelia.
    /// Monitors 3 different inputs to determine controller visibility, and updates visual state accordingly.
    /// 1. An InputAction which can be supplied externally that watches for inputs which are not caused by a noisy controller.
    /// This is more reliable than just monitoring the device itself or inputs that can be noisy, due to the default 'tracking state'
    /// input action being noisy when no controller is present.
    /// 2. The InputDevice that generates the input action, which is used to determine if the controller is connected.
    /// 3. A companion InputAction that is used to determine if the controller is available (an fallback if the tracking state input action is not provided).
    /// This is less reliable than the tracking state action, which can be off sync with the actual controller state.
    /// </summary>
    public class ControllerTrackingHandler : MonoBehaviour
    {
        /// <summary>
        /// Instance of the ControllerTrackingHandler.
        /// </summary>
        public static ControllerTrackingHandler Instance { get; private set; }

        // ----------------- INSPECTOR ASSIGNED ------------------

        [Header("Controller Tracking")]
        // The action to use for determining tracking state.
        [SerializeField]
        private InputActionProperty _controllerTrackingStateAction;

        /// <summary>
        /// Action whose bound control is polled until it reports a device. That device is what
        /// counts as the discovered controller.
        /// </summary>
        [SerializeField]
        private InputActionReference _actionReference;

        /// <summary>
        /// Hidden on every enable and shown again only once the monitor finds a device.
        /// </summary>
        [SerializeField]
        private GameObject _controller;



        /// <summary>
        /// Event which is invoked when the controller is first found by the discovery method.
        /// </summary>
        public Action ControllerDetected;

        /// <summary>
        /// Event that is invoked when the right controller is first found by the discovery method.
        /// </summary>
        public Action RightControllerDetected;

        /// <summary>
        /// Event that is invoked when the left controller is first found by the discovery method.
        /// </summary>
        public Action LeftControllerDetected;

        // Passthrough to the game object for the hand controller.
        public Transform Controller { get { return _controller.transform;  } }


        /// <summary>
        /// Event which is invoked when the tracking state of the controller changes.
        /// </summary>
        public Action<bool> ControllerTrackingStateChanged;

        /// <summary>
        /// Event that is invoked when the tracking state of the right controller changes.
        /// </summary>
        public Action<bool> RightControllerTrackingStateChanged;

        /// <summary>
        /// Event that is invoked when the tracking state of the left controller changes.
        /// </summary>
        public Action<bool> LeftControllerTrackingStateChanged;


        /// <summary>
        /// Property that determines if the controller is being tracked on the Tracking Action.
        /// </summary>
        public bool ControllerTracked { get { return _controllerTracked; } }

        // The handler for the hand display
        private ControllerDisplayHandler _controllerDisplayHandler;

        // Discovered controller
        private InputDevice _inputDevice;
        /// <summary>
        /// Null until HandVisibilityMonitor finds a device. After that it keeps the last device
        /// found, even across disable.
        /// </summary>
        public InputDevice InputDevice { get { return _inputDevice; } }

        // If the controller has been discovered by the discovery method.
        private bool _controllerInitialFind = false;

        // Flag for controller's tracking action.
        private bool _controllerTracked = false;

        // Property that determines if the controller has been found by the discovery method.
        public bool ControllerFound { get { return _controllerInitialFind; } }

        /// <summary>
        /// Initialises values and variables.
        /// </summary>
        /// <param name="controllerHandler"></param>
        public void Initialise(SolreliaControllerHandler controllerHandler)
        {
            // Must run before discovery or any tracking change, because both call into the display
            // handler without a null check.
            _controllerDisplayHandler = controllerHandler.ControllerDisplayHandler;
        }

        // Callback for started tracking
        private void OnTrackingStarted(InputAction.CallbackContext ctx)
        {
            // Tracking counts as started from the action's started phase. The performed phase is
            // not listened to.
            UpdateTrackingState(true);
        }

        // Callback for tracking ended
        private void OnTrackingEnded(InputAction.CallbackContext ctx)
        {
            // A canceled action is taken as tracking lost. Visuals follow only after the
            // controller has been found once.
            UpdateTrackingState(false);
        }

        /// <summary>
        /// Updates the visual state of the hand controller based on the tracking state.
        /// </summary>
        /// <param name="state"></param>
        private void UpdateTrackingState(bool state)
        {
            // Cache value
            _controllerTracked = state;

            // Invoke event
            if (ControllerTrackingStateChanged != null)
                ControllerTrackingStateChanged.Invoke(_controllerTracked);

            // Update visual state
            if (_controllerInitialFind)
                _controllerDisplayHandler.UpdateControllerVisualState(_controllerTracked);
        }

        /// <summary>
        /// Monitors the controller for its discovery. When it is found, initialises values and fires events as per the properties provided. 
        /// </summary>
        /// <param name="inputAction"></param>
        /// <param name="targetHandController"></param>
        /// <returns></returns>
        private IEnumerator HandVisibilityMonitor(InputAction inputAction, GameObject targetHandController)
        {
            // Polls only while the component is active and enabled. Disabling stops the loop, and
            // OnEnable starts a new one.
            while (isActiveAndEnabled)
            {
                // final check if the controller is properly initialized
                if (inputAction != null)
                {
                    // Only exactly one bound control counts. With zero (bindings not resolved yet)
                    // or several, the loop keeps polling.
                    if(inputAction.controls.Count == 1)
                    {
                        // Check if the control's device is available
                        if (inputAction.controls[0].device != null)
                        {
                            // The object is activated before the visual state is set, so the
                            // display handler works on an active controller.
                            targetHandController.SetActive(true);

                            // Store discovered device and values
                            _inputDevice = inputAction.controls[0].device;
                            // Set before the events fire, so tracking changes from here on also
                            // update the visuals.
                            _controllerInitialFind = true;

                            // Show the controller as visible
                            _controllerDisplayHandler.UpdateControllerVisualState(true);

                            // Fire events
                            if (ControllerDetected != null)
                                ControllerDetected();

                            // Stops after the first find, so ControllerDetected fires at most once
                            // per enable.
                            yield break;
                        }
                    }
                }

                // Polls once per second, so the controller can appear up to a second after its
                // device becomes available.
                yield return new WaitForSeconds(1);
            }
        }

        private void Awake()
        {
            // The last handler to wake becomes Instance. With one handler per hand, only one of
            // them is reachable this way.
            Instance = this;
        }

        private void OnEnable()
        {
            // Start controller association process
            // Determine tracking state in case the associated input manager is supplied.
            if (_controllerTrackingStateAction.action != null)
            {
                // Subscribed on every enable and removed in OnDisable, so the callbacks never
                // stack up.
                _controllerTrackingStateAction.action.started += OnTrackingStarted;
                _controllerTrackingStateAction.action.canceled += OnTrackingEnded;
            }

            // Determine availability
            _controller.SetActive(false);

            // Without an action reference, discovery never runs and the controller stays hidden.
            if (_actionReference != null)
            {
                if (_actionReference.action != null)
                {
                    // Restarted on each enable. _controllerInitialFind is not cleared, so visuals
                    // keep updating on tracking changes while the search runs again.
                    StartCoroutine(HandVisibilityMonitor(_actionReference.action, _controller));
                }
            }
        }

        /// <summary>
        /// Unity stops the monitor coroutine on disable. Only the action subscriptions need undoing
        /// here.
        /// </summary>
        private void OnDisable()
        {
            // Remove subscriptions
            if (_controllerTrackingStateAction.action != null)
            {
                // The same method groups must be removed as were added, or callbacks would double
                // after the next enable.
                _controllerTrackingStateAction.action.started -= OnTrackingStarted;
                _controllerTrackingStateAction.action.canceled -= OnTrackingEnded;
            }
        }
    }
}
