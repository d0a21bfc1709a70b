// Stand-in for XR Interaction Toolkit 3's UnityEngine.XR.Interaction.Toolkit.Interactors.XRRayInteractor:
// it keeps its settings, computes its line (straight, projectile curve or quadratic Bezier curve) from its
// ray origin transform, and casts that line against the scene's colliders with UnityEngine.Physics.Raycast.
using UnityEngine;

namespace UnityEngine.XR.Interaction.Toolkit.Interactors
{
    public partial class XRRayInteractor : MonoBehaviour
    {
        public enum LineType
        {
            StraightLine,
            ProjectileCurve,
            BezierCurve
        }

        [SerializeField] LineType m_LineType = LineType.StraightLine;
        [SerializeField] float m_MaxRaycastDistance = 30f;
        [SerializeField] Transform m_RayOriginTransform;
        // Gives the up direction and ground height of curved lines; world space when unset.
        [SerializeField] Transform m_ReferenceFrame;
        [SerializeField] LayerMask m_RaycastMask = -1;
        [SerializeField] float m_Velocity = 16f;
        [SerializeField] float m_Acceleration = 9.8f;
        [SerializeField] float m_AdditionalGroundHeight = 0.1f;
        [SerializeField] float m_AdditionalFlightTime = 0.5f;
        [SerializeField] float m_EndPointDistance = 30f;
        [SerializeField] float m_EndPointHeight = -10f;
        [SerializeField] float m_ControlPointDistance = 10f;
        [SerializeField] float m_ControlPointHeight = 5f;
        [SerializeField] int m_SampleFrequency = 20;
        /// <summary>Where the ray starts and which way it points; this object's transform unless another is set.</summary>
        public Transform rayOriginTransform
        {
            get => m_RayOriginTransform != null ? m_RayOriginTransform : transform;
            set => m_RayOriginTransform = value;
        }
        public LayerMask raycastMask { get => m_RaycastMask; set => m_RaycastMask = value; }

        /// <summary>Fills linePoints (grown when too small) with the points of the line in world space.</summary>
        public bool GetLinePoints(ref Vector3[] linePoints, out int numPoints)
        {
            var origin = rayOriginTransform;
            Vector3 start = origin.position;
            Vector3 forward = origin.forward;
            Vector3 up = m_ReferenceFrame != null ? m_ReferenceFrame.up : Vector3.up;

            if (m_LineType == LineType.StraightLine)
            {
                Ensure(ref linePoints, 2);
                linePoints[0] = start;
                linePoints[1] = start + forward * m_MaxRaycastDistance;
                numPoints = 2;
                return true;
            }

            int count = Mathf.Max(2, m_SampleFrequency);
            Ensure(ref linePoints, count);
            if (m_LineType == LineType.ProjectileCurve)
            {
                // Flight until the projectile falls below the ground of the reference frame, plus the extra time.
                float groundHeight = (m_ReferenceFrame != null ? Vector3.Dot(m_ReferenceFrame.position, up) : 0f) - m_AdditionalGroundHeight;
                float height = Vector3.Dot(start, up) - groundHeight;
                float upSpeed = Vector3.Dot(forward, up) * m_Velocity;
                float flightTime = 0f;
                if (m_Acceleration > 0f)
                {
                    float discriminant = upSpeed * upSpeed + 2f * m_Acceleration * height;
                    flightTime = discriminant > 0f ? (upSpeed + Mathf.Sqrt(discriminant)) / m_Acceleration : Mathf.Max(0f, 2f * upSpeed / m_Acceleration);
                }
                else if (m_Velocity > 0f)
                {
                    flightTime = m_MaxRaycastDistance / m_Velocity;
                }
                flightTime += m_AdditionalFlightTime;
                for (int i = 0; i < count; i++)
                {
                    float t = flightTime * i / (count - 1);
                    linePoints[i] = start + forward * (m_Velocity * t) - up * (0.5f * m_Acceleration * t * t);
                }
            }
            else
            {
                Vector3 flatForward = Vector3.ProjectOnPlane(forward, up).normalized;
                if (flatForward.sqrMagnitude < 1e-8f) flatForward = forward;
                Vector3 control = start + flatForward * m_ControlPointDistance + up * m_ControlPointHeight;
                Vector3 end = start + flatForward * m_EndPointDistance + up * m_EndPointHeight;
                for (int i = 0; i < count; i++)
                {
                    float t = (float)i / (count - 1);
                    float u = 1f - t;
                    linePoints[i] = u * u * start + 2f * u * t * control + t * t * end;
                }
            }
            numPoints = count;
            return true;
        }

        static void Ensure(ref Vector3[] points, int count)
        {
            if (points == null || points.Length < count) points = new Vector3[count];
        }
    }
}
