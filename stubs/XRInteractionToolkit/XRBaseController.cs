// Stand-in for XR Interaction Toolkit's controller (UnityEngine.XR.Interaction.Toolkit: XRBaseController,
// XRControllerState, InteractionState; deprecated in XRI 3 but still shipped). Each frame the controller
// reads its tracking input, applies the tracked pose to its transform, then reads its interaction input,
// as XRI's controller does; what the input is comes from the derived class.
using UnityEngine;
using UnityEngine.XR;

namespace UnityEngine.XR.Interaction.Toolkit
{
    public struct InteractionState
    {
        public float value { get; set; }
        public bool active { get; set; }
        public bool activatedThisFrame { get; set; }
        public bool deactivatedThisFrame { get; set; }

        /// <summary>Sets this frame's state; the this-frame flags tell whether it changed since the last frame.</summary>
        public void SetFrameState(bool isActive, float newValue)
        {
            value = newValue;
            activatedThisFrame = !active && isActive;
            deactivatedThisFrame = active && !isActive;
            active = isActive;
        }

        public void ResetFrameDependent()
        {
            activatedThisFrame = false;
            deactivatedThisFrame = false;
        }
    }

    public class XRControllerState
    {
        public double time;
        public InputTrackingState inputTrackingState;
        public bool isTracked;
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public InteractionState selectInteractionState;
        public InteractionState activateInteractionState;
        public InteractionState uiPressInteractionState;

        public void ResetFrameDependentStates()
        {
            selectInteractionState.ResetFrameDependent();
            activateInteractionState.ResetFrameDependent();
            uiPressInteractionState.ResetFrameDependent();
        }
    }

    public abstract class XRBaseController : MonoBehaviour
    {
        [SerializeField] bool m_EnableInputTracking = true;
        [SerializeField] bool m_EnableInputActions = true;

        XRControllerState m_ControllerState;

        public XRControllerState currentControllerState
        {
            get => m_ControllerState ??= new XRControllerState();
            set => m_ControllerState = value;
        }

        protected virtual void Awake()
        {
            m_ControllerState ??= new XRControllerState();
        }

        /// <summary>A controller that is enabled again starts with no interaction changes pending from before.</summary>
        protected virtual void OnEnable()
        {
            currentControllerState.ResetFrameDependentStates();
        }

        /// <summary>A disabled controller no longer follows its device, so its state no longer counts as tracked.</summary>
        protected virtual void OnDisable()
        {
            currentControllerState.inputTrackingState = InputTrackingState.None;
            currentControllerState.isTracked = false;
        }

        protected virtual void Update() => UpdateController();

        protected virtual void UpdateController()
        {
            var state = currentControllerState;
            if (m_EnableInputTracking)
            {
                UpdateTrackingInput(state);
                ApplyControllerState(state);
            }
            if (m_EnableInputActions) UpdateInput(state);
        }

        /// <summary>Reads the tracked pose into the state; this base stamps the time, derived classes read the pose.</summary>
        protected virtual void UpdateTrackingInput(XRControllerState controllerState)
        {
            if (controllerState == null) return;
            controllerState.time = Time.timeAsDouble;
        }

        /// <summary>Reads the interaction input into the state; this base clears last frame's changes first.</summary>
        protected virtual void UpdateInput(XRControllerState controllerState)
        {
            controllerState?.ResetFrameDependentStates();
        }

        /// <summary>Moves this transform to the tracked pose, for the parts of it that are tracked.</summary>
        protected virtual void ApplyControllerState(XRControllerState controllerState)
        {
            if (controllerState == null) return;
            controllerState.isTracked = controllerState.inputTrackingState != InputTrackingState.None;
            if ((controllerState.inputTrackingState & InputTrackingState.Position) != 0)
                transform.localPosition = controllerState.position;
            if ((controllerState.inputTrackingState & InputTrackingState.Rotation) != 0)
                transform.localRotation = controllerState.rotation;
        }
    }
}
