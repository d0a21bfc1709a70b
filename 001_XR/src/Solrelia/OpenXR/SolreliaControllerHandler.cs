/*
 * Groups one controller's per-hand components (tracking, display, haptics, hand visuals, smoothed
 * pointer, grab, gaze ray, tooltip and gesture handlers) behind a single object, so callers reach
 * them through read-only properties and forwarding methods. Initialise passes this handler to the
 * tracking, display, haptics and hand-display components, and passes the GestureManager only to
 * the hand-display one. Deinitialise passes that GestureManager back to the hand-display handler
 * alone. The controller type definition and transform rig are stored when set from outside, and
 * the rig decides which transforms serve as tool and canvas anchors.
 */
using System;
using UnityEngine;
using UnityEngine.XR.ARSubsystems;
using UnityEngine.XR.Interaction;
using UnityEngine.XR.Interaction.Toolkit;
using UnityEngine.XR.Interaction.Toolkit.Interactors;
using XR.ProductionLayout;
using GrabBehaviour = XR.ProductionLayout.GrabBehaviour;

namespace Solrelia.OpenXR
{
    public class SolreliaControllerHandler : MonoBehaviour
    {
        [Header("Controller Priority")]
        [SerializeField]
        private ControllerPriority _controllerPriority;
        public ControllerPriority ControllerPriority { get { return _controllerPriority; } }

        [Header("Controller Handedness")]
        [SerializeField]
        private ControllerHandedness _controllerHandedness;
        public ControllerHandedness Handedness { get { return _controllerHandedness; } }

        [Header("Controller Tracking Handler")]
        [SerializeField]
        private ControllerTrackingHandler _controllerTrackingHandler;
        public ControllerTrackingHandler ControllerTrackingHandler { get { return _controllerTrackingHandler; } }

        [Header("Controller Display Handler")]
        [SerializeField]
        private ControllerDisplayHandler _controllerDisplayHandler;
        public ControllerDisplayHandler ControllerDisplayHandler { get { return _controllerDisplayHandler; } }

        [Header("Controller Haptics Handler")]
        [SerializeField]
        private ControllerHapticsHandler _controllerHapticsHandler;
        public ControllerHapticsHandler ControllerHapticsHandler { get { return _controllerHapticsHandler; } }

        [Header("Controller Hand Visuals Handler")]
        [SerializeField]
        private HandDisplayHandler _handDisplayHandler;
        public HandDisplayHandler HandDisplayHandler { get { return _handDisplayHandler; } }

        [Header("Controller Smooth Pointer Handler")]
        [SerializeField]
        private SmoothPointerHandler _smoothPointerHandler;
        public SmoothPointerHandler SmoothPointerHandler { get { return _smoothPointerHandler; } }

        [Header("Controller Grab Behaviour")]
        [SerializeField]
        private GrabBehaviour _grabBehaviour;
        public GrabBehaviour GrabBehaviour { get { return _grabBehaviour; } }

        [Header("Controller Gaze Ray Handler")]
        [SerializeField]
        private GazeRayHandler _gazeRayHandler;
        public GazeRayHandler GazeRayHandler { get { return _gazeRayHandler; } }

        [Header("Controller Gaze Ray Tooltip Handler")]
        [SerializeField]
        private GazeRayTooltipHandler _gazeRayTooltipHandler;
        public GazeRayTooltipHandler GazeRayTooltipHandler { get { return _gazeRayTooltipHandler; } }

        [Header("Controller Gesture Handler")]
        [SerializeField]
        private GestureHandler _gestureHandler;
        public GestureHandler GestureHandler { get { return _gestureHandler; } }


        
        /// <summary>
        /// Tracking state and the controller transform come from the tracking handler, while the
        /// holder transform and enabled flag come from the hand display handler. Each getter needs
        /// its serialized reference assigned.
        /// </summary>
        public bool ControllerTracked => _controllerTrackingHandler.ControllerTracked;
        public Transform ControllerTransform => _controllerTrackingHandler.Controller;
        public Transform ControllerHolderTransform => _handDisplayHandler.ControllerHolderTransform;
        public bool ControllerEnabled => _handDisplayHandler.ControllerEnabled;
        public Action<bool> ControllerTrackingStateChanged;

        /// <summary>
        /// Stays null until SetControllerTypeDefinition is called.
        /// </summary>
        private ControllerTypeDefinition _controllerTypeDefinition;
        public ControllerTypeDefinition ControllerTypeDefinition => _controllerTypeDefinition;

        /// <summary>
        /// Stays null until SetControllerTransformRig supplies a rig, and both anchor properties
        /// below fall back to ControllerTransform while it is null.
        /// </summary>
        private ControllerTransformRig _controllerTransformRig;
        /// <summary>
        /// Falls back to the tracked controller transform when there is no rig or the rig's
        /// ToolsAnchorPosition is null. Unity's overloaded == also treats a destroyed Transform as
        /// null here.
        /// </summary>
        public Transform ControllerToolAnchorTransform
        {
            get
            {
                Transform toolAnchor = null;
                if (_controllerTransformRig != null)
                {
                    toolAnchor = _controllerTransformRig.ToolsAnchorPosition;
                }
                if (toolAnchor == null)
                {
                    toolAnchor = ControllerTransform;
                }
                return toolAnchor;
            }
        }
        /// <summary>
        /// Uses the same fallback as the tool anchor, but reads the rig's
        /// ControllerCanvasAnchorPosition.
        /// </summary>
        public Transform ControllerCanvasAnchorTransform
        {
            get
            {
                Transform toolAnchor = null;
                if (_controllerTransformRig != null)
                {
                    toolAnchor = _controllerTransformRig.ControllerCanvasAnchorPosition;
                }
                if (toolAnchor == null)
                {
                    toolAnchor = ControllerTransform;
                }
                return toolAnchor;
            }
        }
        
        /// <summary>
        /// Components are initialised in this order: tracking, display, haptics, then hand display.
        /// SolreliaControllerManager calls this from its Awake with its shared GestureManager.
        /// </summary>
        public void Initialise(GestureManager gestureManager)
        {
            _controllerTrackingHandler.Initialise(this);
            _controllerDisplayHandler.Initialise(this);
            _controllerHapticsHandler.Initialise(this);
            _handDisplayHandler.Initialise(this, gestureManager);
        }
        /// <summary>
        /// Only the hand display handler gets a deinitialise call, with the same GestureManager
        /// that Initialise received.
        /// </summary>
        public void Deinitialise(GestureManager gestureManager)
        {
            _handDisplayHandler.Deinitialise(this, gestureManager);
        }

        /// <summary>
        /// The defaults give amplitude 1, duration 0.5 and frequency 0, and all three values go
        /// unchanged to the haptics handler.
        /// </summary>
        public void SendHaptics(float amplitude = 1.0f, float duration = 0.5f, float frequency = 0.0f)
        {
            _controllerHapticsHandler.SendHaptics(amplitude, duration, frequency);
        }

        public void SetHandVisualsMode(HandVisualsDisplay handVisuals)
        {
            _handDisplayHandler.SetHandVisualsMode(handVisuals);
        }
        
        public void SetHandVisibilityState(bool visibilityState)
        {
            _handDisplayHandler.SetHandVisibilityState(visibilityState);
        }

        public void SetControllerVisibilityState(bool isVisible)
        {
            _handDisplayHandler.SetControllerVisibilityState(isVisible);
        }

        public void SetControllerEnabledState(bool enabled)
        {
            _handDisplayHandler.SetControllerEnabledState(enabled);
        }

        public void SetControllerTypeDefinition(ControllerTypeDefinition controllerTypeDefinition)
        {
            _controllerTypeDefinition = controllerTypeDefinition;
        }

        /// <summary>
        /// The rig is stored before the canvas manager is asked to reposition, so any read of the
        /// anchor properties during that call already sees the new rig. Passing null returns both
        /// anchors to ControllerTransform.
        /// </summary>
        public void SetControllerTransformRig(ControllerTransformRig controllerTransformRig)
        {
            _controllerTransformRig = controllerTransformRig;
            ControllerCanvasManager.Instance.PositionControllerCanvas();
        }
    }
}
