/*
 * Lets the user drag alignable models with the controller and snap their faces onto nearby
 * surfaces. Once EnabledAlignment subscribes to the trigger and grip events, a per-frame hover
 * loop resolves the AlignableObject under the pointer and its parent GameObject. A trigger press
 * then starts MonitorGrab, which moves that parent with a tracking point on the controller and
 * applies touchpad push, pull and 90-degree turns. Each frame it keeps already aligned faces on
 * their surfaces and raycasts the free faces to show rulers and a snap indicator. On release it
 * snaps to the nearest surface found and records that face as aligned. _isGripping is shared
 * state: it pauses hover updates while set and ends the grab loop when cleared, and Start must run
 * before EnabledAlignment because it fetches the managers.
 */
using System.Collections;
using System.Collections.Generic;
using Solrelia.OpenXR;
using XR.MultiUserClient;
using XR.ProductionLayout;
using XR.UndoRedo;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.XR;
using UnityEngine.XR;

namespace Solrelia.Alignment
{
    /// <summary>
    /// Responsible for all behaviour around aligning models to each other and surfaces.
    /// </summary>
    public class AlignmentBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Placed at the nearest free-face hit within snapping distance, sized from the dragged
        /// model's bounds, and hidden otherwise and whenever a grab ends.
        /// </summary>
        [SerializeField]
        private GameObject alignmentIndicator;

        /// <summary>
        /// Layers that every alignment raycast in MonitorGrab can hit.
        /// </summary>
        [SerializeField]
        private LayerMask alignmentLayerMask;

        /// <summary>
        /// Fetched in Start; when present, each grab asks it to auto-dimension every alignment
        /// distance ruler of the grabbed instance.
        /// </summary>
        private ILayoutActionListener _actionListener;

        private const float smallPositionOffset = 0.001f;
        private const float surfaceCheckTolerance = 0.005f;
        private const float SnapPercent = 0.25f;
        private const float MinSnapDistance = 0.2f;
        private const float MaxSnapDistance = 2f;
        private const float surfaceUnsnapDistance = 0.5f;
        /// <summary>
        /// Multiplies a held touchpad push and sets the turn rate: 4 per second finishes a
        /// 90-degree turn in 0.25 s.
        /// </summary>
        private const float rotateSpeed = 4f;

        private readonly Stack<ComponentInstance> _sceneryStack = new Stack<ComponentInstance>();
        private readonly Dictionary<ComponentInstance, ComponentInstance[]> _assemblyNodes = new Dictionary<ComponentInstance, ComponentInstance[]>();

        private GestureManager _gestureManager;
        private ComponentManager _compManager;

        /// <summary>
        /// Child of the primary controller, created in Start; the dragged object copies this
        /// point's movement since the grab began, so moving the controller or pushing the point
        /// along the gaze moves the object.
        /// </summary>
        private Transform _trackingPoint;
        private ComponentInstance _grabbedInstance;
        private GazeRayHandler _pointerRayHandler;

        /// <summary>
        /// When false, trigger and grip presses start no grab, but the event subscriptions stay in
        /// place.
        /// </summary>
        private bool _isActive = true;

        /// <summary>
        /// Set by ActivateGrab and cleared by StopGripping; MonitorGrab loops while it is true, and
        /// MonitorAlignHover skips hover updates meanwhile.
        /// </summary>
        private bool _isGripping;
        /// <summary>
        /// Degrees (±90) requested by TouchDownHandler, consumed and reset to 0 by the next grab
        /// frame.
        /// </summary>
        private int _rotateAmount;
        /// <summary>
        /// Speed along the gaze set by TouchHandler, applied once as distance per second by the
        /// next grab frame and then zeroed.
        /// </summary>
        private float _pushAmount;

        /// <summary>
        /// _hasEvents is true while the trigger and grip handlers are subscribed, and the hover
        /// loop ends after the frame where it turns false; while _isSceneryAssy is true, turn
        /// requests are dropped.
        /// </summary>
        private bool _hasEvents, _isSceneryAssy;

        /// <summary>
        /// The previously focused game object of an alignable surface.
        /// </summary>
        private GameObject _focusedObject;

        /// <summary>
        /// Maximum length of each per-face raycast during a grab.
        /// </summary>
        private float _alignmentRayLength = 0.5f;
        /// <summary>
        /// Aligned faces whose surface lies within this distance are pulled onto it; a free face
        /// hit closer than this shows the indicator and is snapped on release.
        /// </summary>
        private float _snappingDistance = 0.2f;

        /// <summary>
        /// Fetched in Start; enabled at grab start with the grabbed object excluded, and disabled
        /// when focus changes or the grab ends.
        /// </summary>
        private AlignmentSnappingManager _alignmentSnappingManager;

        private AlignableObject _currentAligningObject;
        /// <summary>
        /// Parent of the AlignableObject's transform; this object is what is moved and what carries
        /// the ComponentInstance.
        /// </summary>
        private GameObject _currentAligningObjectGO;
        /// <summary>
        /// Taken from the last grabbed model and kept after release, so its rulers stay visible
        /// until the next grab or DisableAlignment.
        /// </summary>
        private ModelRulerManager _currentModelRulerManager;
        /// <summary>
        /// When true, every grab frame rounds the world position to the nearest 0.1 on each axis,
        /// e.g. x 1.234 becomes 12 tenths, which is 1.2, and -0.37 becomes -0.4.
        /// </summary>
        public bool IncrementalMove { get; set; } = false;


        /// <summary>
        /// Sets whether aligning is active; stops gripping when it is deactivated.
        /// </summary>
        public void SetActiveState(bool isActive)
        {
            _isActive = isActive;
            if(!isActive && _isGripping)
            {
                StopGripping();
            }
        }

        /// <summary>
        /// Adds events for aligning if they have not been added yet.
        /// </summary>
        public void EnabledAlignment()
        {
            // The guard prevents double subscription and a second hover coroutine; both the
            // trigger release and the grip release end a grab.
            if (!_hasEvents)
            {
                _hasEvents = true;
                _gestureManager.PrimaryControllerGestureHandler.TriggerPressed += StartGripping;
                _gestureManager.PrimaryControllerGestureHandler.TriggerReleased += StopGripping;
                _gestureManager.PrimaryControllerGestureHandler.GripPressed += StartGrabbing;
                _gestureManager.PrimaryControllerGestureHandler.GripReleased += StopGripping;
                StartCoroutine(MonitorAlignHover());
            }
        }

        /// <summary>
        /// Removes events specific to aligning.
        /// </summary>
        public void DisableAlignment()
        {
            if (_hasEvents)
            {
                _hasEvents = false;
                _gestureManager.PrimaryControllerGestureHandler.TriggerPressed -= StartGripping;
                _gestureManager.PrimaryControllerGestureHandler.TriggerReleased -= StopGripping;
                _gestureManager.PrimaryControllerGestureHandler.GripPressed -= StartGrabbing;
                _gestureManager.PrimaryControllerGestureHandler.GripReleased -= StopGripping;

                // Hides the rulers left visible by the last grab.
                if (_currentModelRulerManager != null)
                {
                    _currentModelRulerManager.DisableRulers();
                }
            }

            // Sits outside the guard, so a running grab ends even if events were already removed;
            // MonitorGrab then finishes its release snapping on its next frame.
            if (_isGripping)
            {
                StopGripping();
            }
        }

        /// <summary>
        /// Starts aligning when the trigger is pressed.
        /// </summary>
        private void StartGripping()
        {
            if(_isActive)
                ActivateGrab(false);
        }

        /// <summary>
        /// Grip press: same guard as the trigger, but passes true so ActivateGrab starts
        /// MonitorTraditionalGrab instead of MonitorGrab.
        /// </summary>
        private void StartGrabbing()
        {
            if (_isActive)
                ActivateGrab(true);
        }

        /// <summary>
        /// Stops aligning.
        /// </summary>
        private void StopGripping()
        {
            // Only clears the flag; MonitorGrab sees it on its next frame and performs the
            // snapping and cleanup there.
            if (_isGripping)
            {
                _isGripping = false;
            }
        }

        /// <summary>
        /// Needs a hovered alignable object and no grab in progress; the flag is set before the
        /// coroutine starts, so a second press cannot start another grab.
        /// </summary>
        private void ActivateGrab(bool isTraditionalGrab)
        {
            if (_currentAligningObject != null && !_isGripping)
            { 
                _isGripping = true;
                if(_currentAligningObject != null)
                    StartCoroutine(isTraditionalGrab ? MonitorTraditionalGrab() : MonitorGrab());
            }
        }

        /// <summary>
        /// Called everytime there is a change in the touch pad value; pushes or pulls the object when on the up or down axis respectively.
        /// </summary>
        /// <param name="padValue"></param>
        private void TouchHandler(Vector2 padValue)
        {
            //If up on the touch pad, activate push
            if (padValue.y > 0.1f && padValue.y > 0.1f + Mathf.Abs(padValue.x))
            {
                // A 0.1 dead zone plus a cone test means only presses where y exceeds 0.1 + |x|
                // count; e.g. pad (0.2, 0.6) gives 0.6 > 0.3, so push is 0.5, or 2.0 while the
                // touchpad is held.
                _pushAmount = padValue.y - 0.1f;
                if (_gestureManager.PrimaryControllerGestureHandler.IsTouchpadHeld)
                {
                    _pushAmount *= rotateSpeed; //faster movement on amount held
                }
            }
            //If down on the touch pad, activate pull
            else if (padValue.y < 0.1f && padValue.y < -0.1f - Mathf.Abs(padValue.x))
            {
                // Pull mirrors push, and the value stays negative: y = -0.6 gives -0.5, moving the
                // tracking point back toward the controller; input in neither cone leaves
                // _pushAmount as it is.
                _pushAmount = padValue.y + 0.1f;
                if (_gestureManager.PrimaryControllerGestureHandler.IsTouchpadHeld)
                {
                    _pushAmount *= rotateSpeed; //faster movement on amount held
                }
            }
        }

        /// <summary>
        /// Called everytime the touch pad is pressed; if the input is on the left or rght axis, rotates the object -90 or 90 degrees respectively.
        /// </summary>
        private void TouchDownHandler()
        {
            // Subscribed only while MonitorGrab runs, so a hovered object is set; up and down
            // presses are ignored here because TouchHandler handles them.
            if (_currentAligningObject.Rotateable())
            {
                var pos = _gestureManager.PrimaryControllerGestureHandler.TouchPadValue;
                //If is is right on the touch pad, rotate right
                if (pos.x > 0.1f && pos.x > 0.1f + Mathf.Abs(pos.y))
                {
                    // Right gives -90 about the object's own up axis (counter-clockwise seen from
                    // above), as the other grab behaviours turn.
                    _rotateAmount = -90;
                }
                //If is is left on the touch pad, rotate left.
                else if (pos.x < 0.1f && pos.x < -0.1f - Mathf.Abs(pos.y))
                {
                    // Same cone test on the x axis: a left press must pass x < -0.1 - |y|.
                    _rotateAmount = 90;
                }
            }
        }

        /// <summary>
        /// Monitors for an alignable object for aligning upon hover with the distance rulers.
        /// </summary>
        private IEnumerator MonitorAlignHover()
        {
            // Runs once per frame while _hasEvents stays true.
            do
            {
                // skip if the handle is being grabbed
                if (!_isGripping)
                {
                    GameObject focusedObject = null;
                    // When the user starts to navigate and disable things, clear the objects in focus.
                    if (_gestureManager.IsNavigating)
                    {
                        // Dropping focus during navigation also turns plane collisions off, so
                        // nothing stays set up for snapping while the user moves.
                        if (_focusedObject != null)
                        {
                            if (_currentAligningObject != null)
                            {
                                _alignmentSnappingManager.DisableAlignment();
                                _currentAligningObject = null;
                                _currentAligningObjectGO = null;
                            }
                            _focusedObject = null;
                            focusedObject = null;
                        }

                        // Wait to monitor hover until the user has finished navigating.
                        yield return new WaitWhile(() => _gestureManager.IsNavigating);
                    }
                    focusedObject = _pointerRayHandler.FocusedObject;
                    // A change of focus releases the current alignable and its plane collisions
                    // before the new focus is resolved below.
                    if ((focusedObject != _focusedObject) && _currentAligningObject != null)
                    {
                        _alignmentSnappingManager.DisableAlignment();
                        _currentAligningObject = null;
                        _currentAligningObjectGO = null;
                    }

                    if (focusedObject != null)
                    {
                        //Check if there is an alignable component
                        if (focusedObject != _focusedObject)
                        {
                            _currentAligningObject = focusedObject.GetComponentInParent<AlignableObject>();
                            if (_currentAligningObject != null)
                            {
                                // The moved object is the AlignableObject's parent, so that parent
                                // must carry the ComponentInstance that MonitorGrab reads.
                                _currentAligningObjectGO = _currentAligningObject.transform.parent.gameObject;
                            }
                        }
                    }
                    else
                    {
                        _currentAligningObject = null;
                        _currentAligningObjectGO = null;
                    }

                    // Remembered for the next frame's change test.
                    _focusedObject = focusedObject;
                }

                yield return null;
            } while (_hasEvents);
        }

        private IEnumerator MonitorTraditionalGrab()
        {
            yield return null;
        }


        /// <summary>
        /// Monitors the grip action while aligning.
        /// </summary>
        private IEnumerator MonitorGrab()
        {
            // Uses the ComponentInstance on the moved parent for tracking, undo and
            // auto-dimension.
            _grabbedInstance = _currentAligningObjectGO.GetComponent<ComponentInstance>();
            var startInstanceRot = _currentAligningObjectGO.transform.rotation;
            // Together with trackStart this defines the drag: position = startPosition + (tracking
            // point − trackStart); e.g. start (1,0,2) with the point moving from (0,1,0.5) to
            // (0.3,1,0.5) places the object at (1.3,0,2).
            var startPosition = _currentAligningObjectGO.transform.position;
            var startRotation = Quaternion.identity;
            var endRotation = Quaternion.identity;
            float timeValue = 0;
            bool isRotating = false;

            // Hides the previous model's rulers before this model's ruler manager replaces it.
            if (_currentModelRulerManager != null)
            {
                _currentModelRulerManager.DisableRulers();
            }

            _currentModelRulerManager = _currentAligningObject.gameObject.GetComponent<ModelRulerManager>();

            // Navigation is off for the whole grab so the controller only drags; it is re-enabled
            // in the cleanup after the loop.
            _gestureManager.SetNavigationEnabled(false);

            _gestureManager.PrimaryControllerGestureHandler.TouchPressed += TouchDownHandler;
            _gestureManager.PrimaryControllerGestureHandler.TouchValueChanged += TouchHandler;

            // The tracking point starts where the pointer ray hits, so the object keeps its offset
            // to that point rather than to the controller.
            _trackingPoint.position = _pointerRayHandler.Position;
            var trackStart = _trackingPoint.position;

            if (BaseNetworkClientMain.Instance)
            {
                _grabbedInstance.SetTracking(true);
            }
            // Fixes the ray length to the grab point so the pointer visibly ends there.
            _pointerRayHandler.SetPointerLength((_trackingPoint.position - _pointerRayHandler.Origin).magnitude);

            // Turns on plane collision of every other registered alignable so the side rays below
            // can hit them.
            _alignmentSnappingManager.EnableAlignment(_currentAligningObject.gameObject);
            bool isAlignmentSnapLocated = false;
            AlignmentDirection bestAlignmentDirection = AlignmentDirection.None;
            const float tolerance = 0.01f;
            var align = _currentAligningObject.GetAlignedSides();
            // Drop aligned sides that no longer touch a surface.
            if (_currentAligningObject.CurrentlyAligned())
            {
                for (int i = 0; i < align.Length; i++)
                {
                    if (align[i])
                    {
                        var ray = _currentAligningObject.GetRay(i);
                        RaycastHit hitInfo;
                        if (!Physics.Raycast(ray.Position - (ray.Direction * (2 * tolerance)), ray.Direction,
                            out hitInfo, tolerance * 4, alignmentLayerMask))
                        {
                            _currentAligningObject.RemoveAlignedSide(i);
                            align[i] = false;
                        }
                    }
                }
            }

            // Captures the local pose before any movement, so undo returns the model to where it
            // was when grabbed; the action is also sent over the network when a listener exists.
            var moveAction = new MoveAction(_grabbedInstance.InstanceId,
                _currentAligningObjectGO.transform.localPosition, _currentAligningObjectGO.transform.localRotation);
            UndoManager.Instance.Add(moveAction);
            if (ApplicationManager.Instance.UndoActionListener != null)
                moveAction.NetworkUndoAction(ApplicationManager.Instance.UndoActionListener);

            if (_actionListener != null)
            {
                var alignmentDistanceRulers = _currentModelRulerManager.GetAlignmentDistanceRulers();
                for(int i = 0; i < alignmentDistanceRulers.Length; i++)
                {
                    // Auto dimension everytime a component is moved
                    _actionListener.AutoDimension(_grabbedInstance.InstanceId, i, false, Vector3.zero, Vector3.zero);
                }
            }
            // World-size estimate: renderer bounds scaled by the x component of lossy scale; its
            // magnitude later sizes the indicator.
            var bounds = _currentAligningObject.GetMeshNodeViewModel().RendererBounds.size *
                         _currentAligningObject.gameObject.transform.lossyScale.x;

            RaycastHit bestRay = new RaycastHit();
            RayStruct[] rays = new RayStruct[6];
            // Reset to 1 each frame; because rays are at most 0.5 long, any hit beats it.
            float snapDistance = 1;
            while (_isGripping)
            {
                //Consume Input, if push pull
                if (_pushAmount != 0)
                {
                    // E.g. push 2 with deltaTime 0.02 moves the point 0.04 along the gaze; the ray
                    // length follows so it still ends at the point.
                    _trackingPoint.position += _pointerRayHandler.GazeDirection * (_pushAmount * Time.deltaTime);
                    _pointerRayHandler.SetPointerLength((_trackingPoint.position - _pointerRayHandler.Origin).magnitude);
                    _pushAmount = 0;
                }

                // The position is recomputed from the start pose every frame, so snap nudges and
                // rounding applied later in a frame do not build up across frames.
                _currentAligningObjectGO.transform.position = startPosition
                                                              + _trackingPoint.position
                                                              - trackStart;

                if (_rotateAmount != 0)
                {
                    // A request is ignored while a turn is still animating or for scenery
                    // assemblies, and it is cleared either way.
                    if (!_isSceneryAssy && !isRotating)
                    {
                        startRotation = _currentAligningObjectGO.transform.rotation;
                        timeValue = 0;
                        isRotating = true;
                        // The target is the current world rotation turned about the object's own
                        // up axis.
                        endRotation = Quaternion.AngleAxis(_rotateAmount, _currentAligningObjectGO.transform.up) *
                                            startRotation;
                    }
                    _rotateAmount = 0;
                }

                if (isRotating)
                {
                    // t grows by 4 per second, about 0.067 per frame at 60 fps, so a turn takes
                    // about 15 frames; Quaternion.Lerp clamps t at 1.
                    timeValue += Time.deltaTime * rotateSpeed;
                    _currentAligningObjectGO.transform.rotation = Quaternion.Lerp(startRotation, endRotation, timeValue);
                    if (timeValue >= 1)
                    {
                        isRotating = false;
                    }
                }

                if (IncrementalMove)
                {
                    Vector3 roundedposition = new Vector3(
                        Mathf.RoundToInt(_currentAligningObjectGO.transform.position.x * 10)/ 10.0f,
                        Mathf.RoundToInt(_currentAligningObjectGO.transform.position.y * 10)/ 10.0f,
                        Mathf.RoundToInt(_currentAligningObjectGO.transform.position.z * 10)/ 10.0f);

                    _currentAligningObjectGO.transform.position = roundedposition;
                }

                // Re-read after moving and turning; index i in both arrays is the same face.
                align = _currentAligningObject.GetAlignedSides();
                rays = _currentAligningObject.GetRays();

                // Initialize alignment object distance
                snapDistance = 1.0f;

                // Check existing alignment sides
                isAlignmentSnapLocated = false;
                // The ray starts 0.05 behind the face. A hit closer than the snapping distance to
                // the face pulls the object by that gap, e.g. 0.12 toward a wall, and the rays are
                // re-read because the object moved. A farther hit or no hit drops the alignment.
                for (int side = 0; side < 6; side++)
                {
                    if (align[side])
                    {
                        RaycastHit hitInfo;
                        if (Physics.Raycast(rays[side].Position - (rays[side].Direction * (tolerance * 5)),
                            rays[side].Direction, out hitInfo, _alignmentRayLength, alignmentLayerMask))
                        {
                            if (Vector3.Distance(rays[side].Position, hitInfo.point) < _snappingDistance)
                            {
                                _currentAligningObjectGO.transform.position += (hitInfo.point - rays[side].Position);
                                rays = _currentAligningObject.GetRays();
                            }
                            else
                            {
                                _currentAligningObject.RemoveAlignedSide(side);
                                align[side] = false;
                            }
                        }
                        else
                        {
                            _currentAligningObject.RemoveAlignedSide(side);
                            align[side] = false;
                        }
                    }
                }

                // Free faces compete for the nearest hit, which becomes the snap candidate. The
                // ruler is drawn face-to-hit beyond the snapping distance and given zero endpoints
                // inside it. It is disabled at exactly that distance or with no hit, and aligned
                // faces are rendered as aligned.
                for (int side = 0; side < 6; side++)
                {
                    if (!align[side])
                    {
                        RaycastHit hitInfo;
                        if (Physics.Raycast(rays[side].Position, rays[side].Direction, out hitInfo,
                            _alignmentRayLength, alignmentLayerMask))
                        {
                            if (hitInfo.distance < snapDistance)
                            {
                                snapDistance = hitInfo.distance;
                                bestRay = hitInfo;
                                bestAlignmentDirection = (AlignmentDirection)side;
                                isAlignmentSnapLocated = true;
                            }

                            if (hitInfo.distance > _snappingDistance)
                            {
                                _currentModelRulerManager.UpdateRayPositions(side, rays[side].Position, hitInfo.point, hitInfo.transform.gameObject);
                            }
                            else if (hitInfo.distance < _snappingDistance)
                            {
                                _currentModelRulerManager.UpdateRayPositions(side, Vector3.zero, Vector3.zero, hitInfo.transform.gameObject);
                            }
                            else
                            {
                                _currentModelRulerManager.DisableRuler(side);
                            }
                        }
                        else
                        {
                            _currentModelRulerManager.DisableRuler(side);
                        }
                    }
                    else
                    {
                        _currentModelRulerManager.RenderAlignmentSide(side, true);
                    }
                }

                // The indicator appears only when the nearest hit is within 0.2; it is scaled by
                // the bounds magnitude in x and y and laid flat on the hit surface.
                if(isAlignmentSnapLocated && snapDistance <= _snappingDistance)
                {
                    var radius = bounds.magnitude;
                    var scale = new Vector3(
                        radius,
                        radius,
                        1f);
                    alignmentIndicator.transform.localScale = scale;
                    alignmentIndicator.transform.position = bestRay.point;
                    alignmentIndicator.transform.up = bestRay.normal;
                    alignmentIndicator.SetActive(true);
                }
                else
                {
                    alignmentIndicator.SetActive(false);
                    // Clearing the flag means a hit between 0.2 and 0.5 shows rulers but is not
                    // snapped to on release.
                    isAlignmentSnapLocated = false;
                }

                yield return null;
            }

            // A release during a turn jumps straight to the turn's end.
            if (isRotating)
            {
                _currentAligningObjectGO.transform.rotation = endRotation;
                isRotating = false;
            }

            var finalOffset = Vector3.zero;
            // The enum value maps to face index 0–5 (Right 0 … Back 5); the offset moves that
            // face's point onto the last frame's hit point, and recording the face keeps it
            // aligned on the next grab.
            if (isAlignmentSnapLocated)
            {
                switch (bestAlignmentDirection)
                {
                    case AlignmentDirection.Right:
                        finalOffset = bestRay.point - _currentAligningObject.GetPositionOfSide(0);
                        _currentAligningObject.AddAlignedSide(0);
                        break;
                    case AlignmentDirection.Left:
                        finalOffset = bestRay.point - _currentAligningObject.GetPositionOfSide(1);
                        _currentAligningObject.AddAlignedSide(1);
                        break;
                    case AlignmentDirection.Top:
                        finalOffset = bestRay.point - _currentAligningObject.GetPositionOfSide(2);
                        _currentAligningObject.AddAlignedSide(2);
                        break;
                    case AlignmentDirection.Bottom:
                        finalOffset = bestRay.point - _currentAligningObject.GetPositionOfSide(3);
                        _currentAligningObject.AddAlignedSide(3);
                        break;
                    case AlignmentDirection.Front:
                        finalOffset = bestRay.point - _currentAligningObject.GetPositionOfSide(4);
                        _currentAligningObject.AddAlignedSide(4);
                        break;
                    case AlignmentDirection.Back:
                        finalOffset = bestRay.point - _currentAligningObject.GetPositionOfSide(5);
                        _currentAligningObject.AddAlignedSide(5);
                        break;
                    default:
                        break;
                }

                _currentAligningObjectGO.transform.position += finalOffset;

                // Refreshes the rulers for the final snapped position.
                _currentModelRulerManager.PollRays();
            }

            // Reverses the grab setup: plane collisions off, pointer length reset, touch handlers
            // removed, navigation back on, indicator hidden, and tracking off.
            _alignmentSnappingManager.DisableAlignment();
            _pointerRayHandler.SetPointerLength(0);

            _gestureManager.PrimaryControllerGestureHandler.TouchPressed -= TouchDownHandler;
            _gestureManager.PrimaryControllerGestureHandler.TouchValueChanged -= TouchHandler;

            _gestureManager.SetNavigationEnabled(true);
            alignmentIndicator.SetActive(false);
            if (BaseNetworkClientMain.Instance)
            {
                _grabbedInstance.SetTracking(false);
            }

            yield return null;
        }

        /// <summary>
        /// Unsubscribes trigger and grip so no grab can start while a dimension is edited; tracking
        /// applies to the last grabbed instance.
        /// </summary>
        private void BeginEditingDimension()
        {
            _gestureManager.PrimaryControllerGestureHandler.TriggerPressed -= StartGripping;
            _gestureManager.PrimaryControllerGestureHandler.TriggerReleased -= StopGripping;
            _gestureManager.PrimaryControllerGestureHandler.GripPressed -= StartGrabbing;
            _gestureManager.PrimaryControllerGestureHandler.GripReleased -= StopGripping;

            if (BaseNetworkClientMain.Instance)
            {
                _grabbedInstance.SetTracking(true);
            }
        }


        /// <summary>
        /// Clearing the ruler manager and focus makes the hover loop resolve the focused object
        /// afresh before the handlers are subscribed again.
        /// </summary>
        private void EndEditingDimension()
        {
            _currentModelRulerManager = null;
            _focusedObject = null;
            if (BaseNetworkClientMain.Instance)
            {
                _grabbedInstance.SetTracking(false);
            }
            _gestureManager.PrimaryControllerGestureHandler.TriggerPressed += StartGripping;
            _gestureManager.PrimaryControllerGestureHandler.TriggerReleased += StopGripping;
            _gestureManager.PrimaryControllerGestureHandler.GripPressed += StartGrabbing;
            _gestureManager.PrimaryControllerGestureHandler.GripReleased += StopGripping;
        }

        /// <summary>
        /// The tracking point is parented with worldPositionStays false, so it starts at the
        /// controller's origin until a grab moves it.
        /// </summary>
        private void Start()
        {
            _gestureManager = GestureManager.Instance;
            _alignmentSnappingManager = AlignmentSnappingManager.Instance;
            _pointerRayHandler = GazeManager.Instance.PointerRay;

            _trackingPoint = new GameObject("AlignmentTrackingPoint").transform;
            _trackingPoint.SetParent(_gestureManager.PrimaryControllerGestureHandler.transform, false);

            _actionListener = ApplicationManager.Instance.LayoutActionListener;
            alignmentIndicator.SetActive(false);
        }

        private void OnDestroy()
        {
            if (_hasEvents)
            {
                _gestureManager.PrimaryControllerGestureHandler.TriggerPressed -= StartGripping;
                _gestureManager.PrimaryControllerGestureHandler.TriggerReleased -= StopGripping;
                _gestureManager.PrimaryControllerGestureHandler.GripPressed -= StartGrabbing;
                _gestureManager.PrimaryControllerGestureHandler.GripReleased -= StopGripping;
            }

            // The tracking point hangs under the controller, not under this object, so it must be
            // destroyed explicitly.
            if (_trackingPoint != null)
                Destroy(_trackingPoint.gameObject);
        }
    }
}
