/*
 * Holds the left and right SolreliaControllerHandler and routes per-hand queries and commands to
 * the one chosen by a ControllerHandedness value, or to both for the "Both" and
 * controller-visibility setters. Awake publishes the static Instance, initialises each assigned
 * controller with the shared GestureManager, and gives ApplicationManager the right controller's
 * tooltip handler as PointerTooltip and the left one's as MenuTooltip. Start positions the
 * controller canvas after that setup, and OnDestroy deinitialises the controllers with the same
 * GestureManager.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit.Interactors;

namespace Solrelia.OpenXR
{
    public class SolreliaControllerManager : MonoBehaviour
    {
        public static SolreliaControllerManager Instance { get; private set; }

        [Header("Controller Handlers")]
        [SerializeField]
        private SolreliaControllerHandler _rightController;
        public SolreliaControllerHandler RightController => _rightController;
        [SerializeField]
        private SolreliaControllerHandler _leftController;
        public SolreliaControllerHandler LeftController => _leftController;

        [Header("Gesture Manager")]
        [SerializeField]
        private GestureManager _gestureManager;

        [Header("IR Manager")]
        [SerializeField]
        private IRManager _irManager;

        /// <summary>
        /// Returns null for any handedness other than Left or Right, so callers must handle a
        /// missing controller.
        /// </summary>
        public SolreliaControllerHandler ControllerHandler(ControllerHandedness handedness)
        {
            switch (handedness)
            {
                case ControllerHandedness.Left:
                    return _leftController;
                case ControllerHandedness.Right:
                    return _rightController;
                default:
                    return null;
            }
        }
        public bool ControllerTracked(ControllerHandedness handedness)
        {
            switch (handedness)
            {
                case ControllerHandedness.Left:
                    return _leftController.ControllerTracked;
                case ControllerHandedness.Right:
                    return _rightController.ControllerTracked;
                default:
                    return false;
            }
        }
        /// <summary>
        /// As with ControllerTracked above, a handedness other than Left or Right does not throw:
        /// it yields null here and false there.
        /// </summary>
        public Transform ControllerTransform(ControllerHandedness handedness)
        {
            switch (handedness)
            {
                case ControllerHandedness.Left:
                    return _leftController.ControllerTransform;
                case ControllerHandedness.Right:
                    return _rightController.ControllerTransform;
                default:
                    return null;
            }
        }
        /// <summary>
        /// Reads the holder transform kept by the hand display handler, not the tracked
        /// ControllerTransform. It returns null for other handedness values.
        /// </summary>
        public Transform ControllerTransformHolder(ControllerHandedness handedness)
        {
            switch (handedness)
            {
                case ControllerHandedness.Left:
                    return _leftController.ControllerHolderTransform;
                case ControllerHandedness.Right:
                    return _rightController.ControllerHolderTransform;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Handedness values other than Left and Right send nothing. The defaults match
        /// SolreliaControllerHandler.SendHaptics.
        /// </summary>
        public void SendHaptics(ControllerHandedness handedness, float amplitude = 1.0f, float duration = 0.5f, float frequency = 0.0f)
        {
            switch (handedness)
            {
                case ControllerHandedness.Left:
                    _leftController.SendHaptics(amplitude, duration, frequency);
                    break;
                case ControllerHandedness.Right:
                    _rightController.SendHaptics(amplitude, duration, frequency);
                    break;
            }
        }
        
        /// <summary>
        /// Applies the same mode to the right hand first, then to the left.
        /// </summary>
        public void SetBothHandState(HandVisualsDisplay handVisualsDisplay)
        {
            SetHandState(ControllerHandedness.Right, handVisualsDisplay);
            SetHandState(ControllerHandedness.Left, handVisualsDisplay);
        }
        public void SetHandState(ControllerHandedness handedness, HandVisualsDisplay handVisualsDisplay)
        {
            switch(handedness)
            {
                case ControllerHandedness.Left:
                    _leftController.SetHandVisualsMode(handVisualsDisplay);
                    break;
                case ControllerHandedness.Right:
                    _rightController.SetHandVisualsMode(handVisualsDisplay);
                    break;
            }
        }

        /// <summary>
        /// Does nothing unless the IR manager reports OpenXR as the current SDK. Any handedness
        /// other than Right selects the left controller here, whereas SetHandState ignores unknown
        /// values. The tooltip manager gets true only for HandVisualsDisplay.Controller, so any
        /// other mode passes false.
        /// </summary>
        public void SetControllerVisualDisplayMode(ControllerHandedness handedness, HandVisualsDisplay handVisualsDisplay)
        {
            if (_irManager.CurrentVRSDK == VRSDK.OpenXR)
            {
                SolreliaControllerHandler controller = handedness == ControllerHandedness.Right ?
                    _rightController : _leftController;

                controller.SetHandVisualsMode(handVisualsDisplay);
                ControllerTooltipsManager.Instance.CorrectControllerTooltipState(
                    handedness, handVisualsDisplay == HandVisualsDisplay.Controller);
            }
        }

        /// <summary>
        /// Reads each hand's enabled flag from its display handler, and other handedness values
        /// give false.
        /// </summary>
        public bool ControllerEnabled(ControllerHandedness handedness)
        {
            switch (handedness)
            {
                case ControllerHandedness.Left:
                    return _leftController.ControllerEnabled;
                case ControllerHandedness.Right:
                    return _rightController.ControllerEnabled;
                default:
                    return false;
            }
        }

        public void SetBothHandVisibilityState(bool visibilityState)
        {
            SetHandVisibilityState(ControllerHandedness.Right, visibilityState);
            SetHandVisibilityState(ControllerHandedness.Left, visibilityState);
        }

        /// <summary>
        /// Unlike the per-hand setters, this always affects both controllers.
        /// </summary>
        public void SetControllerVisibilityState(bool isVisible)
        {
            _rightController.SetControllerVisibilityState(isVisible);
            _leftController.SetControllerVisibilityState(isVisible);
        }

        public void SetHandVisibilityState(ControllerHandedness handedness, bool visibilityState)
        {
            switch (handedness)
            {
                case ControllerHandedness.Left:
                    _leftController.SetHandVisibilityState(visibilityState);
                    break;
                case ControllerHandedness.Right:
                    _rightController.SetHandVisibilityState(visibilityState);
                    break;
            }
        }

        /// <summary>
        /// Searches only the ray handlers that GazeManager reports as active and returns the first
        /// whose XRRayInteractor is the same reference as the argument. An inactive or unknown
        /// interactor yields null.
        /// </summary>
        public GazeRayHandler GetControllerHandlerByInteractor(XRRayInteractor rayInteractor)
        {
            List<GazeRayHandler> controllers = GazeManager.Instance.GetActiveRayHandlers();
            foreach(GazeRayHandler ray in controllers)
            {
                if (ray.RayInteractor.XRRayInteractor == rayInteractor)
                {
                    return ray;
                }
            }

            return null;
        }

        private void Awake()
        {
            Instance = this;

            // Each controller is initialised only if assigned, so a missing hand is skipped here.
            if (_rightController != null)
            {
                _rightController.Initialise(_gestureManager);
            }
            if (_leftController != null)
            {
                _leftController.Initialise(_gestureManager);
            }

            ApplicationManager applicationManager = ApplicationManager.Instance;
            // The right hand's tooltip handler becomes the pointer tooltip and the left hand's
            // becomes the menu tooltip.
            applicationManager.PointerTooltip = _rightController.GazeRayTooltipHandler;
            applicationManager.MenuTooltip = _leftController.GazeRayTooltipHandler;
        }
        private void Start()
        {
            // Positioning is skipped when ControllerCanvasManager.Instance is null.
            if (ControllerCanvasManager.Instance != null)
            {
                ControllerCanvasManager.Instance.PositionControllerCanvas();
            }
        }

        private void OnDestroy()
        {
            // Mirrors Awake: each assigned controller is deinitialised with the GestureManager it
            // was initialised with.
            if (_rightController != null)
            {
                _rightController.Deinitialise(_gestureManager);
            }
            if (_leftController != null)
            {
                _leftController.Deinitialise(_gestureManager);
            }
        }
    }
}
