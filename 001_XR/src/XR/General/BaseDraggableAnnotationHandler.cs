using System.Collections;
using TMPro;
using UnityEngine;

namespace XR.General
{
    //handler for the draggable lables of the distance measurements
    public class BaseDraggableAnnotationHandler : MonoBehaviour
    {
        //offset distance from the annotation line's starting position, default should be Vector3.zero
        protected Vector3 _offsetDistance = Vector3.zero;

        //the label transform
        [SerializeField]
        protected Transform _textCanvas;

        //the line's middle section
        [SerializeField]
        protected Transform _annotationLineMesh;

        //the line's ending section
        [SerializeField]
        protected Transform _annotationLineEndTransform;

        //the line's start section
        [SerializeField]
        protected Transform _annotationLineStartTransform;

        //the node that should be shown until the label starts being dragged around, should be closest headsetting to the current measurement group's attachment node
        [SerializeField]
        private Transform _annotationLineAttachmentNode;

        //should not be included if the pop up should always be visible
        [SerializeField]
        private GameObject _popupElement;

        //the time it will take of being 'hovered over' before any additional popup elements, such as Delete Measurement appear
        [SerializeField][Tooltip("This is the time it will take of being 'hovered over' before any additional popup elements, such as Delete Measurement appear")]
        private float _popupDelayTime = 1f;
        
        //the time it will take of not being 'hovered over' before any additional elements that have popped up to disappear
        [SerializeField][Tooltip("This is the time it will take of not being 'hovered over' before any additional elements that have popped up to disappear")]
        private float _popupClosingDelayTime = 0.5f;

        //default height the text "AboveNode" should be
        public const float LABEL_HEIGHT = 0.01f;

        //default height the text should be above the node
        public const float LABEL_ABOVE_NODE_HEIGHT = 0.075f;
        
        //the remaining time before the pop up should be fully closed from it being activated
        private float _popUpRemainOpenTime = 0.5f;

        //the camera used to base text rotation upon
        private Camera _camera;

        //the remaining time before the pop up should be fully opened from being 'hovered over'
        private float _remainingPopupTime = 1;

        /// <summary>
        /// Set to the label position when a drag starts; subclasses update it while dragging.
        /// </summary>
        protected Vector3 _currentPointerPosition;
        protected bool _interactionActive;
        protected bool _hoveredOver;
        private bool _popupActive;
        /// <summary>
        /// Only stored here; subclasses decide how it blocks dragging.
        /// </summary>
        protected bool _isBlocked = false;

        /// <summary>
        /// Raised every LateUpdate after the label is rotated and before the line is redrawn.
        /// </summary>
        public System.Action DraggableAnnotationUpdated;
        /// <summary>
        /// Having any subscriber changes PopupCountdown from showing _popupElement to raising this
        /// event instead.
        /// </summary>
        public System.Action PopUpActivated;
        public System.Action OnAnnotationRepositioned;

        #region Getters and Setters

        //the starting point of the line; should always be attached to the current node
        public Transform AnnotationLineStart {
            get { return _annotationLineStartTransform; }
        }

        //the text part of the measurement
        public Transform TextCanvas
        {
            get { return _textCanvas; }
        }

        //outside query that can check if the label is currently being hovered over
        public bool IsHoveredOver
        {
            get { return _hoveredOver; }
        }

        //values used by the serializer
        public Vector3 Offset
        {
            get { return _offsetDistance; }
        }

        #endregion

        #region Public Methods 

        //checks if the pop up should be handled
        public void HandlePopUp()
        {
            // The countdown ends by itself once hover ends or the popup becomes active.
            StartCoroutine(PopupCountdown());
        }

        //when the label is moved without being dragged, from the serializer
        public virtual void MoveOffset(Vector3 movementValue, bool userMovement = true)
        {
            // Offsets accumulate, e.g. moving by (0.1,0,0) twice from zero gives (0.2,0,0).
            _offsetDistance += movementValue;
            UpdateAnnotationLine();

            // Serializer moves pass false so they do not raise OnAnnotationRepositioned.
            if (userMovement && OnAnnotationRepositioned != null)
            {
                OnAnnotationRepositioned();
            }
        }

        //moves the label's position based on the current node's location and offset distance
        public void RepositionTextCanvas()
        {
            // The label sits at the line end, nudged up and toward -forward, scaled by the
            // parent's x scale; a parent scale of 2 gives 0.02 up and 0.15 along -forward.
            _textCanvas.position =
                AnnotationLineStart.transform.position +
                _offsetDistance +
                (_textCanvas.up * LABEL_HEIGHT - _textCanvas.forward * LABEL_ABOVE_NODE_HEIGHT) * _textCanvas.parent.lossyScale.x;
        }

        //updates the text's rotation to face the camera
        public void UpdateLabelRotation()
        {
            // LookAt points forward at the camera; the 180 degree turn makes the readable face
            // point at it instead.
            _textCanvas.LookAt(_camera.transform.position);
            _textCanvas.Rotate(_textCanvas.up, 180f, Space.World);
        }

        //activates or deactivates the pop up
        public void SetPopupVisibility(bool visibility)
        {
            _popupActive = visibility;

            if (_popupActive)
            {
                // Each opening restarts the close delay from its full value.
                _popUpRemainOpenTime = _popupClosingDelayTime;
            }

            // Visibility state is tracked even when there is no popup element.
            if (_popupElement != null)
            {
                _popupElement.SetActive(_popupActive);
            }
        }

        //updates the attachment starting node when the node group's position is updated
        public void UpdateAttachmentNodePosition()
        {
            if (_annotationLineAttachmentNode != null)
            {
                _annotationLineAttachmentNode.position = _annotationLineStartTransform.position;
            }
        }

        //sets the blocking state that does not allow dragging
        public void SetDraggableBlockedState(bool blockedState)
        {
            _isBlocked = blockedState;
        }
        #endregion

        #region Protected Methods

        //activates the pop up and starts its countdown if possible
        protected bool EnterHandler()
        {
            // Only the first enter of a hover starts the delay; repeated enters return false
            // without restarting it.
            if (!_hoveredOver)
            {
                _remainingPopupTime = _popupDelayTime;
                _hoveredOver = true;

                if (_popupElement != null)
                {
                    HandlePopUp();
                 }

                return true;
            }
            return false;
        }

        //checks if the hovered over popup is turned on
        protected bool CanExit()
        {
            return _hoveredOver;
        }

        //deactivates the pop up
        protected void ExitHandler()
        {
            // The close countdown only runs while _popupActive is true; otherwise it ends at once.
            _hoveredOver = false;
            StartCoroutine(ClosePopUpCountdown());
        }

        //code for when the draggable annotation is being pressed down on
        protected virtual void ProcessDraggableAnnotationStart()
        {
            _currentPointerPosition = _textCanvas.position;
            _interactionActive = true;
        }

        //code called when the draggable annotation can not be pressed down on or is no longer held down on
        protected bool ProcessDraggableAnnotationEnd()
        {
            // Returns true only on the transition out of a drag, so callers can act once per
            // release.
            if (_interactionActive)
            {
                _interactionActive = false;
                return true;
            }
            else
            {
                return false;
            }
        }

        protected void OnCurrentViewingCameraChanged(Camera newCamera)
        {
            _camera = newCamera;
        }
        #endregion

        #region Overriden Methods

        //checks if the pop up can currently be activated by anything other than its base class properties
        protected virtual bool CanSetPopupVisibility()
        {
            return PopUpActivated == null;
        }

        //allows for checking in a child class if the pop up is currently allowed to be activated
        protected virtual bool CanActivatePopup()
        {
            return true;
        }

        //updates the handler of the draggable annotation while this is active
        protected virtual void DoUpdate()
        {}

        protected virtual void DoLateUpdate()
        { }

        #endregion

        #region Private Methods

        //updates the label line and drag points
        private void UpdateAnnotationLine()
        {
            // The middle and end parts are switched on once the label has moved away; they are
            // never switched off here.
            if (_offsetDistance != Vector3.zero)
            {
                if (!_annotationLineMesh.gameObject.activeSelf)
                {
                    _annotationLineMesh.gameObject.SetActive(true);
                }

                if (!_annotationLineEndTransform.gameObject.activeSelf)
                {
                    _annotationLineEndTransform.gameObject.SetActive(true);
                }
            }

            // The mesh sits at the midpoint, aims along the offset, and its y scale is half the
            // length, e.g. offset (0,0.3,0.4) gives length 0.5, midpoint start+(0,0.15,0.2) and
            // scale y 0.25.
            var lineMid = AnnotationLineStart.transform.position + _offsetDistance / 2f;
            _annotationLineMesh.position = lineMid;
            _annotationLineMesh.up = (lineMid - AnnotationLineStart.transform.position).normalized;
            var localScale = _annotationLineMesh.localScale;
            localScale.y = _offsetDistance.magnitude / 2f;
            _annotationLineMesh.localScale = localScale;


            _annotationLineEndTransform.position = AnnotationLineStart.transform.position + _offsetDistance;
        }

        //controls when the pop up should actually be set to active or say it should be available to now be active
        private IEnumerator PopupCountdown()
        {
            while (_hoveredOver && !_popupActive)
            {
                if (_remainingPopupTime > 0)
                {
                    _remainingPopupTime -= Time.deltaTime;
                    yield return null;
                }
                else
                {
                    // With no PopUpActivated subscribers the own popup is shown, which ends this
                    // loop.
                    if (CanSetPopupVisibility())
                    {
                        SetPopupVisibility(true);
                    }
                    else if (CanActivatePopup())
                    {
                        PopUpActivated();
                    }

                    yield return null;
                }
            }
        }

        //controls when the pop up should be set to inactive when it is no longer being 'hovered over'
        private IEnumerator ClosePopUpCountdown()
        {
            // Hovering again before the delay runs out stops this loop and leaves the popup open.
            while (!IsHoveredOver && _popupActive)
            {
                if (_popUpRemainOpenTime > 0)
                {
                    _popUpRemainOpenTime -= Time.deltaTime;
                    yield return null;
                }
                else
                {
                    // Clearing _popupActive ends the loop, so this branch does not need to yield.
                    SetPopupVisibility(false);
                }
            }
        }

        //mostly designed around dragging functionality
        private void Update()
        {
            // DoUpdate only runs during an active drag.
            if (!_interactionActive)
            {
                return;
            }

            DoUpdate();
        }

        //allows for all offset modifiations and details to be updated out of order and then consolidated in one update that happens after other items have been updated
        private void LateUpdate()
        {
            // Without a line start nothing is laid out, including the DoLateUpdate hook.
            if (AnnotationLineStart == null)
            {
                return;
            }

            UpdateAttachmentNodePosition();
            UpdateLabelRotation();
            
            if (DraggableAnnotationUpdated != null)
            {
                DraggableAnnotationUpdated();
            }

            // A label with no offset keeps its line hidden and is not redrawn.
            if (_offsetDistance != Vector3.zero)
            {
                UpdateAnnotationLine();
            }

            // Runs last so subclasses see this frame's rotation, attachment node and line.
            DoLateUpdate();
        }
        #endregion
    }
}
