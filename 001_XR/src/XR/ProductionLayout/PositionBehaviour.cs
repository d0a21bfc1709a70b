/*
 * Shows a bounding box around the first scenery object while the primary controller trigger is
 * held, listening for trigger press and release only between StartPositioning and StopPositioning.
 * A press picks the scenery and starts a coroutine that checks _isPositioning every frame. A
 * release or StopPositioning clears that flag, so the coroutine hides the box and ends.
 * _gestureManager is only set in Start, so Start has to run before StartPositioning.
 */
using System.Collections;
using Solrelia.OpenXR;
using UnityEngine;

namespace XR.ProductionLayout {
    // Functionality for moving the scenery at runtime based on gestures

    public class PositionBehaviour : MonoBehaviour {
        [SerializeField]
        private Material boxMaterial;
        // Member variables
        private Transform _camera;
        private GestureManager _gestureManager;

        /// <summary>
        /// _hasEvents stops the handlers from being added twice and lets OnDestroy remove them only
        /// when they are attached.
        /// </summary>
        private bool _hasEvents = false;
        private bool _isPositioning = false;
        private GameObject _sceneryObject;

        public void StartPositioning() {
            if (!_hasEvents) {
                _hasEvents = true;
                _gestureManager.PrimaryControllerGestureHandler.TriggerPressed += BeginPositioning;
                _gestureManager.PrimaryControllerGestureHandler.TriggerReleased += EndPositioning;
            }
        }

        public void StopPositioning() {
            if (_hasEvents) {
                _hasEvents = false;
                _gestureManager.PrimaryControllerGestureHandler.TriggerPressed -= BeginPositioning;
                _gestureManager.PrimaryControllerGestureHandler.TriggerReleased -= EndPositioning;
            }

            // Runs even when the handlers were never added, so a positioning run that is in
            // progress still ends.
            EndPositioning();
        }

        private void BeginPositioning() {
            _sceneryObject = BaseComponentManagerBase.Instance.FirstScenery;
            if (_sceneryObject != null) {
                _isPositioning = true;
                // Each press starts its own coroutine; a press when there is no scenery leaves the
                // flag unchanged and shows no box.
                StartCoroutine(MonitorPositioning());
            }
        }

        private void EndPositioning() {
            _isPositioning = false;
        }

        private IEnumerator MonitorPositioning() {
            var worldScale = BaseComponentManagerBase.Instance.WorldScale;
            var sceneryComponent = _sceneryObject.GetComponent<ComponentInstance>();
            sceneryComponent.ShowBoundingBox(boxMaterial);

            var lastPos = sceneryComponent.WorldBottomLeftCorner();

            var cameraTransform = _camera.transform;
            var lastCameraForward = cameraTransform.position + new Vector3(cameraTransform.forward.x, 0, cameraTransform.forward.z).normalized;
            lastCameraForward.y = 0f;
            _sceneryObject.transform.position = lastPos;

            // Checks once per frame; the box stays visible until EndPositioning clears the flag.
            while (_isPositioning == true) {
                yield return null;
            }

            sceneryComponent.HideBoundingBox();
        }

        private void OnDestroy() {
            if (_hasEvents) {
                _gestureManager.PrimaryControllerGestureHandler.TriggerPressed -= BeginPositioning;
                _gestureManager.PrimaryControllerGestureHandler.TriggerReleased -= EndPositioning;
            }
        }

        // Use this for initialization
        private void Start() {
            _gestureManager = GestureManager.Instance;
            _camera = Camera.main.transform;
        }
    }
}
