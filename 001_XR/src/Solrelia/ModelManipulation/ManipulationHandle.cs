/*
 * Acts as one grabbable handle of a model-manipulation gizmo and reports grabs to a shared
 * ManipulationHandler. Gaze entry scales the visuals up, swaps in the highlight material and shows
 * a tooltip. Gaze exit reverts these, unless the handle was marked as the one being interacted
 * with. A select starts a manipulation and subscribes to the primary controller's trigger release,
 * whose handler unsubscribes and ends it. Constraints decide which handles are shown, and the
 * handler can remove control or lock interaction so that gaze changes are ignored.
 */
using Solrelia.OpenXR;
using UnityEngine;
using XR.General;

namespace Solrelia.ModelManipulation
{
    public class ManipulationHandle : MonoBehaviour, ISelectionHandler, IGazeEnterExitHandler
    {
        /// <summary>
        /// When constraints are non-null, None matches no case in HandleCurrentConstraints and
        /// keeps its current active state.
        /// </summary>
        public enum HandleType 
        {
            None,
            FreeRotate,
            RotateX,
            RotateY,
            RotateZ,
            Position,
            OrthPositionX,
            OrthPositionY,
            OrthPositionZ,
            Scale,
            Sectioning
        }

        [SerializeField]
        private ManipulationHandler _manipulationHandler;

        [SerializeField]
        private Transform _handleVisualsTransform;

        [SerializeField]
        private MeshRenderer _handleMeshRenderer;

        [SerializeField]
        private HandleType _handleType;

        [SerializeField]
        private int _handleIndex;

        [SerializeField]
        private Material _defaultMaterial;

        [SerializeField]
        private Material _highlightMaterial;

        [SerializeField]
        private Vector3 _inactiveHandlerSize = Vector3.one;

        [SerializeField]
        private Vector3 _activeHandlerSize = Vector3.one;

        [Tooltip("Tooltip Message")]
        [SerializeField]
        private string _tooltipMessage = string.Empty;

        /// <summary>
        /// Starts true; while it is false, every select and gaze event is ignored.
        /// </summary>
        private bool _isControlling = true;

        /// <summary>
        /// Set from the move constraint; it blocks grabbing the Position handle without hiding it.
        /// </summary>
        private bool _preventFreePositionGrab;

        /// <summary>
        /// True between a gaze enter and a gaze exit that reverts the handle; it tells
        /// SetInteractionLockedState that a highlight may need clearing.
        /// </summary>
        private bool _focusedHandle;

        /// <summary>
        /// When true, gaze exit still hides the tooltip but keeps the highlight, the scale and the
        /// focused flag.
        /// </summary>
        private bool _interactedHandle;

        private bool _interactionLocked;

        public void OnSelect(IGazeRay rayHandler = null)
        {
            if (!_isControlling)
            {
                return;
            }

            if (_handleType == HandleType.Position && _preventFreePositionGrab)
            {
                return;
            }

            _manipulationHandler.HandleManipulationBegun(_handleType, this);
            // This subscription is what ends the manipulation: HandleSelectionEnded removes it
            // again on the next trigger release.
            GestureManager.Instance.PrimaryControllerGestureHandler.TriggerReleased += HandleSelectionEnded;
        }

        public void OnGazeEnter(IGazeRay gazeRayHandler)
        {
            if (!_isControlling || _interactionLocked)
            {
                return;
            }

            if (_handleVisualsTransform != null)
            {
                _handleVisualsTransform.localScale = _activeHandlerSize;
            }

            // Unlike the visuals transform, the mesh renderer has no null check, so it must be
            // assigned.
            _handleMeshRenderer.material = _highlightMaterial;

            GazeManager.Instance.GetCorrectGazeRayTooltipHandler(gazeRayHandler).
                ShowTooltip(GazeRayTooltipHandler.GazeRayTooltipType.Close, _tooltipMessage, true);
            _focusedHandle = true;
        }

        public void OnGazeExit(IGazeRay gazeRayHandler)
        {
            if (!_isControlling || _interactionLocked)
            {
                return;
            }

            if (!_interactedHandle)
            {
                if (_handleVisualsTransform != null)
                {
                    _handleVisualsTransform.localScale = _inactiveHandlerSize;
                }

                _handleMeshRenderer.material = _defaultMaterial;
                _focusedHandle = false;
            }

            GazeManager.Instance.GetCorrectGazeRayTooltipHandler(gazeRayHandler).HideTooltip(GazeRayTooltipHandler.GazeRayTooltipType.Close);
        }

        public string GetName()
        {
            return name;
        }

        /// <summary>
        /// Most cases hide the handle when its axis is locked, while Scale and Sectioning show only
        /// when the constraint grants that ability.
        /// </summary>
        public void HandleCurrentConstraints(TransformConstraints constraints)
        {
            // Can interact with all handles - if no constraints are present
            if (constraints == null)
            {
                gameObject.SetActive(true);
                return;
            }

            switch(_handleType)
            {
                case HandleType.FreeRotate:
                    gameObject.SetActive(!constraints.HasRConstraint);
                    break;
                case HandleType.RotateX:
                    gameObject.SetActive(!constraints.LockRotationInX);
                    break;
                case HandleType.RotateY:
                    gameObject.SetActive(!constraints.LockRotationInY);
                    break;
                case HandleType.RotateZ:
                    gameObject.SetActive(!constraints.LockRotationInZ);
                    break;
                case HandleType.Position:
                    // We can't do a display visibility check on this handle, as it could hide the bounding box as a whole.
                    _preventFreePositionGrab = constraints.HasMConstraint;
                    break;
                case HandleType.OrthPositionX:
                    gameObject.SetActive(!constraints.LockManipulationInX);
                    break;
                case HandleType.OrthPositionY:
                    gameObject.SetActive(!constraints.LockManipulationInY);
                    break;
                case HandleType.OrthPositionZ:
                    gameObject.SetActive(!constraints.LockManipulationInZ);
                    break;
                case HandleType.Scale:
                    gameObject.SetActive(constraints.CanScale);
                    break;
                case HandleType.Sectioning:
                    gameObject.SetActive(constraints.CanSection);
                    break; 
            }
        }

        public int GetHandleIndex()
        {
            return _handleIndex;
        }

        public void SetControlLevel(bool isInControl)
        {
            _isControlling = isInControl;
        }

        public void SetInteractionLockedState(bool interactionLocked, bool interactedHandle = false)
        {
            _interactionLocked = interactionLocked;
            _interactedHandle = interactedHandle;
            if (_focusedHandle)
            {
                // When locking, OnGazeExit returns at once because _interactionLocked is already
                // set. So this reverts the highlight only when unlocking with interactedHandle
                // false and control held; for example, unlocking after a drag returns the scale
                // and material to their inactive values.
                OnGazeExit(GazeManager.Instance.PointerRay);
            }
        }

        private void HandleSelectionEnded()
        {
            GestureManager.Instance.PrimaryControllerGestureHandler.TriggerReleased -= HandleSelectionEnded;
            // Unsubscribing first keeps later trigger releases from ending a manipulation again.
            _manipulationHandler.HandleManipulationEnded();
        }
    }
}
