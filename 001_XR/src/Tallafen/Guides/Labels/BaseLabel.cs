using System.Collections;
using Solrelia.OpenXR;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.XR.Interaction.Toolkit.UI;

namespace Tallafen.Guides.Labels
{
    /// <summary>
    /// Base for labels that point at a model; they can be dragged with the controller and return to
    /// an offset from their target point.
    /// </summary>
    public abstract class BaseLabel : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        #region " declarations"

        /// <summary>
        /// The different types of labels which are currently available 
        /// </summary>
        public enum LabelType { Standard, CorrectSelection, IncorrectSelection, Shape };

        //Object/MonoBehaviour declarations
        [SerializeField] private GameObject _labelObject;
        [SerializeField] private TMP_Text _labelText;
        [SerializeField] private LineRenderer _lineRenderer;
        [SerializeField] private Canvas _canvas;
        [SerializeField] private Transform _lineAnchor;
        [SerializeField] private Image _canvasBackground;
        [SerializeField] private Image _graphic;
        [SerializeField] private TrackedDeviceGraphicRaycaster _graphicsRaycaster;

        //Property declarations
        public LabelType Type { get; protected set; }
        protected TMP_Text LabelText { get { return _labelText; } }
        protected Canvas Canvas { get { return _canvas; } }
        protected Image CanvasBackground { get { return _canvasBackground; } }
        protected Image Graphic { get { return _graphic; } }
        protected Camera MainCamera { get; private set; }
        protected LineRenderer LineRenderer { get { return _lineRenderer; } }

        /// <summary>
        /// Recomputed each time from the model transform, so the line follows the model if it
        /// moves.
        /// </summary>
        private Vector3 LinePoint { get { return _objectsTransform.TransformPoint(LocalLinePoint); } }

        //Vector3 declarations
        protected Vector3 LocalLinePoint;
        private Vector3 _labelOffset;
        private Vector3 _initialPointerPosition;
        private Vector3 _currentPointerPosition;
        private Vector3 _initialGrabPoint;
        private Vector3 _currentGrabPoint;

        //Script references
        private GestureManager _gestureManager;
        private GazeRayHandler _pointerRayHandler;

        private Transform _objectsTransform;

        //Float declarations
        private float _pointerDistance;

        //Bool declarations
        private bool _interactionActive;
        private bool _hoveredOver;
        private bool _raycasterEnabled;
        
        //Shape Label bools
        protected bool IsShapeLabel;
        protected bool MaintainPositionOnShapeLabel;

        #endregion

        #region " public methods"

        /// <summary>
        /// Set the Label as being active or inactive.  Handles activating/deactivating components when length of active labels is reached 
        /// </summary>
        /// <param name="active">bool determining if this should be active</param>
        public void SetLabelActiveState(bool active)
        {
            if (active)
            {
                //Initial set up of canvas object 
                _canvas.gameObject.SetActive(true);
                _canvas.worldCamera = MainCamera;
                // Only Standard labels join the active list, but all types are removed from it on
                // deactivate.
                _canvas.sortingOrder = 0;

                if (!_raycasterEnabled)
                {
                    // Enabled only once per label, even if the label is activated more than once.
                    StartCoroutine(EnableRaycaster());
                }
                // A new line monitor starts on every activation; earlier ones keep running while
                // enabled is true.
                StartCoroutine(MonitorLinePositions());

                if (Type == LabelType.Standard)
                {
                    LabelManager.Instance.AddToActiveLabels(this);
                }
            }
            else
            {
                _canvas.gameObject.SetActive(false);
                LineRenderer.enabled = false;
                LabelManager.Instance.RemoveFromActiveLabels(this);
            }
        }

        /// <summary>
        /// Destory the Label 
        /// </summary>
        public void DestroyLabel()
        {
            LabelManager.Instance.LabelDestroyed(this);
            Destroy(gameObject);
        }

        /// <summary>
        /// Pointer entryr handler, calls OnPoitnerEnter
        /// </summary>
        /// <param name="a">base event data</param>
        public virtual void PointerEnter(BaseEventData a)
        {
            // Passes null event data; the handlers ignore the argument.
            OnPointerEnter(null);
        }

        /// <summary>
        /// Pointer exit handler, calls OnPointerExit
        /// </summary>
        /// <param name="a">base event data</param>
        public virtual void PointerExit(BaseEventData a)
        {
            OnPointerExit(null);
        }

        /// <summary>
        /// Increase the distance from the centre point of the label
        /// </summary>
        public void IncreaseDistance(Vector3 centre)
        {
           // determine value to increase by in positive
            Vector3 moveDir = (transform.position - centre).normalized;
            // Each call pushes the label 0.25 further from centre, adding up over calls. If the
            // label is at centre, normalized gives zero and nothing moves.
            _labelOffset += moveDir * 0.25f;
        }

        /// <summary>
        /// Process the start of label manipulation via a controller 
        /// </summary>
        private void ProcessLabelManipulationStart()
        {
            _pointerDistance = _pointerRayHandler.Distance;

            // The grab point is the gaze hit, using the ray's distance at the moment of the press.
            _initialGrabPoint = _pointerRayHandler.Origin + (_pointerRayHandler.GazeDirection * _pointerDistance);
            _currentGrabPoint = _initialGrabPoint;

            _initialPointerPosition = _pointerRayHandler.Origin + (_pointerRayHandler.GazeDirection * _pointerDistance);

            _interactionActive = true;
            // Subscribed here and removed in ProcessLabelManipulationEnd or OnDestroy, guarded by
            // _interactionActive.
            _gestureManager.PrimaryControllerGestureHandler.TriggerReleased += ProcessLabelManipulationEnd;
            StartCoroutine(MonitorLabelManipulation());
        }

        /// <summary>
        /// Pointer on enter event occured, if we are not hovered over the label we find the gesture manager and enable the label to be dragged around
        /// </summary>
        public void OnPointerEnter(PointerEventData pointerData)
        {
            //Set the label to be hovered over, if its already hovered over don't assign the call back, resulting in an error
            if (!_hoveredOver)
            {
                // The flag stops double subscription; enter events can repeat without a matching
                // exit.
                _gestureManager.PrimaryControllerGestureHandler.TriggerPressed += ProcessLabelManipulationStart;
                _hoveredOver = true;
            }          
        }

        /// <summary>
        /// Pointer exit event has occured, if we are hovered over the label, the call back to start manipulation is removed from the gesture manager
        /// </summary>
        public void OnPointerExit(PointerEventData pointerData)
        {
            //If we are hovered over remove the callback trigger to start moving the object around, setting the hover flag to false
            if(_hoveredOver)
            {
                _gestureManager.PrimaryControllerGestureHandler.TriggerPressed -= ProcessLabelManipulationStart;
                _hoveredOver = false;
            }            
        }

        public void SetMaintainPositionForShapeLabel(bool isOn)
        {
            MaintainPositionOnShapeLabel = isOn;
        }
        
        #endregion

        #region " protected methods"

        /// <summary>
        /// Set the objects and values which target the initial point which the label points to
        /// </summary>
        /// <param name="linePoint">the point the label object should point to</param>
        /// <param name="relativeTransform">the transform the label should position and scale in relation to</param>
        protected void SetLabelPoints(Vector3 linePoint, Transform relativeTransform, Bounds boundsOfObject, float scale)
        {
            //Convert the line location to be a point local to the object it will be positioned in relation to
            LocalLinePoint = relativeTransform.InverseTransformPoint(linePoint);
            _objectsTransform = relativeTransform;

            //Set initial LabelObject position in world space 
            transform.position = linePoint;

            // find the main camera - the label will always face this position
            MainCamera = Camera.main;

            // Determine where we should move the label object to by moving away from the camera by the bounds/size of the object. Scale distance of label so all are different in position, allows multiple labels to be easily defferentiated 
            Vector3 directionFromCamera = (transform.position - MainCamera.transform.position).normalized;
            // Moves toward the camera by the object's half-diagonal times scale. Example: extents
            // magnitude 0.5 with scale 2 moves it 1 unit.
            transform.position -= directionFromCamera * boundsOfObject.extents.magnitude * scale;
            // Up to 0.1 of random jitter on each axis so labels with the same target do not
            // overlap exactly.
            transform.position += new Vector3(Random.Range(-0.1f, 0.1f), Random.Range(-0.1f, 0.1f), Random.Range(-0.1f, 0.1f)); 

            // apply offset value from label position
            _labelOffset = transform.position - linePoint;

            //Set the origin point of the line, this will stay static
            _lineRenderer.positionCount = 2;
            LineRenderer.sortingOrder = 0;
            _lineRenderer.SetPosition(0, _lineAnchor.position);
            _lineRenderer.SetPosition(1, linePoint);
            // The line starts hidden; nothing shown here turns it on again.
            LineRenderer.enabled = false;
        }

        #endregion

        #region " private methods"

        /// <summary>
        /// Set the label manipulation to the end point, so we no longer follow the gaze controller
        /// </summary>
        private void ProcessLabelManipulationEnd()
        {
            if (_interactionActive)
            {
                _gestureManager.PrimaryControllerGestureHandler.TriggerReleased -= ProcessLabelManipulationEnd;
                _interactionActive = false;
            }
        }

        /// <summary>
        /// When a label is created don't immediately allow to the label to be interacted with, this interval allows the label to be positioned before the callback event to drag the label is enabled
        /// We must use this method and have it as a hover event else we risk missing the initial point to grab it
        /// </summary>
        private IEnumerator EnableRaycaster()
        {
            // Delay before the raycaster is enabled, so hovering (and grabbing) cannot start while
            // the label is being placed.
            yield return new WaitForSeconds(1.5f);
            _graphicsRaycaster.enabled = true;
            _raycasterEnabled = true;
        }

        /// <summary>
        /// When we are wanting to move the label, this find its current position projected out from our gaze and moves it there, should continually run until the interaction is no longer active
        /// </summary>
        private IEnumerator MonitorLabelManipulation()
        {
            while (_interactionActive)
            {
                _currentPointerPosition = _pointerRayHandler.Origin + (_pointerRayHandler.GazeDirection * _pointerDistance);
                // While dragging, the label follows the gaze at the fixed grab distance.
                transform.position = _currentPointerPosition;

                _lineRenderer.SetPosition(0, _lineAnchor.transform.position);
                _lineRenderer.SetPosition(1, LinePoint);

                yield return null;
            }
            // we need to know this offset for when we process the end, that way when the object starts moving after the trigger is let go we want to start moving back to the same position
            _labelOffset = transform.position - LinePoint;
        }

        /// <summary>
        /// Continually move/update the line so it gets moved with the main object as it moves around the scene
        /// </summary>
        private IEnumerator MonitorLinePositions()
        {
            // Checks the component's enabled flag; a disabled component ends the loop and the
            // coroutine stops with the object.
            while (this.enabled)
            {
                _lineRenderer.SetPosition(0, _lineAnchor.position);
                _lineRenderer.SetPosition(1, LinePoint);

                // Shape labels follow their target only when told to keep position; non-shape
                // labels always follow unless being dragged.
                if ((!IsShapeLabel && !_interactionActive) || 
                    (IsShapeLabel && !_interactionActive && MaintainPositionOnShapeLabel))
                {
                    transform.position = LinePoint + _labelOffset;
                }
                yield return null;
            }
        }

        #endregion

        #region " unity methods"

        private void Start()
        {
            _gestureManager = GestureManager.Instance;
            _pointerRayHandler = GazeManager.Instance.PointerRay;
        }

        //Be sure to unsubscribe to callback on object destruction
        private void OnDestroy()
        {
            // Removes both controller subscriptions so the gesture handler does not keep
            // references to a destroyed label.
            if (_hoveredOver)
            {
                _hoveredOver = false;
                _gestureManager.PrimaryControllerGestureHandler.TriggerPressed -= ProcessLabelManipulationStart;
            }

            if (_interactionActive)
            {
                _interactionActive = false;
                _gestureManager.PrimaryControllerGestureHandler.TriggerReleased -= ProcessLabelManipulationEnd;
            }
        }

        #endregion
    }
}
