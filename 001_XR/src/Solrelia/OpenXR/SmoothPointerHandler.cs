/*
 * Makes a pointer transform trail a followed transform, which is the target transform by default
 * and can be switched with MoveRayOrigin. It also draws a Bezier curve from the followed transform
 * to RayEndPosition. Update moves and turns the pointer while it is active. UpdateCurvePointer
 * rebuilds the curve on Application.onBeforeRender, and it is subscribed only while the component
 * is enabled. Awake needs a SolreliaControllerHandler on the same object and applies the starting
 * active state.
 */
using System;
using UnityEngine;

namespace Solrelia.OpenXR
{
    public class SmoothPointerHandler : MonoBehaviour
    {
        [SerializeField] private Transform _pointerTransform;
        [SerializeField] private Transform _pointerTargetTransform;
        [SerializeField] private BezierCurvePath _bezierCurvePath;
        [SerializeField] private bool _pointerStartsActive;

        private PointerSmoothingSettings _currentSmoothingParameters;
        /// <summary>
        /// End point of the curve; it is read only when the curve is rebuilt.
        /// </summary>
        private Vector3 _rayEndPosition = Vector3.one;

        private Transform _transformToFollow;

        private bool _pointerActive;

        public bool PointerActive => _pointerActive;

        // Used to receive notifications when the pointer active status is changed
        public Action<bool> OnPointerActiveStatusChanged;

        public Vector3 RayEndPosition {
            get => _rayEndPosition;
            set => _rayEndPosition = value;
        }

        public Transform RayOrigin => _transformToFollow;

        public void SetPointerSmoothingSetting(PointerSmoothingSettings newSmoothingSettings)
        {
            _currentSmoothingParameters = newSmoothingSettings;
        }

        /// <summary>
        /// Both the pointer movement and the curve origin follow this transform until
        /// ResetRayOrigin is called.
        /// </summary>
        public void MoveRayOrigin(Transform follow)
        {
            Debug.Log("MoveRayOrigin: " + follow.name);
            _transformToFollow = follow;
        }

        public void ResetRayOrigin()
        {
            _transformToFollow = _pointerTargetTransform;
        }

        public void SetPointerVisible(bool visible)
        {
            _bezierCurvePath.SetUseTransparentMaterial(!visible);
        }

        public void SetPointerMat(Material mat)
        {
            _bezierCurvePath.SetPointerMat(mat);
        }

        /// <summary>
        /// Shows or hides the curve and notifies listeners on every call, even when the state is
        /// unchanged.
        /// </summary>
        public void SetPointerActive(bool active)
        {
            _pointerActive = active;
            _bezierCurvePath.SetPointerVisibility(active);
            if (OnPointerActiveStatusChanged != null) {
                OnPointerActiveStatusChanged(active);
            }
        }

        /// <summary>
        /// Moves a fraction of the gap equal to the distance divided by PositionSmoothing, clamped
        /// to 1. With PositionSmoothing 0.1, a 0.02 gap closes by 20% this frame, and any gap of
        /// 0.1 or more closes at once. Small jitter is damped and large moves are not delayed.
        /// </summary>
        private void FollowPosition()
        {
            Vector3 currentPosition = _pointerTransform.position;
            Vector3 targetPosition = _transformToFollow.position;
            Vector3 newPosition;

            if (_currentSmoothingParameters.UseSmoothing) {
                float fractionalDistance = Mathf.Clamp01(Vector3.Distance(currentPosition, targetPosition) / _currentSmoothingParameters.PositionSmoothing);
                newPosition = Vector3.Lerp(currentPosition, targetPosition, fractionalDistance);
            }
            else {
                newPosition = targetPosition;
            }

            _pointerTransform.transform.position = newPosition;
        }

        /// <summary>
        /// Uses the same rule by angle. With RotationSmoothing 10, a 2-degree difference closes by
        /// 20%, and 10 degrees or more snaps.
        /// </summary>
        private void FollowRotation()
        {
            Quaternion currentRotation = _pointerTransform.rotation;
            Quaternion targetRotation = _transformToFollow.rotation;
            Quaternion newRotation;

            if (_currentSmoothingParameters.UseSmoothing) {
                float fractionalAngle = Mathf.Clamp01(Quaternion.Angle(currentRotation, targetRotation) / _currentSmoothingParameters.RotationSmoothing);
                newRotation = Quaternion.Lerp(currentRotation, targetRotation, fractionalAngle);
            }
            else {
                newRotation = targetRotation;
            }

            _pointerTransform.transform.rotation = newRotation;
        }

        /// <summary>
        /// Runs just before rendering, so the curve uses the latest pose of the followed transform
        /// rather than the smoothed pointer.
        /// </summary>
        private void UpdateCurvePointer()
        {
            if (_pointerActive) {
                _bezierCurvePath.RecalculateCurve(_transformToFollow.position, _transformToFollow.forward, _rayEndPosition);
            }
        }

        /// <summary>
        /// Sets the curve's controller priority from the handler before building the path. It then
        /// applies the starting state through SetPointerActive so that listeners and curve
        /// visibility match.
        /// </summary>
        private void Awake()
        {
            _transformToFollow = _pointerTargetTransform;
            // This object requires a SolreliaControllerHandler component.
            _bezierCurvePath.AttachedControllerPriority = gameObject.GetComponent<SolreliaControllerHandler>().ControllerPriority;
            _bezierCurvePath.InstantiatePath();
            _pointerActive = _pointerStartsActive;
            SetPointerActive(_pointerActive);
        }

        void OnEnable()
        {
            Application.onBeforeRender += UpdateCurvePointer;
        }

        void OnDisable()
        {
            Application.onBeforeRender -= UpdateCurvePointer;
        }

        void Update()
        {
            if (_pointerActive) {
                FollowPosition();
                FollowRotation();
            }
        }
    }
}
