// Stand-in for XR Core Utils' Unity.XR.CoreUtils.XROrigin: the rig whose Origin transform is moved and turned
// so that the tracked camera lands where locomotion asks, with the transform math done for real. No XR input
// subsystem runs, so the tracking origin mode cannot be set on a device: CurrentTrackingOriginMode stays
// NotSpecified, and the camera floor offset follows the requested mode (Floor: 0, otherwise CameraYOffset),
// as the XR Origin does when no device reports a tracking origin.
using UnityEngine;

namespace Unity.XR.CoreUtils
{
    public class XROrigin : MonoBehaviour
    {
        public enum TrackingOriginMode
        {
            NotSpecified,
            Device,
            Floor
        }

        [SerializeField] Camera m_Camera;
        [SerializeField] GameObject m_OriginBaseGameObject;
        [SerializeField] GameObject m_CameraFloorOffsetObject;
        [SerializeField] TrackingOriginMode m_RequestedTrackingMode = TrackingOriginMode.NotSpecified;
        [SerializeField] float m_CameraYOffset = 1.1176f;

        public Camera Camera
        {
            get => m_Camera;
            set => m_Camera = value;
        }

        /// <summary>The object moved by locomotion; this object itself unless another is set.</summary>
        public GameObject Origin
        {
            get => m_OriginBaseGameObject != null ? m_OriginBaseGameObject : gameObject;
            set => m_OriginBaseGameObject = value;
        }

        public TrackingOriginMode RequestedTrackingOriginMode
        {
            get => m_RequestedTrackingMode;
            set
            {
                m_RequestedTrackingMode = value;
                ApplyCameraFloorOffset();
            }
        }

        public Vector3 CameraInOriginSpacePos => Origin.transform.InverseTransformPoint(Camera.transform.position);
        public float CameraInOriginSpaceHeight => CameraInOriginSpacePos.y;

        /// <summary>Turns the origin about the camera's position, so the camera stays where it is.</summary>
        public bool RotateAroundCameraPosition(Vector3 vector, float angleDegrees)
        {
            if (Camera == null || Origin == null) return false;
            Origin.transform.RotateAround(Camera.transform.position, vector, angleDegrees);
            return true;
        }

        /// <summary>Turns the origin so that its up vector is destinationUp.</summary>
        public bool MatchOriginUp(Vector3 destinationUp)
        {
            if (Origin == null) return false;
            var originTransform = Origin.transform;
            if (originTransform.up == destinationUp) return true;
            originTransform.rotation = Quaternion.FromToRotation(originTransform.up, destinationUp) * originTransform.rotation;
            return true;
        }

        /// <summary>Turns the origin so that its up is destinationUp and the camera, seen flat on that up, faces destinationForward.</summary>
        public bool MatchOriginUpCameraForward(Vector3 destinationUp, Vector3 destinationForward)
        {
            if (Camera == null || !MatchOriginUp(destinationUp)) return false;
            var cameraForward = Vector3.ProjectOnPlane(Camera.transform.forward, destinationUp);
            var targetForward = Vector3.ProjectOnPlane(destinationForward, destinationUp);
            if (cameraForward.sqrMagnitude < 1e-8f || targetForward.sqrMagnitude < 1e-8f) return true;
            return RotateAroundCameraPosition(destinationUp, Vector3.SignedAngle(cameraForward, targetForward, destinationUp));
        }

        /// <summary>Moves the origin so that the camera ends at the given world position.</summary>
        public bool MoveCameraToWorldLocation(Vector3 desiredWorldLocation)
        {
            if (Camera == null || Origin == null) return false;
            Origin.transform.position += desiredWorldLocation - Camera.transform.position;
            return true;
        }

        void ApplyCameraFloorOffset()
        {
            if (m_CameraFloorOffsetObject == null) return;
            var offsetTransform = m_CameraFloorOffsetObject.transform;
            var local = offsetTransform.localPosition;
            local.y = m_RequestedTrackingMode == TrackingOriginMode.Floor ? 0f : m_CameraYOffset;
            offsetTransform.localPosition = local;
        }

        protected void Awake()
        {
            if (m_Camera == null)
            {
                m_Camera = GetComponentInChildren<Camera>();
                if (m_Camera == null) m_Camera = Camera.main;
                if (m_Camera == null) Debug.LogWarning("No camera found for the XR Origin", this);
            }
        }

        protected void Start() => ApplyCameraFloorOffset();
    }
}
