/*
 * Lets the user pick several CAD models with the primary controller's trigger and drag them as one
 * group. While dragging, the group snaps one face of its combined bounds against surfaces on the
 * alignment layers. EnabledAlignment subscribes the trigger handlers and starts MonitorAlignHover,
 * which tracks the pointed object and sets canGrip. A trigger press in the Selecting state toggles
 * a model in _currentAligningObjects. In the Aligning state it starts MonitorGrab, which runs
 * until StopGripping clears _isGripping. MonitorGrab then calls SpaceAligningModels and records a
 * MultiModelMoveAction for undo. currentAlignedStates and bestRay carry which faces are aligned,
 * and where, from one grab to the next.
 */
using System.Collections;
using System.Collections.Generic;
using Solrelia.OpenXR;
using UnityEngine;
using UnityEngine.UI;
using XR.ProductionLayout;
using XR.UndoRedo;

namespace Solrelia.Alignment
{
    public class MultiAlignmentBehaviour : MonoBehaviour
    {
        #region Serialised Variables
        /// <summary>
        /// Marks the best snap hit during a drag. It is scaled to the diagonal of the group's
        /// bounds and turned so its up axis follows the surface normal. It is hidden in Start and
        /// again when a grab ends.
        /// </summary>
        [SerializeField] private GameObject alignmentIndicator;
        /// <summary>
        /// Only mesh renderers on this layer count toward the group bounds that MonitorGrab builds,
        /// so other child renderers do not widen the probe box.
        /// </summary>
        [SerializeField] private int cadModelLayer;
        /// <summary>
        /// Every snapping raycast in MonitorGrab hits only colliders on these layers.
        /// </summary>
        [SerializeField] private LayerMask alignmentLayerMask;
        /// <summary>
        /// Both toggles are made interactable by EnabledAlignment and non-interactable by
        /// DisableAlignment. EnabledAlignment also switches the selecting toggle on.
        /// </summary>
        [SerializeField] private Toggle selectingToggle;
        [SerializeField] private Toggle aligningToggle;
        #endregion

        #region Public Properties
        /// <summary>
        /// Get or Set whether or not to move in whole numbers when dragging to align multiple models by traditional grab.
        /// </summary>
        public bool IncrementalMove { get; set; }
        #endregion

        #region Private Variables
        /// <summary>
        /// These three references are cached in Start, so none of the other methods can run before
        /// Start.
        /// </summary>
        private GestureManager _gestureManager;
        private AlignmentSnappingManager _alignmentSnappingManager;
        private GazeRayHandler _pointerRayHandler;
        /// <summary>
        /// Created in Start as a child of the controller's gesture handler, so it moves with the
        /// controller. During a grab its displacement from the grab start is added to the group's
        /// start position. The touchpad can also push it along the gaze.
        /// </summary>
        private Transform _trackingPoint;
        /// <summary>
        /// Last pointed object as seen by MonitorAlignHover. It is updated only while not gripping,
        /// so it stays fixed during a drag.
        /// </summary>
        private GameObject _focusedObject;
        /// <summary>
        /// Used in two places. It multiplies the push amount while the touchpad is held, and it
        /// sets the rotation lerp rate: timeValue grows by 4 per second, so a 90 degree turn takes
        /// 0.25 s.
        /// </summary>
        const float rotateSpeed = 4.0f;
        [SerializeField] private Material boundingBoxHighlightMaterial;
        /// <summary>
        /// Order matters here. SpaceAligningModels uses the first and last entries as the ends of
        /// the line the models are spaced along.
        /// </summary>
        private List<AligningObject> _currentAligningObjects = new List<AligningObject>();
        private MultiAlignState CurrentMultiAlignState = MultiAlignState.None;
        /// <summary>
        /// Length of every snap probe ray. Because it is below the starting minDist of 1, any hit
        /// counts as a candidate.
        /// </summary>
        private float _alignmentRayLength = 0.5f;
        /// <summary>
        /// A hit farther than this from its probe shows no indicator and gives no snap on release.
        /// An aligned face whose surface moves past it is released.
        /// </summary>
        private float _snappingDistance = 0.2f;
        /// <summary>
        /// Set to -90 or +90 by TouchDownHandler. MonitorGrab consumes it once per frame and resets
        /// it to 0.
        /// </summary>
        private int _rotateAmount;
        /// <summary>
        /// Set by TouchHandler. MonitorGrab applies it to the tracking point once and then zeroes
        /// it.
        /// </summary>
        private float _pushAmount;
        /// <summary>
        /// Only read by StartGripping, where it gates grabbing in the Aligning state. It starts
        /// true.
        /// </summary>
        private bool _isActive = true;
        /// <summary>
        /// Set by ActivateGrab and cleared by StopGripping. While it is true, MonitorAlignHover
        /// stops updating focus and MonitorGrab keeps its drag loop running.
        /// </summary>
        private bool _isGripping;
        /// <summary>
        /// True while the trigger handlers are subscribed. It stops double subscription in
        /// EnabledAlignment, and MonitorAlignHover's loop ends once it turns false.
        /// </summary>
        private bool _hasEvents;


        /// <summary>
        /// Written by MonitorAlignHover. It is true when the pointed object's alignable model is
        /// already in the selection, and ActivateGrab needs it to start MonitorGrab.
        /// </summary>
        private bool canGrip;

        /// <summary>
        /// One flag per face of the group bounds, in probe order: 0 +x, 1 -x, 2 +y, 3 -y, 4 +z, 5
        /// -z. This copy is taken at the start of each grab, and SpaceAligningModels compares it
        /// with the current flags to find faces whose state changed.
        /// </summary>
        private bool[] previousAlignedStates = new bool[6] { false, false, false, false, false, false };
        /// <summary>
        /// Faces currently resting on a surface. They are set on release in MonitorGrab, cleared
        /// when their contact is lost, and reset to all false whenever the selection changes.
        /// </summary>
        private bool[] currentAlignedStates = new bool[6] { false, false, false, false, false, false };
        /// <summary>
        /// Closest snap hit from the most recent drag frame. The release snap reads it, and
        /// SpaceAligningModels reads it again for the coordinate of the aligned plane.
        /// </summary>
        private RaycastHit bestRay;
        #endregion

        public void EnterSelectingState()
        {
            // In the None state the selection list is left as it is. From any other state, every
            // highlight is removed and the list is emptied before selecting starts again.
            if (CurrentMultiAlignState != MultiAlignState.None)
            {
                foreach (AligningObject aligning in _currentAligningObjects)
                {
                    // deselect any cad model snaps that were previously selected.
                    aligning.gameObject.GetComponent<ComponentInstance>().HideBoundingBox();
                }

                _currentAligningObjects.Clear();
            }
            CurrentMultiAlignState = MultiAlignState.Selecting;
        }

        /// <summary>
        /// Only the state changes here. The selection made while selecting is kept so it can be
        /// grabbed.
        /// </summary>
        public void EnterAligningState()
        {
            CurrentMultiAlignState = MultiAlignState.Aligning;
        }

        /// <summary>
        /// The trigger handlers stay subscribed and the selection stays. A trigger press in this
        /// state falls through StartGripping's switch and does nothing.
        /// </summary>
        public void LeaveMultiAlignState()
        {
            CurrentMultiAlignState = MultiAlignState.None;
        }

        public void EnabledAlignment()
        {
            // The _hasEvents guard makes repeated calls harmless, so handlers are never added
            // twice and only one hover coroutine is started.
            if (!_hasEvents)
            {
                CurrentMultiAlignState = MultiAlignState.Selecting;
                selectingToggle.interactable = true;
                aligningToggle.interactable = true;
                selectingToggle.isOn = true;
                _hasEvents = true;
                _gestureManager.PrimaryControllerGestureHandler.TriggerPressed += StartGripping;
                _gestureManager.PrimaryControllerGestureHandler.TriggerReleased += StopGripping;
                // This coroutine keeps looping until DisableAlignment clears _hasEvents.
                StartCoroutine(MonitorAlignHover());
            }
        }

        public void DisableAlignment()
        {
            // When alignment is already off, only the grip check below runs.
            if (_hasEvents)
            {
                foreach (AligningObject aligning in _currentAligningObjects)
                {
                    // deselect any cad model snaps that were previously selected.
                    aligning.gameObject.GetComponent<ComponentInstance>().HideBoundingBox();
                }

                _currentAligningObjects.Clear();
                selectingToggle.interactable = false;
                aligningToggle.interactable = false;
                CurrentMultiAlignState = MultiAlignState.None;
                _hasEvents = false;
                _gestureManager.PrimaryControllerGestureHandler.TriggerPressed -= StartGripping;
                _gestureManager.PrimaryControllerGestureHandler.TriggerReleased -= StopGripping;
            }

            // Clearing the grip lets a running MonitorGrab leave its loop on its next frame and do
            // its cleanup.
            if (_isGripping)
            {
                StopGripping();
            }
        }

        void StartGripping()
        {
            // The Selecting state toggles the pointed model in or out of the selection. The
            // Aligning state tries to start a drag. Any other state ignores the press.
            switch (CurrentMultiAlignState)
            {
                case MultiAlignState.Selecting:
                    AlignmentSelection();
                    break;

                case MultiAlignState.Aligning:
                    if (_isActive)
                    {
                        ActivateGrab(false);
                    }
                    break;
            }
        }

        private void StopGripping()
        {
            // Clearing this flag is the only thing that ends MonitorGrab's drag loop and lets it
            // snap, restore parents and record undo.
            if (_isGripping)
            {
                _isGripping = false;
            }
        }

        /// <summary>
        /// Multi-selection of CAD snaps. Aka the selecting state
        /// </summary>
        private void AlignmentSelection()
        {
            // A press with nothing under the pointer changes nothing.
            if (_focusedObject == null)
            {
                return;
            }

            // The alignable component may sit on a child collider. The selection key is then the
            // parent of the AlignableObject's transform.
            AlignableObject newSelectedObject = _focusedObject.GetComponentInParent<AlignableObject>();

            if (newSelectedObject)
            {
                bool contains = false;
                var newSelectedObjectGameObject = newSelectedObject.transform.parent.gameObject;

                foreach (AligningObject aligning in _currentAligningObjects)
                {
                    // Clicking an already selected model deselects it and removes its highlight.
                    if (aligning.gameObject == newSelectedObjectGameObject) //object has already been clicked
                    {
                        //unselect that object as it has already been clicked on
                        contains = true;
                        // The break right after Remove stops the foreach from going on over the
                        // list it just changed.
                        _currentAligningObjects.Remove(aligning);
                        aligning.gameObject.GetComponent<ComponentInstance>().HideBoundingBox();
                        break;
                    }
                }

                if (!contains) //object has not been clicked 
                {
                    // The original parent is stored so that MonitorGrab can put the model back
                    // after it temporarily puts the model under the group pivot.
                    AligningObject newAlignObjects = new()
                    {
                        gameObject = newSelectedObjectGameObject,
                        alignableObject = newSelectedObject,
                        componentInstance = newSelectedObjectGameObject.GetComponent<ComponentInstance>(),
                        previousParentTransform = newSelectedObjectGameObject.transform.parent
                    };

                    _currentAligningObjects.Add(newAlignObjects);
                    newAlignObjects.gameObject.GetComponent<ComponentInstance>().ShowBoundingBox(boundingBoxHighlightMaterial);
                }

                // Both flag arrays are reset, so a changed selection starts with no aligned faces.
                currentAlignedStates = new bool[6] { false, false, false, false, false, false };
                previousAlignedStates = new bool[6] { false, false, false, false, false, false };
            }
        }

        /// <summary>
        /// Activate grab from Traditional Grab Handler or Surface For Grip Aligning
        /// </summary>
        private void ActivateGrab(bool isTraditionalGrab)
        {
            // A grab needs a non-empty selection, no grab already running, and something under the
            // pointer.
            if (_currentAligningObjects.Count > 0 && !_isGripping && _focusedObject != null)
            {
                AlignableObject newSelectedObject = _focusedObject.GetComponentInParent<AlignableObject>();

                if (newSelectedObject)
                {
                    bool contains = false;
                    var newSelectedObjectGameObject = newSelectedObject.transform.parent.gameObject;
                    foreach (AligningObject aligning in _currentAligningObjects)
                    {
                        if (aligning.gameObject == newSelectedObjectGameObject) //object has already been clicked
                        {
                            contains = true;

                            break;
                        }
                    }

                    // The grip flag is set even when the pointed model is not selected. That
                    // freezes hover focus until release, but MonitorGrab starts only for a
                    // selected model.
                    _isGripping = true;
                    if (contains && canGrip)
                    {
                        StartCoroutine(MonitorGrab());
                    }
                }
            }
        }

        private void TouchHandler(Vector2 padValue)
        {
            //Positive Y really means forward 

            if ((padValue.y > 0.1f) && padValue.y > (0.1f + Mathf.Abs(padValue.x)))
            {
                // The input acts only when the pad's y value beats both a 0.1 dead zone and abs(x)
                // by 0.1. For example, (0.05, 0.6) gives 0.6 - 0.1 = 0.5, or 2.0 while the
                // touchpad is held. If neither branch matches, the previous value is kept.
                _pushAmount = padValue.y - 0.1f;

                if (_gestureManager.PrimaryControllerGestureHandler.IsTouchpadHeld)
                {
                    _pushAmount *= rotateSpeed;
                }
            }

            else if ((padValue.y < 0.1f) && (padValue.y < ((-0.1f) - Mathf.Abs(padValue.x))))
            {
                // This mirrors the forward branch. For example, (0, -0.5) gives -0.5 + 0.1 = -0.4,
                // so the tracking point moves back along the gaze.
                _pushAmount = padValue.y + 0.1f;
                if (_gestureManager.PrimaryControllerGestureHandler.IsTouchpadHeld)
                {
                    _pushAmount *= rotateSpeed;
                }
            }
        }

        private void TouchDownHandler()
        {
            // A quarter turn is allowed only when no face is aligned, or when just the top or
            // bottom face is aligned and none of the x or z faces are.
            if (currentAlignedStates[0] == false && currentAlignedStates[1] == false &&
                currentAlignedStates[2] == false && currentAlignedStates[3] == false &&
                    currentAlignedStates[4] == false && currentAlignedStates[5] == false ||
                        (currentAlignedStates[2] == true || currentAlignedStates[3] == true) && (currentAlignedStates[0] == false && currentAlignedStates[1] == false &&
                            currentAlignedStates[4] == false && currentAlignedStates[5] == false))
            {
                Vector2 padValue = _gestureManager.PrimaryControllerGestureHandler.TouchPadValue;

                // Right on the pad turns by -90 and left by +90, both about the group's up axis. x
                // must beat the 0.1 dead zone plus abs(y). For example, (0.7, 0.2) passes because
                // 0.7 > 0.3.
                if ((padValue.x > 0.1f) && (padValue.x > (0.1f + Mathf.Abs(padValue.y))))
                {
                    _rotateAmount = -90;
                }
                else if ((padValue.x < 0.1f) && (padValue.x < ((-0.1f) - Mathf.Abs(padValue.y))))
                {
                    _rotateAmount = 90;
                }
            }
        }

        /// <summary>
        /// Monitors hover over an already selected alignable CAD model.
        /// </summary>
        private IEnumerator MonitorAlignHover()
        {
            //Checks if the first model has been changed and handles all posibble cases.
            do
            {
                // While a drag is running, focus is frozen, so the grabbed model keeps its status
                // even if the pointer slides off it.
                if (!_isGripping)
                {
                    GameObject focusedObject = _pointerRayHandler.FocusedObject;

                    if (focusedObject != _focusedObject)
                    {
                        // Any focus change turns off the snapping manager's alignment.
                        _alignmentSnappingManager.DisableAlignment();
                    }

                    if (focusedObject != null)
                    {
                        if (focusedObject != _focusedObject)
                        {
                            AlignableObject newObject = focusedObject.GetComponentInParent<AlignableObject>();

                            // If the new focus has no AlignableObject, canGrip keeps whatever
                            // value it had before. Only a null focus forces it false.
                            if (newObject != null)
                            {
                                bool contains = false;
                                GameObject newObjectGameObject = newObject.transform.parent.gameObject;
                                foreach (AligningObject aligning in _currentAligningObjects)
                                {
                                    if (aligning.gameObject == newObjectGameObject) //object has already been clicked
                                    {
                                        contains = true;

                                        break;
                                    }
                                }

                                if (contains)
                                {
                                    canGrip = true;
                                }
                                else
                                {
                                    canGrip = false;
                                }
                            }
                        }
                    }
                    else
                    {
                        canGrip = false;
                    }

                    if (focusedObject != _focusedObject)
                    {
                        _focusedObject = focusedObject;
                    }
                }
                // The check runs once per frame. The do-while runs the body at least once even if
                // _hasEvents is already false.
                yield return null;
            } while (_hasEvents);
        }

        /// <summary>
        /// Monitors grabbing an already selected alignable CAD model and allows movements.
        /// </summary>
        private IEnumerator MonitorGrab()
        {
            // Temporary pivot for the whole group. Moving or rotating it carries every selected
            // model, and it is destroyed at the end of the grab.
            GameObject newCollectiveGameObject = new("NewCollectiveGameObject");
            bool hasMeshRenderers = false;
            // Bounds are grown over every cad-layer renderer of every selected model. If there are
            // none, the bounds stay default: zero center and zero extents, so the pivot sits at
            // the world origin and all six probes coincide.
            Bounds collectiveBounds = default;
            foreach (AligningObject aligning in _currentAligningObjects)
            {
                MeshRenderer[] meshRenderers = aligning.gameObject.GetComponentsInChildren<MeshRenderer>();

                foreach (MeshRenderer meshRenderer in meshRenderers)
                {
                    if (meshRenderer.gameObject.layer == cadModelLayer)
                    {
                        if (hasMeshRenderers)
                        {
                            collectiveBounds.Encapsulate(meshRenderer.bounds);
                        }
                        else
                        {
                            collectiveBounds = meshRenderer.bounds;
                            hasMeshRenderers = true;
                        }
                    }
                }
            }

            newCollectiveGameObject.transform.position = collectiveBounds.center;

            List<GameObject> _editableGameObjects = new List<GameObject>();

            foreach (AligningObject a in _currentAligningObjects)
            {
                _editableGameObjects.Add(a.gameObject);
            }

            // The snapping manager gets the selected objects for the length of the drag and is
            // turned off again after release.
            _alignmentSnappingManager.EnableAlignment(_editableGameObjects);

            #region Undo Redo

            // Undo values are read before reparenting, so they are local to each model's original
            // parent. Redo values are filled in the same list order after the models are restored
            // and spaced.
            UndoRedoModelStruct[] undoRedoModelStructs = new UndoRedoModelStruct[_currentAligningObjects.Count];

            int o = 0;
            foreach (AligningObject aligning in _currentAligningObjects)
            {
                UndoRedoModelStruct newStruct = default;
                newStruct._instanceID = aligning.alignableObject.GetComponentInstance().InstanceId;

                Transform aligningTransform = aligning.alignableObject.GetComponentInstance().transform;

                newStruct._undoPositions = new Vector3[1];
                newStruct._undoRotations = new Quaternion[1];

                newStruct._redoPositions = new Vector3[1];
                newStruct._redoRotations = new Quaternion[1];
                newStruct._undoPositions[0] = aligningTransform.localPosition;
                newStruct._undoRotations[0] = aligningTransform.localRotation;

                undoRedoModelStructs[o] = newStruct;
                o++;
            }
            #endregion

            foreach (AligningObject aligning in _currentAligningObjects)
            {
                // Setting transform.parent keeps each model's world pose, so the group does not
                // jump when it is attached to the pivot.
                aligning.gameObject.transform.parent = newCollectiveGameObject.transform;
            }

            Quaternion startRotation = Quaternion.identity;

            Vector3 startPosition = collectiveBounds.center;
            Quaternion endRotation = Quaternion.identity;
            float timeValue = 0;
            bool isRotating = false;

            // Navigation is turned off while dragging so the touchpad drives push and rotation
            // instead. It is turned back on after release.
            _gestureManager.SetNavigationEnabled(false);

            _gestureManager.PrimaryControllerGestureHandler.TouchPressed += TouchDownHandler;
            _gestureManager.PrimaryControllerGestureHandler.TouchValueChanged += TouchHandler;

            // Both the tracking point and trackStart begin at the pointer's hit position. The
            // group then follows how far the controller carries that point.
            _trackingPoint.position = _pointerRayHandler.Position;
            Vector3 trackStart = _trackingPoint.position;

            foreach (AligningObject aligning in _currentAligningObjects)
            {
                aligning.componentInstance.SetTracking(true);
            }

            // The pointer is stretched to reach the tracking point, so it visibly ends at the
            // grabbed spot.
            _pointerRayHandler.SetPointerLength((_trackingPoint.position - _pointerRayHandler.Origin).magnitude);

            // There are six probes at the face centers of the group bounds. Each is a child of the
            // pivot, so it follows moves and rotations, but its ray direction stays a fixed world
            // axis. For example, center (0,1,0) with extents (0.5,0.2,0.3) puts probe 0 at
            // (0.5,1,0) facing +x and probe 3 at (0,0.8,0) facing -y.
            RayStruct[] rayStructs = new RayStruct[6];

            Vector3 offsetPoint = Vector3.zero;

            GameObject[] rayGameObjects = new GameObject[6];

            for (int i = 0; i < 6; ++i)
            {
                offsetPoint = collectiveBounds.center;
                switch (i)
                {
                    case 0:
                        offsetPoint += new Vector3(collectiveBounds.extents.x, 0, 0);
                        rayStructs[i].Direction = Vector3.right;
                        rayGameObjects[0] = new GameObject("first");
                        rayGameObjects[0].transform.SetParent(newCollectiveGameObject.transform);
                        rayGameObjects[0].transform.position = offsetPoint;
                        break;

                    case 1:
                        offsetPoint -= new Vector3(collectiveBounds.extents.x, 0, 0);
                        rayStructs[i].Direction = -Vector3.right;
                        rayGameObjects[1] = new GameObject("second");
                        rayGameObjects[1].transform.SetParent(newCollectiveGameObject.transform);
                        rayGameObjects[1].transform.position = offsetPoint;
                        break;
                    case 2:
                        offsetPoint += new Vector3(0, collectiveBounds.extents.y, 0);

                        rayStructs[i].Direction = Vector3.up;
                        rayGameObjects[2] = new GameObject("third");
                        rayGameObjects[2].transform.SetParent(newCollectiveGameObject.transform);
                        rayGameObjects[2].transform.position = offsetPoint;
                        break;
                    case 3:
                        offsetPoint -= new Vector3(0, collectiveBounds.extents.y, 0);

                        rayStructs[i].Direction = -Vector3.up;
                        rayGameObjects[3] = new GameObject("fourth");
                        rayGameObjects[3].transform.SetParent(newCollectiveGameObject.transform);
                        rayGameObjects[3].transform.position = offsetPoint;
                        break;
                    case 4:
                        offsetPoint += new Vector3(0, 0, collectiveBounds.extents.z);

                        rayStructs[i].Direction = Vector3.forward;
                        rayGameObjects[4] = new GameObject("fifth");
                        rayGameObjects[4].transform.SetParent(newCollectiveGameObject.transform);
                        rayGameObjects[4].transform.position = offsetPoint;
                        break;
                    case 5:
                        offsetPoint -= new Vector3(0, 0, collectiveBounds.extents.z);

                        rayStructs[i].Direction = -Vector3.forward;
                        rayGameObjects[5] = new GameObject("sixth");
                        rayGameObjects[5].transform.SetParent(newCollectiveGameObject.transform);
                        rayGameObjects[5].transform.position = offsetPoint;
                        break;
                }
                rayStructs[i].Position = offsetPoint;
            }

            bool isAlignmentSnapLocated = false;
            AlignmentDirection bestAlignmentDirection = AlignmentDirection.None;
            RaycastHit ray;
            float minDist;
            float tolerance = 0.01f;
            bool wasAnythingAligned = false;

            // This checks whether any face stayed aligned from a previous grab of this same
            // selection.
            foreach (bool z in currentAlignedStates)
            {
                if (z)
                {
                    wasAnythingAligned = true;
                    break;
                }
            }

            if (wasAnythingAligned)
            {
                int indexOfClosestSide = 0;
                float closest = 0f;
                float temp = 0f;
                for (int i = 0; i < currentAlignedStates.Length; ++i)
                {
                    if (currentAlignedStates[i])
                    {
                        RayStruct rayStruct = rayStructs[i];
                        // The contact test spans 0.02 behind to 0.02 past the face. If it hits
                        // nothing, the face has lost its surface: its flag is cleared, and each
                        // model drops the side nearest that plane.
                        if (!Physics.Raycast(
                        rayStruct.Position - rayStruct.Direction * (2 * tolerance),
                        rayStruct.Direction,
                        out ray,
                        tolerance * 4,
                        alignmentLayerMask)
                        )
                        {
                            currentAlignedStates[i] = false;
                            // The plane coordinate comes from the probe moved one unit back
                            // against its ray. Only the coordinate on the face's own axis is used
                            // below.
                            Vector3 alignedSidePoint = rayStruct.Position - rayStruct.Direction;
                            for (int j = 0; j < _currentAligningObjects.Count; j++)
                            {
                                indexOfClosestSide = 0;
                                closest = Mathf.Infinity;
                                Vector3[] sidePoints = _currentAligningObjects[j].alignableObject.GetPositionOfSides();
                                Vector3 temporaryStore = Vector3.zero;
                                for (int k = 0; k < sidePoints.Length; k++)
                                {
                                    temporaryStore = sidePoints[k];

                                    switch (i)
                                    {
                                        case 0:
                                        case 1:
                                            // Only the face's axis is overwritten, so the distance
                                            // below is the gap along that axis alone. The side
                                            // with the smallest gap is the one removed.
                                            temporaryStore.x = alignedSidePoint.x;
                                            break;

                                        case 2:
                                        case 3:
                                            temporaryStore.y = alignedSidePoint.y;
                                            break;

                                        case 4:
                                        case 5:
                                            temporaryStore.z = alignedSidePoint.z;
                                            break;
                                    }

                                    temp = Mathf.Abs(Vector3.Distance(sidePoints[k], temporaryStore));
                                    if (temp < closest)
                                    {
                                        closest = temp;
                                        indexOfClosestSide = k;
                                    }
                                }
                                _currentAligningObjects[j].alignableObject.RemoveAlignedSide(indexOfClosestSide);
                            }
                        }
                    }
                }
            }
            else
            {
                for (int j = 0; j < _currentAligningObjects.Count; j++)
                {
                    // If nothing was aligned, every model forgets any aligned sides it still
                    // holds.
                    _currentAligningObjects[j].alignableObject.RemoveAlignedSides();
                }
            }

            for (int i = 0; i < currentAlignedStates.Length; ++i)
            {
                // This snapshot lets SpaceAligningModels tell which faces became aligned during
                // this grab.
                previousAlignedStates[i] = currentAlignedStates[i];
            }

            bestRay = new();
            while (_isGripping)
            {
                if (_pushAmount != 0)
                {
                    // The push is scaled by frame time. For example, a push of 2.0 at 60 frames
                    // per second moves the point about 0.033 units along the gaze. It is zeroed
                    // after use, so each touch update applies once.
                    _trackingPoint.position += _pointerRayHandler.GazeDirection * _pushAmount * Time.deltaTime;
                    _pointerRayHandler.SetPointerLength((_trackingPoint.position - _pointerRayHandler.Origin).magnitude);

                    _pushAmount = 0;
                }

                // The position is rebuilt from the start pose every frame. Snap nudges from the
                // aligned-face pass therefore do not build up across frames.
                newCollectiveGameObject.transform.position = startPosition + _trackingPoint.position - trackStart;

                if (_rotateAmount != 0)
                {
                    // Requests that arrive mid-turn are thrown away. The end rotation is 90
                    // degrees about the pivot's current up axis, applied on top of the pose where
                    // the turn started.
                    if (!isRotating)
                    {

                        startRotation = newCollectiveGameObject.transform.rotation;
                        timeValue = 0;
                        isRotating = true;
                        endRotation = Quaternion.AngleAxis(_rotateAmount, newCollectiveGameObject.transform.up) * startRotation;
                    }
                    _rotateAmount = 0;
                }

                if (isRotating)
                {
                    // Lerp runs for 1/rotateSpeed seconds. With 4, timeValue reaches 1 after 0.25
                    // s and the turn stops.
                    timeValue += Time.deltaTime * rotateSpeed;

                    newCollectiveGameObject.transform.rotation =
                        Quaternion.Lerp(startRotation, endRotation, timeValue);

                    if (timeValue >= 1)
                    {
                        isRotating = false;
                    }
                }

                // Each coordinate is rounded to the nearest tenth. For example, x = 1.234 becomes
                // 12.34, then 12, then 1.2. This happens before snapping, so a snapped position
                // can leave that grid.
                if (IncrementalMove)
                {
                    Vector3 incrementalPoint = newCollectiveGameObject.transform.position;
                    incrementalPoint.x = Mathf.RoundToInt(incrementalPoint.x * 10) / 10.0f;
                    incrementalPoint.y = Mathf.RoundToInt(incrementalPoint.y * 10) / 10.0f;
                    incrementalPoint.z = Mathf.RoundToInt(incrementalPoint.z * 10) / 10.0f;
                    newCollectiveGameObject.transform.position = incrementalPoint;
                }

                for (int i = 0; i < 6; ++i)
                {
                    // The probes are read back after the moves and rotation above, so the rays
                    // start at the current face centers.
                    rayStructs[i].Position = rayGameObjects[i].transform.position;
                }

                minDist = 1;
                isAlignmentSnapLocated = false;
                #region Checks for alignment objects for sides that are already aligned.

                for (int i = 0; i < 6; ++i)
                {
                    if (currentAlignedStates[i])
                    {
                        // Aligned faces cast from 0.05 behind the probe, so a surface at or
                        // slightly inside the face is still found. A hit within 0.2 moves the
                        // group so the probe sits on it. Otherwise the face is released.
                        if (Physics.Raycast(
                        rayStructs[i].Position - rayStructs[i].Direction * (tolerance * 5),
                        rayStructs[i].Direction,
                        out ray,
                        _alignmentRayLength,
                        alignmentLayerMask)
                        )
                        {
                            if (Vector3.Distance(rayStructs[i].Position, ray.point) < _snappingDistance)
                            {
                                newCollectiveGameObject.transform.position += ray.point - rayStructs[i].Position;
                                for (int j = 0; j < 6; ++j)
                                {
                                    // After a nudge, every probe is refreshed, so later faces in
                                    // this pass test the shifted group.
                                    rayStructs[j].Position = rayGameObjects[j].transform.position;
                                }
                            }
                            else
                            {
                                currentAlignedStates[i] = false;
                            }
                        }
                        else
                        {
                            currentAlignedStates[i] = false;
                        }
                    }
                }
                #endregion

                #region Checks for alignment objects for sides that are not aligned
                for (int i = 0; i < 6; ++i)
                {
                    if (!currentAlignedStates[i])
                    {
                        // Among the free faces, the nearest hit within the 0.5 ray becomes this
                        // frame's snap candidate.
                        if (Physics.Raycast(
                        rayStructs[i].Position,
                        rayStructs[i].Direction,
                        out ray,
                        _alignmentRayLength,
                        alignmentLayerMask)
                        )
                        {
                            if (ray.distance < minDist)
                            {
                                minDist = ray.distance;
                                bestRay = ray;
                                bestAlignmentDirection = (AlignmentDirection)i;
                                isAlignmentSnapLocated = true;
                            }
                        }
                    }
                }
                #endregion

                // A candidate farther than 0.2 is dropped here. For example, a hit at 0.35 hides
                // the indicator, and releasing then gives no snap.
                if (isAlignmentSnapLocated && minDist <= _snappingDistance)
                {
                    float meshMagnitude = collectiveBounds.size.magnitude;
                    // The indicator is scaled in its own x and y to the bounds diagonal. Its up
                    // axis is then turned to the surface normal.
                    Vector3 scale = new(meshMagnitude, meshMagnitude, 1);
                    alignmentIndicator.transform.localScale = scale;
                    alignmentIndicator.transform.position = bestRay.point;
                    alignmentIndicator.transform.up = bestRay.normal;
                    alignmentIndicator.SetActive(true);
                }
                else
                {
                    alignmentIndicator.SetActive(false);
                    isAlignmentSnapLocated = false;
                }

                yield return null;
            }

            if (isRotating)
            {
                // Releasing during a turn completes it at once, so the group never stays at a
                // partial angle.
                newCollectiveGameObject.transform.rotation = endRotation;
                isRotating = false;
            }

            Vector3 snapPoint = new();

            //When grip is released snap into the alignment direction
            if (isAlignmentSnapLocated)
            {
                // Only the last frame's candidate counts. The group moves by the offset from that
                // face's probe to the hit point, and the face is marked aligned.
                switch (bestAlignmentDirection)
                {
                    case AlignmentDirection.Right:
                        snapPoint = bestRay.point - rayStructs[0].Position;
                        currentAlignedStates[0] = true;
                        break;
                    case AlignmentDirection.Left:
                        snapPoint = bestRay.point - rayStructs[1].Position;
                        currentAlignedStates[1] = true;
                        break;
                    case AlignmentDirection.Top:
                        snapPoint = bestRay.point - rayStructs[2].Position;
                        currentAlignedStates[2] = true;
                        break;
                    case AlignmentDirection.Bottom:
                        snapPoint = bestRay.point - rayStructs[3].Position;
                        currentAlignedStates[3] = true;
                        break;
                    case AlignmentDirection.Front:
                        snapPoint = bestRay.point - rayStructs[4].Position;
                        currentAlignedStates[4] = true;
                        break;
                    case AlignmentDirection.Back:
                        snapPoint = bestRay.point - rayStructs[5].Position;
                        currentAlignedStates[5] = true;
                        break;
                    case AlignmentDirection.None:
                        break;
                }

                newCollectiveGameObject.transform.position += snapPoint;

                for (int i = 0; i < 6; ++i)
                {
                    rayStructs[i].Position += snapPoint;
                }
            }

            _alignmentSnappingManager.DisableAlignment();
            _pointerRayHandler.SetPointerLength(0);

            _gestureManager.PrimaryControllerGestureHandler.TouchPressed -= TouchDownHandler;
            _gestureManager.PrimaryControllerGestureHandler.TouchValueChanged -= TouchHandler;

            //need to enable the controller grabbing 
            _gestureManager.SetNavigationEnabled(true);

            alignmentIndicator.SetActive(false);

            // Each model returns to its stored parent with its world pose kept, which brings the
            // drag into that parent's local space.
            foreach (AligningObject aligning in _currentAligningObjects)
            {
                aligning.gameObject.transform.parent = aligning.previousParentTransform;
                aligning.componentInstance.SetTracking(false);
            }
            // Spacing runs before the redo values are read, so they match the final layout.
            SpaceAligningModels();
            // The list order has not changed since the undo array was filled, so index q still
            // matches each model's entry.
            int q = 0;
            foreach (AligningObject aligning in _currentAligningObjects)
            {
                Transform aligningTransform = aligning.alignableObject.GetComponentInstance().transform;
                undoRedoModelStructs[q]._redoPositions[0] = aligningTransform.localPosition;
                undoRedoModelStructs[q]._redoRotations[0] = aligningTransform.localRotation;
                q++;
            }

            // The action is sent over the network only when a listener exists. It is always added
            // to the local undo stack.
            BaseMoveAction undoAction = new MultiModelMoveAction(undoRedoModelStructs, false);

            if (ApplicationManager.Instance.UndoActionListener != null)
            {
                undoAction.NetworkUndoAction(ApplicationManager.Instance.UndoActionListener);
            }

            UndoManager.Instance.Add(undoAction);

            // Destroying the pivot also removes its six probe children. The models were already
            // moved back out of it.
            Destroy(newCollectiveGameObject);

            yield return null;
        }

        private void SpaceAligningModels()
        {
            // Lines the models up between the first and last selected, along the axis where those
            // two are farthest apart. It then moves models so their sides meet a newly aligned
            // plane. With one model, the difference is zero, the axis is None, and the spacing
            // loops do not run.
            if (_currentAligningObjects.Count == 0)
            {
                return;
            }

            Axis largestAxis = Axis.X;
            Vector3 firstSelectedPosition = _currentAligningObjects[0].gameObject.transform.position;
            Vector3 lastSelectedPosition = _currentAligningObjects[_currentAligningObjects.Count - 1].gameObject.transform.position;
            // The dominant component of this vector picks the spacing axis. For example, first
            // (0,0,0) and last (2,0.3,0.1) give X.
            Vector3 result = lastSelectedPosition - firstSelectedPosition;
            List<Axis> alignedAxis = new List<Axis>();
            //Determine what sides are aligned in the current frame
            if (currentAlignedStates[0] || currentAlignedStates[1])
            {
                alignedAxis.Add(Axis.X);
            }

            if (currentAlignedStates[2] || currentAlignedStates[3])
            {
                alignedAxis.Add(Axis.Y);
            }

            if (currentAlignedStates[4] || currentAlignedStates[5])
            {
                alignedAxis.Add(Axis.Z);
            }

            List<Axis> previousAlignedAxis = new List<Axis>();

            //Determine what sides were aligned in the previous frame
            if (previousAlignedStates[0] || previousAlignedStates[1])
            {
                previousAlignedAxis.Add(Axis.X);
            }

            if (previousAlignedStates[2] || previousAlignedStates[3])
            {
                previousAlignedAxis.Add(Axis.Y);
            }

            if (previousAlignedStates[4] || previousAlignedStates[5])
            {
                previousAlignedAxis.Add(Axis.Z);
            }

            float absX = Mathf.Abs(result.x);
            float absY = Mathf.Abs(result.y);
            float absZ = Mathf.Abs(result.z);
            // The fraction between neighbours. With 3 models it is 0.5, so the middle one lands
            // halfway.
            float spacingMultiplier = (1.0f / (_currentAligningObjects.Count - 1));

            largestAxis = CalculateLargestAxis(absX, absY, absZ, alignedAxis);

            int numberOfSidesAligned = alignedAxis.Count;
            // The count of aligned axes picks the path. Zero or one aligned axis means spacing,
            // and one also means an optional snap. Two aligned axes skip spacing and go to the
            // loop below. Three aligned axes return with no change.
            switch (numberOfSidesAligned)
            {
                case 0:
                    switch (largestAxis)
                    {
                        case Axis.X:
                            // The last model keeps only its coordinate on the spacing axis and
                            // takes the first model's other two. In the example, last becomes
                            // (2,0,0) and the middle model is lerped to (1,0,0).
                            lastSelectedPosition = new Vector3(lastSelectedPosition.x, firstSelectedPosition.y, firstSelectedPosition.z);
                            break;

                        case Axis.Y:
                            lastSelectedPosition = new Vector3(firstSelectedPosition.x, lastSelectedPosition.y, firstSelectedPosition.z);
                            break;
                        case Axis.Z:
                            lastSelectedPosition = new Vector3(firstSelectedPosition.x, firstSelectedPosition.y, lastSelectedPosition.z);
                            break;
                    }
                    // If the axis is None, the switch above left lastSelectedPosition as it was,
                    // so this write changes nothing.
                    _currentAligningObjects[_currentAligningObjects.Count - 1].gameObject.transform.position = lastSelectedPosition;
                    for (int i = 1; i < _currentAligningObjects.Count - 1; i++)
                    {
                        _currentAligningObjects[i].gameObject.transform.position = Vector3.Lerp(firstSelectedPosition, lastSelectedPosition, spacingMultiplier * i);
                    }

                    for (int i = 0; i < _currentAligningObjects.Count; i++)
                    {
                        // With no face aligned, every model forgets its aligned sides.
                        _currentAligningObjects[i].alignableObject.RemoveAlignedSides();
                    }
                    break;

                case 1:
                    bool singleAlign = true;
                    switch (largestAxis)
                    {
                        case Axis.X:
                            lastSelectedPosition = new Vector3(lastSelectedPosition.x, firstSelectedPosition.y, firstSelectedPosition.z);
                            // When the only aligned axis is also the spacing axis, singleAlign
                            // turns false and the plane snap below is skipped.
                            if (alignedAxis[0] == Axis.X)
                            {
                                singleAlign = false;
                            }
                            break;
                        case Axis.Y:
                            lastSelectedPosition = new Vector3(firstSelectedPosition.x, lastSelectedPosition.y, firstSelectedPosition.z);
                            if (alignedAxis[0] == Axis.Y)
                            {
                                singleAlign = false;
                            }
                            break;
                        case Axis.Z:
                            lastSelectedPosition = new Vector3(firstSelectedPosition.x, firstSelectedPosition.y, lastSelectedPosition.z);
                            if (alignedAxis[0] == Axis.Z)
                            {
                                singleAlign = false;
                            }
                            break;
                    }

                    _currentAligningObjects[_currentAligningObjects.Count - 1].gameObject.transform.position = lastSelectedPosition;
                    for (int i = 1; i < _currentAligningObjects.Count - 1; i++)
                    {
                        _currentAligningObjects[i].gameObject.transform.position = Vector3.Lerp(firstSelectedPosition, lastSelectedPosition, spacingMultiplier * i);
                    }

                    if (singleAlign)
                    {
                        // The plane coordinate on the aligned axis comes from the drag's last best
                        // hit.
                        float wantedPosition = 0;
                        switch (alignedAxis[0])
                        {
                            case Axis.X:
                                wantedPosition = bestRay.point.x;
                                break;
                            case Axis.Y:
                                wantedPosition = bestRay.point.y;
                                break;
                            case Axis.Z:
                                wantedPosition = bestRay.point.z;
                                break;

                            case Axis.None:
                                break;
                        }
                        int indexOfClosestSide = 0;
                        float closest = Mathf.Infinity;
                        float temp = 0;
                        Vector3 alignedSidePoint = Vector3.zero;
                        for (int i = 0; i < _currentAligningObjects.Count; i++)
                        {
                            indexOfClosestSide = 0;
                            closest = Mathf.Infinity;
                            Vector3[] sidePoints = _currentAligningObjects[i].alignableObject.GetPositionOfSides();
                            Vector3 temporaryStore = Vector3.zero;
                            for (int j = 0; j < sidePoints.Length; j++)
                            {
                                temporaryStore = sidePoints[j];
                                switch (alignedAxis[0])
                                {
                                    case Axis.X:
                                        temporaryStore.x = wantedPosition;
                                        break;
                                    case Axis.Y:
                                        temporaryStore.y = wantedPosition;
                                        break;
                                    case Axis.Z:
                                        temporaryStore.z = wantedPosition;
                                        break;
                                }
                                // Only the aligned axis is replaced, so the distance is the gap
                                // along that axis. The side nearest the plane wins.
                                temp = Mathf.Abs(Vector3.Distance(sidePoints[j], temporaryStore));
                                if (temp < closest)
                                {
                                    closest = temp;
                                    indexOfClosestSide = j;
                                    alignedSidePoint = temporaryStore;
                                }
                            }
                            // The offset is non-zero only on the aligned axis. The model slides
                            // onto the plane without leaving the spacing line, and the side is
                            // recorded as aligned.
                            _currentAligningObjects[i].gameObject.transform.position += alignedSidePoint - sidePoints[indexOfClosestSide];
                            _currentAligningObjects[i].alignableObject.AddAlignedSide(indexOfClosestSide);
                        }
                    }

                    // The one-axis path returns here so the general loop below does not run a
                    // second snap.
                    return;
                case 2:
                    break;
                case 3:
                    return;
            }

            for (int j = 0; j < alignedAxis.Count; j++)
            {
                float wantedPosition = 0.0f;
                switch (alignedAxis[j])
                {
                    case Axis.X:
                        // An axis whose flags are unchanged since the grab began is skipped, and
                        // so is the spacing axis. Only an axis that changed during this grab is
                        // snapped to bestRay.
                        if (previousAlignedStates[0] == currentAlignedStates[0] && previousAlignedStates[1] == currentAlignedStates[1] ||
                            largestAxis == Axis.X)
                        {
                            continue;
                        }
                        wantedPosition = bestRay.point.x;
                        break;
                    case Axis.Y:
                        if (previousAlignedStates[2] == currentAlignedStates[2] && previousAlignedStates[3] == currentAlignedStates[3] ||
                            largestAxis == Axis.Y)
                        {
                            continue;
                        }
                        wantedPosition = bestRay.point.y;

                        break;
                    case Axis.Z:
                        if (previousAlignedStates[4] == currentAlignedStates[4] && previousAlignedStates[5] == currentAlignedStates[5] ||
                            largestAxis == Axis.Z)
                        {
                            continue;
                        }
                        wantedPosition = bestRay.point.z;
                        break;
                    case Axis.None:
                        break;
                }
                // The same nearest-side search as the one-axis case, repeated for each changed
                // axis in turn.
                int indexOfClosestSide = 0;
                float closest = Mathf.Infinity;
                float temp = 0;
                Vector3 alignedSidePoint = Vector3.zero;
                for (int i = 0; i < _currentAligningObjects.Count; i++)
                {
                    indexOfClosestSide = 0;
                    closest = Mathf.Infinity;
                    Vector3[] sidePoints = _currentAligningObjects[i].alignableObject.GetPositionOfSides();
                    Vector3 temporaryStore = Vector3.zero;
                    for (int k = 0; k < sidePoints.Length; k++)
                    {
                        temporaryStore = sidePoints[k];
                        switch (alignedAxis[j])
                        {
                            case Axis.X:
                                temporaryStore.x = wantedPosition;
                                break;
                            case Axis.Y:
                                temporaryStore.y = wantedPosition;
                                break;
                            case Axis.Z:
                                temporaryStore.z = wantedPosition;
                                break;
                        }
                        temp = Mathf.Abs(Vector3.Distance(sidePoints[k], temporaryStore));
                        if (temp < closest)
                        {
                            closest = temp;
                            indexOfClosestSide = k;
                            alignedSidePoint = temporaryStore;
                        }
                    }
                    // Each model moves only along the current axis, so a snap on a later axis
                    // keeps the earlier ones.
                    _currentAligningObjects[i].gameObject.transform.position += alignedSidePoint - sidePoints[indexOfClosestSide];
                    _currentAligningObjects[i].alignableObject.AddAlignedSide(indexOfClosestSide);
                }
            }
        }

        /// <summary>
        /// Given 3 values representing a given axis as a parameter, it will calculate the axis with the largest value.
        /// </summary>
        private Axis CalculateLargestAxis(float absX, float absY, float absZ, List<Axis> limitingAxis)
        {
            // Comparisons are strict, so ties go to the earlier axis. For example, (1,1,0.5) gives
            // X. When all three values are zero, the result is None.
            Axis largestAxis = Axis.None;
            float largestNumber = 0.0f;

            if (absX > largestNumber)
            {
                largestNumber = absX;
                largestAxis = Axis.X;
            }

            if (absY > largestNumber)
            {
                largestNumber = absY;
                largestAxis = Axis.Y;
            }

            if (absZ > largestNumber)
            {
                largestNumber = absZ;
                largestAxis = Axis.Z;
            }

            return largestAxis;
        }

        private void Start()
        {
            // The singletons are cached here, so every other method depends on Start having run.
            _gestureManager = GestureManager.Instance;
            _alignmentSnappingManager = AlignmentSnappingManager.Instance;
            _pointerRayHandler = GazeManager.Instance.PointerRay;
            _trackingPoint = new GameObject("MultiAlignTrackingPoint").transform;
            // Passing false for worldPositionStays puts the tracking point at the handler's local
            // origin. From then on it moves with the controller.
            _trackingPoint.SetParent(_gestureManager.PrimaryControllerGestureHandler.transform, false);
            alignmentIndicator.SetActive(false);
        }

        private void OnDestroy()
        {
            // Unsubscribing only when subscribed keeps this in step with EnabledAlignment and
            // DisableAlignment.
            if (_hasEvents)
            {
                _gestureManager.PrimaryControllerGestureHandler.TriggerPressed -= StartGripping;
                _gestureManager.PrimaryControllerGestureHandler.TriggerReleased -= StopGripping;
            }

            if (_trackingPoint != null)
            {
                // The tracking point lives under the controller, not under this object, so it has
                // to be destroyed here explicitly.
                Destroy(_trackingPoint.gameObject);
            }
        }

        private enum Axis
        {
            /// <summary>
            /// None is the value CalculateLargestAxis returns when no axis has a non-zero value.
            /// </summary>
            X,
            Y,
            Z,
            None
        }

        private enum MultiAlignState
        {
            /// <summary>
            /// None means trigger presses are ignored, while the selection is kept.
            /// </summary>
            Selecting,
            Aligning,
            None
        }

        /// <summary>
        /// Data structure for multi-aligning.
        /// </summary>
        private struct AligningObject
        {
            /// <summary>
            /// The parent of the AlignableObject's transform. It is the key for deciding whether a
            /// model is selected, and the transform that MonitorGrab reparents and
            /// SpaceAligningModels moves.
            /// </summary>
            public GameObject gameObject;
            public AlignableObject alignableObject;
            public ComponentInstance componentInstance;
            public Transform previousParentTransform;
        }
    }
}
