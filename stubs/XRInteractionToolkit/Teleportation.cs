// Stand-in for XR Interaction Toolkit 3's locomotion (UnityEngine.XR.Interaction.Toolkit.Locomotion:
// LocomotionProvider, LocomotionMediator, LocomotionState; .Locomotion.Teleportation: TeleportationProvider,
// TeleportRequest, MatchOrientation, BaseTeleportationInteractable, TeleportationArea). A queued teleport
// really moves the XR Origin on the provider's next Update, as XRI does: the origin is turned as the request's
// MatchOrientation asks, then moved so that the camera's feet land on the destination, and locomotionEnded
// is raised.
using System;
using Unity.XR.CoreUtils;
using UnityEngine.XR.Interaction.Toolkit.Interactables;

namespace UnityEngine.XR.Interaction.Toolkit.Locomotion
{
    public enum LocomotionState
    {
        Idle,
        Preparing,
        Moving,
        Ended
    }

    /// <summary>Links the locomotion providers of a rig to its XR Origin.</summary>
    public class LocomotionMediator : MonoBehaviour
    {
        [SerializeField] XROrigin m_XROrigin;

        public XROrigin xrOrigin
        {
            get
            {
                if (m_XROrigin == null) m_XROrigin = FindObjectOfType<XROrigin>();
                return m_XROrigin;
            }
            set => m_XROrigin = value;
        }
    }

    public abstract class LocomotionProvider : MonoBehaviour
    {
        [SerializeField] LocomotionMediator m_Mediator;

        public LocomotionState locomotionState { get; private set; } = LocomotionState.Idle;
        public bool isLocomotionActive => locomotionState == LocomotionState.Preparing || locomotionState == LocomotionState.Moving;

        public event Action<LocomotionProvider> locomotionStarted;
        public event Action<LocomotionProvider> locomotionEnded;

        protected virtual void Awake()
        {
            if (m_Mediator == null) m_Mediator = FindObjectOfType<LocomotionMediator>();
        }

        /// <summary>The XR Origin this provider moves: the mediator's, else the one in the scene.</summary>
        protected XROrigin GetXROrigin()
            => m_Mediator != null && m_Mediator.xrOrigin != null ? m_Mediator.xrOrigin : FindObjectOfType<XROrigin>();

        protected bool TryStartLocomotionImmediately()
        {
            if (isLocomotionActive) return false;
            locomotionState = LocomotionState.Moving;
            locomotionStarted?.Invoke(this);
            return true;
        }

        protected bool TryEndLocomotion()
        {
            if (!isLocomotionActive) return false;
            locomotionState = LocomotionState.Ended;
            locomotionEnded?.Invoke(this);
            locomotionState = LocomotionState.Idle;
            return true;
        }
    }
}

namespace UnityEngine.XR.Interaction.Toolkit.Locomotion.Teleportation
{
    public enum MatchOrientation
    {
        WorldSpaceUp,
        TargetUp,
        TargetUpAndForward,
        None
    }

    public struct TeleportRequest
    {
        public Vector3 destinationPosition;
        public Quaternion destinationRotation;
        public float requestTime;
        public MatchOrientation matchOrientation;
    }

    public class TeleportationProvider : LocomotionProvider
    {
        TeleportRequest m_CurrentRequest;
        bool m_HasExistingTeleportRequest;

        /// <summary>Queues the request; the next Update carries it out (a later request replaces one not yet carried out).</summary>
        public virtual bool QueueTeleportRequest(TeleportRequest teleportRequest)
        {
            m_CurrentRequest = teleportRequest;
            if (m_CurrentRequest.requestTime <= 0f) m_CurrentRequest.requestTime = Time.time;
            m_HasExistingTeleportRequest = true;
            return true;
        }

        protected virtual void Update()
        {
            if (!m_HasExistingTeleportRequest) return;
            var xrOrigin = GetXROrigin();
            // Without an XR Origin in the scene the request waits, as XRI's provider waits until it can move.
            if (xrOrigin == null || xrOrigin.Camera == null) return;
            if (!TryStartLocomotionImmediately()) return;

            var request = m_CurrentRequest;
            m_HasExistingTeleportRequest = false;
            switch (request.matchOrientation)
            {
                case MatchOrientation.WorldSpaceUp:
                    xrOrigin.MatchOriginUp(Vector3.up);
                    break;
                case MatchOrientation.TargetUp:
                    xrOrigin.MatchOriginUp(request.destinationRotation * Vector3.up);
                    break;
                case MatchOrientation.TargetUpAndForward:
                    xrOrigin.MatchOriginUpCameraForward(request.destinationRotation * Vector3.up, request.destinationRotation * Vector3.forward);
                    break;
            }

            var heightAdjustment = xrOrigin.Origin.transform.up * xrOrigin.CameraInOriginSpaceHeight;
            xrOrigin.MoveCameraToWorldLocation(request.destinationPosition + heightAdjustment);
            TryEndLocomotion();
        }
    }

    /// <summary>An interactable that teleports the user through its provider; it keeps its provider and orientation setting.</summary>
    public abstract class BaseTeleportationInteractable : XRBaseInteractable
    {
        [SerializeField] TeleportationProvider m_TeleportationProvider;

        protected override void Awake()
        {
            base.Awake();
            if (m_TeleportationProvider == null) m_TeleportationProvider = FindObjectOfType<TeleportationProvider>();
        }
    }

    /// <summary>A teleport surface: any point on its colliders is a destination.</summary>
    public class TeleportationArea : BaseTeleportationInteractable { }
}
