/*
 * Drives a box gizmo around one or more selected models. It wraps them under a shared root, sizes
 * and lays out rotate, move and sectioning handles around their bounds, and turns pointer-ray
 * motion into rotation, translation, drop-to-surface snapping and section plane movement. A caller
 * runs EncapsulateModel, which starts a coroutine that reparents the targets, resizes the box and
 * re-arms sectioning. While that coroutine runs, a further encapsulate or disable request is
 * stored and replayed when it finishes. HandleManipulationBegun takes an undo snapshot and does
 * per-handle setup, Update then calls TransformTarget each frame while a handle is active, and
 * HandleManipulationEnded completes the undo action, restores layers and colliders and unlocks the
 * handles. During non-sectioning drags the root pose is sent to the manipulation listener every
 * half second.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Solrelia.Minimap;
using Solrelia.OpenXR;
using UnityEngine;
using XR;
using XR.Assembly;
using XR.MultiUserClient;
using XR.ProductionLayout;
using XR.QuadTree;
using XR.Utility;

namespace Solrelia.ModelManipulation
{
    /// <summary>
    /// Holds the whole session in fields: the current targets and their original parents, the root
    /// being moved, the active handle type, the grab and pointer points, and the snap and rotation
    /// state. These must stay consistent between HandleManipulationBegun, the per-frame
    /// TransformTarget and HandleManipulationEnded.
    /// </summary>
    public class ManipulationHandler : MonoBehaviour
    {
        [SerializeField] private ManipulationManager _manipulationManager;
        /// <summary>
        /// Root object of the box and its handles. It is hidden while an encapsulate run is in
        /// progress and shown again once the layout is done.
        /// </summary>
        [SerializeField] protected GameObject _manipulationBoxVisuals;
        /// <summary>
        /// Transform of the box visuals. It is reparented under the scenery item or the shared
        /// manipulatable root, and its parent becomes _manipulationBoxRoot, the transform that
        /// drags actually move.
        /// </summary>
        [SerializeField] protected Transform _manipulationBoxVisualsTransform;

        /// <summary>
        /// Reassigned at runtime to one entry of SectionPlanes, selected by handle index, so the
        /// serialized value only matters until the first sectioning interaction.
        /// </summary>
        [SerializeField] private Transform SectionPlane;
        [SerializeField] private SectioningManager SectioningManager;

        /// <summary>
        /// Shown during Position drags at the surface point found below the box, scaled to the box
        /// footprint and oriented along the box's in-surface axis.
        /// </summary>
        [SerializeField] private GameObject FloorIndicator;
        /// <summary>
        /// Layers hit by the surface raycasts used for the on-surface check and for drop-to-surface
        /// detection.
        /// </summary>
        [SerializeField] private LayerMask LayerMask;

        [Header("BoundsBox")]
        /// <summary>
        /// Centre Point of the Manipulation Box
        /// </summary>
        [SerializeField] private Transform BoundsBox;

        [Header("Handles")]
        [Space]
        [Header("Box")]
        [SerializeField] private Transform BoxHandle;

        /// <summary>
        /// Reference for the Rotate X Handles, x value in array needed for each axis change
        /// </summary>
        [Header("RotateX")]
        [SerializeField] private Transform[] RotateXHandles = new Transform[4];

        /// <summary>
        /// Reference for the Rotate Y Handles, x value in array needed for each axis change
        /// </summary>
        [Header("RotateY")]
        [SerializeField] private Transform[] RotateYHandles = new Transform[4];

        /// <summary>
        /// Reference for the Rotate Z Handles, x value in array needed for each axis change
        /// </summary>
        [Header("RotateZ")]
        [SerializeField] private Transform[] RotateZHandles = new Transform[4];

        /// <summary>
        /// Reference for the Free Rotate Handles, x value in array needed for each axis change
        /// </summary>
        [Header("FreeRotate")]
        [SerializeField] private Transform[] FreeRotateHandles = new Transform[8];

        /// <summary>
        /// Reference for the Orthogonal Position X Handles, x value in array needed for each axis change
        /// </summary>
        [Header("OrthogonalPositionX")]
        [SerializeField] protected Transform[] OrthogonalPosXHandles = new Transform[2];

        /// <summary>
        /// Reference for the Orthogonal Position Y Handles, x value in array needed for each axis change
        /// </summary>
        [Header("OrthogonalPositionY")]
        [SerializeField] protected Transform[] OrthogonalPosYHandles = new Transform[2];

        /// <summary>
        /// Reference for the Orthogonal Position Z Handles, x value in array needed for each axis change
        /// </summary>
        [Header("OrthogonalPositionZ")]
        [SerializeField] protected Transform[] OrthogonalPosZHandles = new Transform[2];

        /// <summary>
        /// Reference for the Sectioning Handles
        /// </summary>
        [Header("Sectioning")]
        [SerializeField] private Transform[] SectioningHandles = new Transform[6];

        /// <summary>
        /// Reference for the Sectioning PLanes
        /// </summary>
        [Header("Section Planes")]
        [SerializeField] private Transform[] SectionPlanes = new Transform[6];
        /// <summary>
        /// Travel limits for the active section plane, set when a sectioning handle is grabbed. The
        /// max is the handle position and the min is its mirror through the box centre. Example:
        /// centre (0,0,0) and handle (0.5,0,0) give min (-0.5,0,0) and a limit distance of 0.5.
        /// </summary>
        private Vector3 _maxSectioningPosition = Vector3.zero;
        private Vector3 _minSectioningPosition = Vector3.zero;

        [Header("Sectioning Box")]
        [SerializeField] private GameObject SectioningBox;

        [Header("Sectioning Updater")]
        [SerializeField] private SectionBoxUpdater _sectionBoxUpdater;

        [Header("Layer Masks")]
        [SerializeField] private LayerMask _cadModelLayer;
        /// <summary>
        /// Position drags move the dragged model's CAD-layer colliders to this layer, so surface
        /// raycasts do not hit the model being carried. HandleManipulationEnded moves them back.
        /// </summary>
        [SerializeField] private LayerMask _ignoreRaycastLayer;

        /// <summary>
        /// Both fields are fetched from singletons in Awake and are assumed present for the
        /// lifetime of the component.
        /// </summary>
        private GestureManager _gestureManager;
        private GazeRayHandler _pointerRayHandler;

        /// <summary>
        /// The transform that drags actually move and rotate. It is the parent of the box visuals:
        /// the scenery item itself, the shared manipulatable root, or whatever parent the visuals
        /// had when no targets were passed.
        /// </summary>
        protected Transform _manipulationBoxRoot;

        /// <summary>
        /// The previous handle type is kept so that starting any other handle after a sectioning
        /// drag can close out that section plane and broadcast its final position.
        /// </summary>
        private ManipulationHandle.HandleType _currentActiveHandleType;
        private ManipulationHandle.HandleType _previousActiveHandleType;

        /// <summary>
        /// Pointer and grab points all lie at _pointerDistance along the gaze ray. The current grab
        /// point is the initial grab point plus the pointer's movement since the grab began.
        /// </summary>
        private Vector3 _initialPointerPosition;
        private Vector3 _currentPointerPosition;

        private Vector3 _initialGrabPoint;
        private Vector3 _currentGrabPoint;

        /// <summary>
        /// Root position when the grab began. Position and orthogonal drags offset from it rather
        /// than accumulating per-frame deltas, except for scenery, which rebases it every frame.
        /// </summary>
        private Vector3 _initialStartPoint;
        private Vector3 _currentManipulationAxis;

        private Vector3 _oppositeCorner;

        private Vector3 _initialScale;
        private Vector3 _scaleDirection;

        /// <summary>
        /// Ray length captured at grab time and held fixed, so the pointer point moves on a sphere
        /// of that radius around the ray origin for the whole drag.
        /// </summary>
        private float _pointerDistance;

        /// <summary>
        /// Index-aligned with _currentManipulatablesParents. Entry i of the parents array is the
        /// original parent of target i, and undo poses are read in that parent's space.
        /// </summary>
        private IManipulatable[] _currentManipulatables;
        private UnityEngine.Transform[] _currentManipulatablesParents;

        /// <summary>
        /// Drop-to-surface state. _dropToFloorUp is the surface normal, or world up for specially
        /// tagged hits, and _floorIndicatorSize is the box footprint used to scale the indicator.
        /// </summary>
        private bool _dropToFloorAvailable = true;
        private Vector3 _dropToFloorUp = Vector3.up;
        private Vector3 _dropToFloorPoint = Vector3.zero;
        private Vector3 _floorIndicatorSize = Vector3.zero;

        /// <summary>
        /// Rotation animation endpoints set by TouchDownHandler and interpolated in
        /// TransformTarget. With _rotateSpeed 4 the interpolation parameter reaches 1 after 0.25
        /// seconds, so a quarter turn takes a quarter second.
        /// </summary>
        private Quaternion _startRotation = Quaternion.identity;
        private Quaternion _targetRotation = Quaternion.identity;

        private float _rotateSpeed = 4.0f;

        /// <summary>
        /// Created once on first use and reused for every later multi-target or non-scenery
        /// encapsulation. The section box updater is told about it at creation.
        /// </summary>
        private GameObject _manipulatableRoot;

        /// <summary>
        /// Added to each box dimension after the minimum-size clamp, divided by the model scale so
        /// it stays a fixed world thickness.
        /// </summary>
        private const float PADDING = 0.01f;
        private Vector3 _currentBoundingBoxSize = Vector3.zero;
        private float _viewScale;

        private TransformConstraints _currentConstraints;
        private GameObject _constraintObject;

        /// <summary>
        /// World offset from the box centre to the bottom of the box collider directly below it.
        /// Surface checks are cast from this point, so the snap distance counts from the box's
        /// underside.
        /// </summary>
        private Vector3 _pointOnBoundsOffset = Vector3.zero;

        /// <summary>
        /// The last sectioning handle grabbed. Limits are recomputed only when a different handle
        /// is taken, and clearing the field forces recomputation next time.
        /// </summary>
        private Transform _lastInteractedSectioningHandle;
        private float _sectioningMagnitude;

        /// <summary>
        /// Snap distance bounds. MinSnapDistance is also the smallest allowed box dimension in
        /// ResizeManipulationBox. SnapPercent 0.25 of the indicator diagonal gives the snap
        /// distance: a footprint (2,1,2) has magnitude 3, so the distance is 0.75, inside the [0.2,
        /// 2] clamp.
        /// </summary>
        private const float MaxSnapDistance = 2f;
        private const float MinSnapDistance = 0.2f;
        private const float smallPositionOffset = 0.001f;
        private const float SnapPercent = 0.25f;
        /// <summary>
        /// surfaceCheckTolerance is the half-length of the ray that tests whether the box starts a
        /// drag resting on a surface. surfaceUnsnapDistance is how far the grab point must rise
        /// before a resting box leaves the surface. Both are multiplied by _viewScale.
        /// </summary>
        private const float surfaceCheckTolerance = 0.005f;
        private const float surfaceUnsnapDistance = 0.5f;

        private RaycastHit _hitInfo;

        /// <summary>
        /// _dropToFloorPossible is true only while the last drag frame found a valid surface, and
        /// HandleManipulationEnded performs the drop only then. _isOnSurface locks the vertical
        /// position during Position drags.
        /// </summary>
        private Vector3 _lowerCentre;
        private float _dropSnapDistance;
        private bool _dropToFloorPossible;
        private bool _isOnSurface;
        private bool _manipStartedInTableTop;

        private List<Collider> _colliders;
        /// <summary>
        /// Quad trees gathered at the start of a Position drag in transition mode. Their colliders
        /// are disabled during the drag and re-enabled at the end.
        /// </summary>
        private List<QuadTree> _quadTrees;
        /// <summary>
        /// Collider on BoxHandle, fetched lazily. It is the only collider FindPointOnBounds
        /// raycasts against.
        /// </summary>
        private Collider _boundsCollider;
        /// <summary>
        /// All colliders under the box visuals. They are disabled for the duration of a
        /// manipulation and re-enabled in HandleManipulationEnded.
        /// </summary>
        private List<Collider> _handleColliders;

        /// <summary>
        /// Touchpad quarter-turn animation state. _isRotating blocks new touch presses until the
        /// current turn finishes or the drag ends.
        /// </summary>
        private bool _isRotating;
        private bool _rotateX;
        private float _rotateAmount;
        private float _rotationTime;

        /// <summary>
        /// Set when a single target sits under a SceneryAssembly. In that case the box is parented
        /// directly to the item, no shared root is used, and moves are applied incrementally each
        /// frame.
        /// </summary>
        private bool _isSceneryAssy;
        private GameObject _sceneryRoot;

        private int _currentSectioningHandleIndex;

        private bool _setupComplete;
        private bool _isTracking;

        /// <summary>
        /// Snapshot of the local poses of the base disassembled scenery instances, taken when the
        /// root scenery model is encapsulated. HasRootManipulationBoxChanged compares against it.
        /// </summary>
        private System.Collections.Generic.List<DisassembledComponentStruct> _currentDesignReviewDisassembledComponents = new List<DisassembledComponentStruct>();

        /// <summary>
        /// Interval in seconds between pose broadcasts in TrackTransform.
        /// </summary>
        private const float UPDATE_TIME = 0.5f;

        /// <summary>
        /// All handles under the box visuals, including inactive ones. They are fetched once and
        /// reused for locking, control level and constraint updates.
        /// </summary>
        private ManipulationHandle[] manipulationHandles;
        /// <summary>
        /// Target under which a client-side shared root was parented. Its section box updater link
        /// is cleared when that parenting ends.
        /// </summary>
        private ComponentInstance _currentClientParentedComponent;

        /// <summary>
        /// Undo action built in HandleManipulationBegun with the before-pose.
        /// HandleManipulationEnded fills in the after-pose, registers the action and resets both
        /// fields.
        /// </summary>
        private XR.UndoRedo.IUndoAction undoAction;
        private UndoActionType undoActionType;

        /// <summary>
        /// Temporary pivot for scenery quarter turns. It is created at the start of a turn and
        /// destroyed when the turn completes.
        /// </summary>
        private Transform _rotationPoint;

        public IManipulatable[] ActiveObjects { get { return _currentManipulatables; } }

        public bool SetupComplete {  get { return _setupComplete; } }

        /// <summary>
        /// True only while the Position handle is active. A free drag of the whole box suppresses
        /// navigation.
        /// </summary>
        public bool NavigationDisabled
        {
            get
            {
                if (_currentActiveHandleType != ManipulationHandle.HandleType.Position)
                {
                    return false;
                }
                return true;
            }
        }

        public bool ProcessingEncapsulate { get { return _processingEncapsulate; } }

        public bool IsEncapsulatingCollapsedDesignReview { get { return _encapsulatedCollapsedDesignReview; } }

        /// <summary>
        /// Axis determination used in primarily in DropToSurface()
        /// </summary>
        private enum Axis
        {
            Undetermined,
            Up,
            Right,
            Forward
        }

        /// <summary>
        /// Local pose of one disassembled scenery instance, recorded in list order so it can be
        /// compared index by index later.
        /// </summary>
        private struct DisassembledComponentStruct
        {
            public int InstanceID;
            public Vector3 LocalPosition;
            public Quaternion LocalRotation;
        }

        /// <summary>
        /// Only one deferred request is kept. Each EncapsulateModel or DisableManipulationBox call
        /// made while a run is in progress replaces the one before it.
        /// </summary>
        private bool _processingEncapsulate = false;
        private Action _delayedProcessAction;
        private List<GameObject> _foundColliders;
        /// <summary>
        /// Layer indices derived in Awake from single-layer masks, used by SetObjectsToLayer.
        /// </summary>
        private int _cadModelLayerValue;
        private int _ignoreRaycastLayerValue;
        private bool _encapsulatedCollapsedDesignReview;

        /// <summary>
        /// Cached result of the last closest-axis test against the surface normal.
        /// _currentAxisOrientationDirection is the box axis nearest the normal,
        /// _currentAxisDirection is a box axis used to orient the indicator, and the bool records
        /// whether the nearest axis points with or against the normal.
        /// </summary>
        private Axis _currentAxis = Axis.Undetermined;
        private Vector3 _currentAxisDirection = Vector3.zero;
        private Vector3 _currentAxisOrientationDirection = Vector3.zero;
        private bool _currentAxisDirectionMatchesOrientation = true;

        /// <summary>
        /// Grid snapping for drags, read once per grab. With increment 0.25, a coordinate of 1.37
        /// rounds to 5 steps, giving 1.25.
        /// </summary>
        private bool _incrementMove = false;
        private float _incrementValue = 0.0f;


        /// <summary>
        /// Starts the encapsulation coroutine. If one is already running, the call is stored as the
        /// deferred action and runs when that run finishes; the closure captures this call's
        /// arguments.
        /// </summary>
        public void EncapsulateModel(bool recalculateSize = false, IManipulatable[] manipulatables = null, bool dropToFloorAvailable = true, bool clientRepresentation = false, Vector3[] transformData = null, IConstrainable constrainable = null)
        {
            if (_processingEncapsulate)
            {
                Debug.LogWarning("Delaying Encapsulate");
                _delayedProcessAction = delegate () { StartCoroutine(MonitorEncapsulateModel(recalculateSize, manipulatables, dropToFloorAvailable, clientRepresentation, transformData, constrainable)); };
                return;
            }

            StartCoroutine(MonitorEncapsulateModel(recalculateSize, manipulatables, dropToFloorAvailable, clientRepresentation, transformData, constrainable));
        }

        /// <summary>
        /// The order matters: HandleManipulationEnded must run before ClearHandlerVariables,
        /// because it reads the current targets and their original parents to complete the undo
        /// action. If an encapsulation is in progress, the whole sequence is deferred and replaces
        /// any earlier deferred request.
        /// </summary>
        public virtual void DisableManipulationBox(Transform _defaultParentTransform = null)
        {
            if (_processingEncapsulate)
            {
                _delayedProcessAction = delegate () 
                {
                    HandleManipulationEnded();
                    ClearHandlerVariables();
                    if (_defaultParentTransform != null)
                    {
                        _manipulationBoxVisualsTransform.SetParent(_defaultParentTransform, false);
                    }
                    _manipulationBoxVisuals.SetActive(false);
                };

                return;
            }

            HandleManipulationEnded();
            ClearHandlerVariables();
            if (_defaultParentTransform != null)
            {
                _manipulationBoxVisualsTransform.SetParent(_defaultParentTransform, false);
            }
            _manipulationBoxVisuals.SetActive(false);
        }

        /// <summary>
        /// Called when a handle is grabbed. It records the undo before-pose, fixes the pointer
        /// distance and grab points, computes the axis or surface state for the handle type, and
        /// starts pose tracking. It assumes encapsulation has run, since it uses
        /// _manipulationBoxRoot and manipulationHandles.
        /// </summary>
        public virtual void HandleManipulationBegun(ManipulationHandle.HandleType handleType, ManipulationHandle handle)
        {
            var handleTransform = handle.transform;

            // Every handle is locked, and each is told whether it is the one being dragged.
            foreach (var manipulationHandle in manipulationHandles)
            {
                manipulationHandle.SetInteractionLockedState(true, manipulationHandle == handle);
            }

            // _viewScale is the base scene's uniform x scale and scales the surface tolerances,
            // unsnap distance and snap distance. It defaults to 1 when no base manager exists.
            if (BaseComponentManagerBase.Instance != null)
            {
                _viewScale = BaseComponentManagerBase.Instance.transform.localScale.x;
            }
            else
            {
                _viewScale = 1.0f;
            }

            if (_boundsCollider == null)
            {
                _boundsCollider = BoxHandle.GetComponent<Collider>();
            }

            // The box underside offset is taken at grab time. It is refreshed during touchpad
            // turns because rotation changes which face is lowest.
            FindPointOnBounds(out Vector3 pointOnBounds);

            _pointOnBoundsOffset = pointOnBounds - BoxHandle.position;

            if (_handleColliders == null)
            {
                _handleColliders = new List<Collider>(_manipulationBoxVisuals.GetComponentsInChildren<Collider>());
            }

            // Handle colliders stay disabled until HandleManipulationEnded re-enables them.
            foreach (var col in _handleColliders)
            {
                col.enabled = false;
            }

            if (_currentManipulatables != null)
            {
                foreach (var manipulatable in _currentManipulatables)
                {
                    manipulatable.ManipulationStart(true);
                }

                // Sectioning drags take no undo snapshot. Other handles build one of three undo
                // actions depending on the number of targets and whether the single target is
                // scenery.
                if (handleType != ManipulationHandle.HandleType.Sectioning)
                {
                    if (_currentManipulatables.Length > 1)
                    {
                        XR.UndoRedo.UndoRedoModelStruct[] movedComponentStruct = new XR.UndoRedo.UndoRedoModelStruct[_currentManipulatables.Length];
                        for (int i = 0; i < _currentManipulatables.Length; i++)
                        {
                            var currentMovingComponent = _currentManipulatables[i].Transform.GetComponent<ComponentInstance>();
                            XR.UndoRedo.UndoRedoModelStruct currentMovedComponentStruct = new XR.UndoRedo.UndoRedoModelStruct
                            {
                                _instanceID = currentMovingComponent.AlternativeComponentModel == null ? currentMovingComponent.InstanceId : currentMovingComponent.AlternativeComponentModel.OriginalComponentModel.ComponentInstance.InstanceId,
                                _undoPositions = new[] { Vector3.zero }, _undoRotations = new[] { Quaternion.identity },
                                _redoPositions = new[] { Vector3.zero }, _redoRotations = new[] { Quaternion.identity }
                            };

                            // Each target is briefly moved back under its original parent so the
                            // recorded local pose is in that parent's space and not the shared
                            // root's. It is then returned to the shared root unchanged.
                            if (_currentManipulatablesParents != null && _currentManipulatablesParents[i] != null)
                            {
                                var currentParent = _currentManipulatables[i].Transform.parent;
                                _currentManipulatables[i].Transform.SetParent(_currentManipulatablesParents[i]);
                                currentMovedComponentStruct._undoPositions[0] = currentMovingComponent.transform.localPosition;
                                currentMovedComponentStruct._undoRotations[0] = currentMovingComponent.transform.localRotation;
                                _currentManipulatables[i].Transform.SetParent(currentParent);
                            }
                            else
                            {
                                currentMovedComponentStruct._undoPositions[0] = currentMovingComponent.transform.localPosition;
                                currentMovedComponentStruct._undoRotations[0] = currentMovingComponent.transform.localRotation;
                            }
                            
                            movedComponentStruct[i] = currentMovedComponentStruct;
                        }

                        undoAction = new XR.UndoRedo.MultiModelMoveAction(movedComponentStruct);
                        undoActionType = UndoActionType.MultiModelMove;
                    }
                    else
                    {
                        var currentMovingComponent = _currentManipulatables[0].Transform.GetComponent<ComponentInstance>();

                        if (_isSceneryAssy)
                        {
                            if (_currentManipulatablesParents != null && _currentManipulatablesParents[0] != null)
                            {
                                var currentParent = _currentManipulatables[0].Transform.parent;
                                _currentManipulatables[0].Transform.SetParent(_currentManipulatablesParents[0]);
                                undoAction = new XR.UndoRedo.MoveSceneryAction(currentMovingComponent.FullPath, currentMovingComponent.transform.localPosition, currentMovingComponent.transform.localRotation);
                                _currentManipulatables[0].Transform.SetParent(currentParent);
                            }
                            else
                            {
                                undoAction = new XR.UndoRedo.MoveSceneryAction(currentMovingComponent.FullPath, currentMovingComponent.transform.localPosition, currentMovingComponent.transform.localRotation);
                            }

                            undoActionType = UndoActionType.MoveScenery;
                        }
                        else
                        {
                            var currentOriginalComponentInstanceID = currentMovingComponent.AlternativeComponentModel == null ? currentMovingComponent.InstanceId : currentMovingComponent.AlternativeComponentModel.OriginalComponentModel.ComponentInstance.InstanceId;
                            
                            if (_currentManipulatablesParents != null && _currentManipulatablesParents[0] != null)
                            {
                                var currentParent = _currentManipulatables[0].Transform.parent;
                                _currentManipulatables[0].Transform.SetParent(_currentManipulatablesParents[0]);
                                undoAction = new XR.UndoRedo.MoveAction(currentOriginalComponentInstanceID, currentMovingComponent.transform.localPosition, currentMovingComponent.transform.localRotation);
                                _currentManipulatables[0].Transform.SetParent(currentParent);
                            }
                            else
                            {
                                undoAction = new XR.UndoRedo.MoveAction(currentOriginalComponentInstanceID, currentMovingComponent.transform.localPosition, currentMovingComponent.transform.localRotation);
                            }
                            undoActionType = UndoActionType.Move;
                        }
                    }
                }

                // Undo is turned off for the whole manipulation and turned back on in
                // HandleManipulationEnded.
                XR.UndoRedo.UndoManager.Instance.SetState(false);
            }
            else if (handleType != ManipulationHandle.HandleType.Sectioning)
            {
                // With no targets the box manipulates the visualisation itself. The root's local
                // pose and uniform x scale are stored.
                undoAction = new XR.UndoRedo.VisualisationManipulateAction(_manipulationBoxRoot.localPosition, _manipulationBoxRoot.localRotation, _manipulationBoxRoot.localScale.x);
                undoActionType = UndoActionType.VisualisationManipulate;
            }

            // Switching from a sectioning drag to any other handle hides the last section plane
            // and tells listeners where it was left.
            if (_previousActiveHandleType == ManipulationHandle.HandleType.Sectioning && handleType != ManipulationHandle.HandleType.Sectioning)
            {
                SectionPlane.gameObject.SetActive(false);
                _lastInteractedSectioningHandle = null;

                var activeObjectListener = ApplicationManager.Instance.ManipulationActionListener;
                if (activeObjectListener != null)
                {
                    activeObjectListener.PositionSectioningPlane(_currentSectioningHandleIndex, SectionPlane.localPosition);
                }
            }

            _currentActiveHandleType = handleType;

            // The current ray hit distance becomes the fixed ray length for the drag. The grab and
            // pointer points are both set at that distance along the gaze, so the first frame
            // produces no movement.
            _pointerDistance = (_pointerRayHandler.Position - _pointerRayHandler.Origin).magnitude;

            _initialGrabPoint = _pointerRayHandler.Origin + (_pointerRayHandler.GazeDirection * _pointerDistance);
            _currentGrabPoint = _initialGrabPoint;

            _initialPointerPosition = _pointerRayHandler.Origin + (_pointerRayHandler.GazeDirection * _pointerDistance);

            _initialStartPoint = _manipulationBoxRoot.position;

            _incrementValue = 0.0f;

            // Increment snapping is read once per grab, so changing the setting mid-drag has no
            // effect until the next grab.
            _incrementMove = (LayoutBehaviour.Instance != null && LayoutBehaviour.Instance.IncrementMove) ? true : false;
            
            if (_incrementMove)
            {
                _incrementValue = InteractionMenu.MenuRowLayoutManipulate.Instance.IncrementalMoveValue;
            }

            _pointerRayHandler.SetPointerLength(_pointerDistance);

            // Only sectioning sets this to false. Sectioning drags therefore never start
            // TrackTransform; their final position is sent when the drag ends.
            bool startedProcess = true;
            _currentAxis = Axis.Undetermined;
            // Rotate and orthogonal handles use the box visuals' local axis for their letter.
            // FreeRotate and Position have no case here and do not use _currentManipulationAxis.
            switch (handleType)
            {
                case ManipulationHandle.HandleType.RotateX:
                case ManipulationHandle.HandleType.OrthPositionX:
                {
                    _currentManipulationAxis = _manipulationBoxVisualsTransform.right;
                    break;
                }

                case ManipulationHandle.HandleType.RotateY:
                case ManipulationHandle.HandleType.OrthPositionY:
                {
                    _currentManipulationAxis = _manipulationBoxVisualsTransform.up;
                    break;
                }

                case ManipulationHandle.HandleType.RotateZ:
                case ManipulationHandle.HandleType.OrthPositionZ:
                {
                    _currentManipulationAxis = _manipulationBoxVisualsTransform.forward;
                    break;
                }

                case ManipulationHandle.HandleType.Position:
                {
                    _gestureManager.SetNavigationEnabled(false);
                    
                    // Colliders on the CAD layer under the root are collected and moved to the
                    // ignore-raycast layer, so the drop and surface raycasts see only the scene
                    // around the dragged model.
                    _foundColliders = new List<GameObject>();
                    foreach (var col in new List<Collider>(_manipulationBoxVisualsTransform.parent.GetComponentsInChildren<Collider>()))
                    {
                        var o = col.gameObject;

                        if (o.layer == _cadModelLayerValue)
                        {
                            _foundColliders.Add(o);
                        }
                    }

                    UnityHelpers.SetObjectsToLayer(_foundColliders, _ignoreRaycastLayerValue);

                    // In transition mode, quad-tree items, containers and trees under the root are
                    // reset and the tree colliders turned off for the drag.
                    if (ApplicationManager.Instance.IsTransitionMode)
                    {
                        foreach (var quad in new List<QuadTreeItem>(_manipulationBoxVisualsTransform.parent.GetComponentsInChildren<QuadTreeItem>()))
                        {
                            quad.ForceReset();
                        }

                        foreach (var quad in new List<QuadTreeBoxContainer>(_manipulationBoxVisualsTransform.parent.GetComponentsInChildren<QuadTreeBoxContainer>()))
                        {
                            quad.ForceReset();
                        }

                        _quadTrees = new List<QuadTree>(_manipulationBoxVisualsTransform.parent.GetComponentsInChildren<QuadTree>());
                        foreach (var quad in _quadTrees)
                        {
                            quad.ForceReset();
                        }

                        SetQuadTreeEnabledState(_quadTrees, false);
                    }

                    // In table-top layout the indicator footprint and maximum snap distance are
                    // divided by 10, offsetting the factor of 10 applied to _floorIndicatorSize in
                    // ResizeManipulationBox.
                    if (_dropToFloorAvailable)
                    {
                        var checkTolerance = surfaceCheckTolerance * _viewScale;
                        var maxPossibleSnapDistance = _floorIndicatorSize.magnitude;
                        var floorIndicatorSize = _floorIndicatorSize;
                        if (LayoutBehaviour.Instance != null && LayoutBehaviour.Instance.IsTableTop)
                        {
                            floorIndicatorSize /= 10;
                            maxPossibleSnapDistance /= 10;
                        }
                        FloorIndicator.transform.localScale = floorIndicatorSize;

                        _dropSnapDistance = Mathf.Clamp(maxPossibleSnapDistance * SnapPercent, MinSnapDistance, MaxSnapDistance);

                        // A short ray from just above to just below the box's lowest face centre
                        // decides whether the box starts resting on a surface. With _viewScale 1
                        // the ray runs from 0.005 above to 0.005 below.
                        var checkOrigin = GetLowerCentre();
                        checkOrigin.y += checkTolerance;

                        if (Physics.Raycast(checkOrigin, Vector3.down, out _hitInfo, checkTolerance * 2.0f, LayerMask.value))
                        {
                            _isOnSurface = true;
                        }
                        else
                        {
                            _isOnSurface = false;
                        }
                    }
                    else
                    {
                        _isOnSurface = false;
                    }

                    // The touchpad handler is subscribed only for Position drags and unsubscribed
                    // in HandleManipulationEnded.
                    _gestureManager.PrimaryControllerGestureHandler.TouchPressed += TouchDownHandler;
                    _manipulationManager.SetOverlayState(true);
                    break;
                }

                case ManipulationHandle.HandleType.Sectioning:
                {
                    startedProcess = false;

                    // Limits are recomputed only when a different sectioning handle is grabbed.
                    // The plane for that handle becomes SectionPlane, with the handle as max and
                    // the mirrored point as min.
                    if (_lastInteractedSectioningHandle != handleTransform)
                    {
                        _lastInteractedSectioningHandle = handleTransform;
                        _currentSectioningHandleIndex = handleTransform.GetComponent<ManipulationHandle>().GetHandleIndex();
                        SectionPlane = SectionPlanes[_currentSectioningHandleIndex];
                        _maxSectioningPosition = handleTransform.position;
                        var rawVector = _maxSectioningPosition - _manipulationBoxVisualsTransform.position;
                        _sectioningMagnitude = Vector3.Magnitude(rawVector);
                        
                        _minSectioningPosition = _manipulationBoxVisualsTransform.position - rawVector;
                    }
                    SectioningBox.SetActive(true);
                    break;
                }
            }

            // The tracking coroutine is started once per manipulation. Setting _isTracking false
            // in HandleManipulationEnded stops it.
            if (!_isTracking && startedProcess)
            {
                _isTracking = startedProcess;
                StartCoroutine(TrackTransform());
            }
        }

        /// <summary>
        /// Reverses per-handle setup from HandleManipulationBegun, completes and registers the undo
        /// action, then resets handle state. It runs even when no handle is active, as
        /// DisableManipulationBox calls it, and the None type then skips every switch case.
        /// </summary>
        public void HandleManipulationEnded()
        {
            ManipulationHandle.HandleType currentModeType = _currentActiveHandleType;
            switch (currentModeType)
            {
                case ManipulationHandle.HandleType.Position:
                {
                    _gestureManager.PrimaryControllerGestureHandler.TouchPressed -= TouchDownHandler;
                    _manipulationManager.SetOverlayState(false);

                    // An unfinished touchpad turn is jumped to its target rotation, so the drop
                    // and the undo after-pose use the final orientation.
                    if (_isRotating)
                    {
                        _manipulationBoxRoot.rotation = _targetRotation;
                        _isRotating = false;
                        _rotationTime = 0.0f;
                    }

                    // The drop happens only if the last drag frame found a surface within snap
                    // distance and dropping is enabled for this encapsulation.
                    if (_dropToFloorPossible && _dropToFloorAvailable)
                    {
                        PerformDropToSurfaceIndicator();
                    }

                    // The colliders moved to the ignore layer at drag start are put back on the
                    // CAD layer.
                    UnityHelpers.SetObjectsToLayer(_foundColliders, _cadModelLayerValue);
                    
                    if (ApplicationManager.Instance.IsTransitionMode)
                    {
                        SetQuadTreeEnabledState(_quadTrees, true);
                    }

                    _manipulationManager.EnableNavigation();

                    // Scenery moves update the navigation meshes from the scenery root and the
                    // moved item.
                    if (_isSceneryAssy && NavigationManager.Instance != null)
                    {
                        NavigationManager.Instance.ModifyMeshes(_sceneryRoot.transform, _currentManipulatables[0].Transform);
                    }
                    
                    break;
                }

                case ManipulationHandle.HandleType.FreeRotate:
                case ManipulationHandle.HandleType.RotateX:
                case ManipulationHandle.HandleType.RotateY:
                case ManipulationHandle.HandleType.RotateZ:
                case ManipulationHandle.HandleType.OrthPositionX:
                case ManipulationHandle.HandleType.OrthPositionY:
                case ManipulationHandle.HandleType.OrthPositionZ:
                {
                    if (_isSceneryAssy && NavigationManager.Instance != null)
                    {
                        NavigationManager.Instance.ModifyMeshes(_sceneryRoot.transform, _currentManipulatables[0].Transform);
                    }
                    break;
                }

                // Ending a sectioning drag hides the travel box and broadcasts the plane's final
                // local position with its index.
                case ManipulationHandle.HandleType.Sectioning:
                {
                    SectioningBox.SetActive(false);
                    var activeObjectListener = ApplicationManager.Instance.ManipulationActionListener;
                    if (activeObjectListener != null)
                    {
                        activeObjectListener.PositionSectioningPlane(_currentSectioningHandleIndex, SectionPlane.localPosition);
                    }
                    break;
                }
            }

            // Each undo case reads the after-pose the same way the before-pose was read, including
            // the brief reparent to the original parent, so undo and redo are in the same space.
            if (_currentActiveHandleType != ManipulationHandle.HandleType.Sectioning && undoActionType != UndoActionType.None)
            {
                switch (undoActionType)
                {
                    case UndoActionType.MoveMulti:
                        var newPos = new[] { _manipulationBoxRoot.localPosition }; var newRot = new[] { _manipulationBoxRoot.localRotation };
                        (undoAction as XR.UndoRedo.MoveMultiAction).SetRedoPosition(newPos, newRot);
                        break;

                    case UndoActionType.MultiModelMove:
                        XR.UndoRedo.UndoRedoModelStruct[] movedComponentStruct = new XR.UndoRedo.UndoRedoModelStruct[_currentManipulatables.Length];
                        for (int i = 0; i < _currentManipulatables.Length; i++)
                        {
                            var currentMovingComponent = _currentManipulatables[i].Transform.GetComponent<ComponentInstance>();
                            XR.UndoRedo.UndoRedoModelStruct currentMovedComponentStruct = new XR.UndoRedo.UndoRedoModelStruct
                            {
                                _instanceID = currentMovingComponent.AlternativeComponentModel == null ? currentMovingComponent.InstanceId : currentMovingComponent.AlternativeComponentModel.OriginalComponentModel.ComponentInstance.InstanceId,
                                _redoPositions = new[] { Vector3.zero }, _redoRotations = new[] { Quaternion.identity }
                            };

                            if (_currentManipulatablesParents != null && _currentManipulatablesParents[i] != null)
                            {
                                var currentParent = _currentManipulatables[i].Transform.parent;
                                _currentManipulatables[i].Transform.SetParent(_currentManipulatablesParents[i]);
                                currentMovedComponentStruct._redoPositions[0] = currentMovingComponent.transform.localPosition;
                                currentMovedComponentStruct._redoRotations[0] = currentMovingComponent.transform.localRotation;
                                _currentManipulatables[i].Transform.SetParent(currentParent);
                            }
                            else
                            {
                                currentMovedComponentStruct._redoPositions[0] = currentMovingComponent.transform.localPosition;
                                currentMovedComponentStruct._redoRotations[0] = currentMovingComponent.transform.localRotation;
                            }

                            movedComponentStruct[i] = currentMovedComponentStruct;
                        }
                        (undoAction as XR.UndoRedo.MultiModelMoveAction).SetRedoPosition(movedComponentStruct);
                        break;

                    case UndoActionType.Move:
                    {
                        var currentMovingComponent = _currentManipulatables[0].Transform.GetComponent<ComponentInstance>();
                        if (_currentManipulatablesParents != null && _currentManipulatablesParents[0] != null)
                        {
                            var currentParent = _currentManipulatables[0].Transform.parent;
                            _currentManipulatables[0].Transform.SetParent(_currentManipulatablesParents[0]);
                            (undoAction as XR.UndoRedo.MoveAction).SetRedoPosition(currentMovingComponent.transform.localPosition, currentMovingComponent.transform.localRotation);
                            _currentManipulatables[0].Transform.SetParent(currentParent);
                        }
                        else
                        {
                            (undoAction as XR.UndoRedo.MoveAction).SetRedoPosition(currentMovingComponent.transform.localPosition, currentMovingComponent.transform.localRotation);
                        }
                        break;
                    }

                    case UndoActionType.MoveScenery:
                        var currentMovingScenery = _currentManipulatables[0].Transform.GetComponent<ComponentInstance>();
                        if (_currentManipulatablesParents != null && _currentManipulatablesParents[0] != null)
                        {
                            var currentParent = _currentManipulatables[0].Transform.parent;
                            _currentManipulatables[0].Transform.SetParent(_currentManipulatablesParents[0]);
                            (undoAction as XR.UndoRedo.MoveSceneryAction).SetRedoPosition(currentMovingScenery.transform.localPosition, currentMovingScenery.transform.localRotation);
                            _currentManipulatables[0].Transform.SetParent(currentParent);
                        }
                        else
                        {
                            (undoAction as XR.UndoRedo.MoveSceneryAction).SetRedoPosition(currentMovingScenery.transform.localPosition, currentMovingScenery.transform.localRotation);
                        }
                        break;

                    case UndoActionType.VisualisationManipulate:
                        (undoAction as XR.UndoRedo.VisualisationManipulateAction).SetRedoData(_manipulationBoxRoot.localPosition, _manipulationBoxRoot.localRotation, _manipulationBoxRoot.localScale.x);
                        break;
                }
                // The action is added locally first, then sent over the network if an undo
                // listener exists and the action supports network calls.
                XR.UndoRedo.UndoManager.Instance.Add(undoAction);

                if (ApplicationManager.Instance.UndoActionListener != null && undoAction as XR.UndoRedo.INetworkCaller != null)
                {
                    ((XR.UndoRedo.INetworkCaller)undoAction).NetworkUndoAction(ApplicationManager.Instance.UndoActionListener);
                }

                undoAction = null;
                undoActionType = UndoActionType.None;
            }

            // Storing the type that just ended lets the next HandleManipulationBegun detect a
            // change from sectioning to another handle.
            _previousActiveHandleType = _currentActiveHandleType;
            _currentActiveHandleType = ManipulationHandle.HandleType.None;

            if (_currentManipulatables != null)
            {
                foreach (var manipulatable in _currentManipulatables)
                {
                    manipulatable.ManipulationEnd();
                }
            }

            if (_handleColliders != null)
            {
                foreach (var col in _handleColliders)
                {
                    col.enabled = true;
                }
            }

            if (XR.UndoRedo.UndoManager.Instance != null)
            {
                XR.UndoRedo.UndoManager.Instance.SetState(true);
            }

            _pointerRayHandler.SetPointerLength(0.0f);

            // Clearing this ends the TrackTransform loop, which then sends one final pose.
            _isTracking = false;

            MinimapManager.Instance.UpdateMapRender();

            _sectionBoxUpdater.UpdateSectioning();

            if (manipulationHandles != null)
            {
                foreach (var element in manipulationHandles)
                {
                    element.SetInteractionLockedState(false);
                }
            }
        }

        /// <summary>
        /// Returns targets to their original parents, detaches and forgets the root, clears section
        /// box links and resets the size snapshot. After this, ActiveObjects is null until the next
        /// encapsulation.
        /// </summary>
        public void ClearHandlerVariables()
        {
            if (_currentClientParentedComponent != null)
            {
                _currentClientParentedComponent.LinkedSectionBoxUpdater = null;
                _currentClientParentedComponent = null;
            }

            // If sectioning is on, it is ended and the active plane is reset to the last grabbed
            // handle's position and facing.
            if (SectioningManager != null && SectioningManager.IsSectioningOn)
            {
                SectioningManager.EndSectioning();
                SectionPlane.gameObject.SetActive(false);
                if (_lastInteractedSectioningHandle != null)
                {
                    SectionPlane.position = _lastInteractedSectioningHandle.position;
                    SectionPlane.forward = _lastInteractedSectioningHandle.forward;
                    _lastInteractedSectioningHandle = null;
                }
            }

            if (_currentManipulatablesParents != null)
            {
                // This loop uses the targets array length, so it requires the targets and parents
                // arrays to be non-null and index-aligned, as MonitorEncapsulateModel creates
                // them.
                for (int i = 0; i < _currentManipulatables.Length; i++)
                {
                    _currentManipulatables[i].Transform.SetParent(_currentManipulatablesParents[i]);
                }

                _currentManipulatablesParents = null;

                if (_manipulationBoxRoot != null)
                {
                    _manipulationBoxRoot.SetParent(null);
                }
            }

            if (_manipulationBoxRoot != null)
            {
                _manipulationBoxRoot = null;
            }

            // Each target must be a ComponentInstance, because of the cast.
            if (_currentManipulatables != null)
            {
                foreach (var element in _currentManipulatables)
                {
                    (element as ComponentInstance).LinkedSectionBoxUpdater = null;
                }
            }

            _currentManipulatables = null;

            _currentBoundingBoxSize = Vector3.zero;

            _currentDesignReviewDisassembledComponents.Clear();
        }

        /// <summary>
        /// The new constraints are stored for RotateWithinLimits and passed to every handle,
        /// fetching the handle list on first use.
        /// </summary>
        public void OnConstraintChange(TransformConstraints newConstraints)
        {
            _currentConstraints = newConstraints;

            if (manipulationHandles == null)
            {
                manipulationHandles = _manipulationBoxVisualsTransform.GetComponentsInChildren<ManipulationHandle>(true);
            }

            foreach (var element in manipulationHandles)
            {
                element.HandleCurrentConstraints(newConstraints);
            }
        }

        /// <summary>
        /// Return bool for if the active IManipulatable is being worked on in manipulation box
        /// </summary>
        /// <param name="manipulatableToCheck"></param>
        /// <returns></returns>
        public bool DetermineActiveObject(IManipulatable manipulatableToCheck)
        {
            bool returnBool = false;
            if (_currentManipulatables != null)
            {
                foreach (var element in _currentManipulatables)
                {
                    if (element == manipulatableToCheck)
                    {
                        returnBool = true;
                        break;
                    }
                }
            }
            return returnBool;
        }

        /// <summary>
        /// Triggered from NetworkManipulationActionHandler, allows for intermediate checking
        /// before performing sectioning movement
        /// </summary>
        /// <param name="index"></param>
        /// <param name="position"></param>
        public void NetworkedSectioningPlaneMovement(int index, Vector3 position)
        {
            if (index >= 0)
            {
                var sectioningHandle = SectioningHandles[index];
                SectionPlane = SectionPlanes[index];
                SectionPlane.rotation = index > 1 ? sectioningHandle.rotation : Quaternion.Inverse(sectioningHandle.rotation);
                SectionPlane.localPosition = position;
                SectionPlane.gameObject.SetActive(true);

                _sectionBoxUpdater.UpdateSectioning();
            }
            else
            {
                foreach (var element in SectionPlanes)
                {
                    element.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Refreshes the whole scenery module's bounds, then picks the size the same way
        /// ResizeManipulationBox does: for the root model (id 0), current bounds after disassembly
        /// and original bounds otherwise. The result is compared with the size stored at the last
        /// resize using Vector3 equality, which tolerates tiny differences. It requires the target
        /// to be a ComponentInstance under a SceneryAssembly.
        /// </summary>
        public bool HasBoundsSizeChanged(IManipulatable manipulatableToCheck)
        {
            bool returnBool = false;
            UpdateManipulatableBounds(manipulatableToCheck);
            Vector3 checkedBoundSize = Vector3.zero;

            if ((manipulatableToCheck as ComponentInstance).InstanceId == 0)
            {
                if (BaseComponentManagerBase.Instance.HasRootModelDisassemblyOccurred())
                {
                    checkedBoundSize = manipulatableToCheck.Bounds;
                }
                else
                {
                    checkedBoundSize = manipulatableToCheck.OriginalBounds;
                }
            }
            else
            {
                checkedBoundSize = manipulatableToCheck.Bounds;
            }

            if (_currentBoundingBoxSize != checkedBoundSize)
            {
                returnBool = true;
            }

            return returnBool;
        }

        /// <summary>
        /// Reports a change if the number of base disassembled instances differs from the snapshot,
        /// or if any non-root entry's local pose differs at the same index. This relies on the base
        /// list keeping a stable order.
        /// </summary>
        public bool HasRootManipulationBoxChanged()
        {
            if (_currentDesignReviewDisassembledComponents.Count != BaseComponentManagerBase.Instance.GetBaseDisassembledSceneryInstances().Count)
            {
                return true;
            }

            for (int i = 0; i < _currentDesignReviewDisassembledComponents.Count; i++)
            {
                if (_currentDesignReviewDisassembledComponents[i].InstanceID != 0)
                {
                    var updatedPosition = _currentDesignReviewDisassembledComponents[i].LocalPosition;
                    var updatedLocalRotation = _currentDesignReviewDisassembledComponents[i].LocalRotation;
                    var currentPosition = BaseComponentManagerBase.Instance.GetBaseDisassembledSceneryInstances()[i].transform.localPosition;
                    var currentLocalRotation = BaseComponentManagerBase.Instance.GetBaseDisassembledSceneryInstances()[i].transform.localRotation;
                    if (updatedPosition != currentPosition || updatedLocalRotation != currentLocalRotation)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        #region Logic

        /// <summary>
        /// Encapsulates new targets. It restores the old targets, chooses between scenery parenting
        /// and a shared root, fills in bounds and pose from networked data for client copies,
        /// optionally resizes over several frames, then re-enables the visuals and sectioning and
        /// replays any deferred request. _processingEncapsulate is true for the whole run,
        /// including frames spent in ResizeManipulationBox.
        /// </summary>
        private IEnumerator MonitorEncapsulateModel(bool recalculateSize = false, IManipulatable[] manipulatables = null, bool dropToFloorAvailable = true, bool clientRepresentation = false, Vector3[] transformData = null, IConstrainable constrainable = null)
        {
            // The pending action is cleared at the start, so only requests made during this run
            // are replayed at its end.
            _delayedProcessAction = null;
            _processingEncapsulate = true;
            _encapsulatedCollapsedDesignReview = false;
            _currentConstraints = (constrainable != null) ? constrainable.Constraints : null;
            // The visuals and section updates stay off until the layout is finished, so a partly
            // sized box is never shown.
            _manipulationBoxVisuals.SetActive(false);
            _sectionBoxUpdater.SetSectioningState(false);

            _setupComplete = false;

            Vector3? boundsValue = null;
            Vector3? networkedLocalPosition = null;
            Vector3? networkedLocalEulerAngles = null;

            if (SectioningManager != null && SectioningManager.IsSectioningOn)
            {
                SectioningManager.EndSectioning();
                SectionPlane.gameObject.SetActive(false);
                _lastInteractedSectioningHandle = null;
            }

            // The previous targets are returned to their original parents before the target list
            // is replaced.
            if (_currentManipulatablesParents != null)
            {
                for (int i = 0; i < _currentManipulatables.Length; i++)
                {
                    _currentManipulatables[i].Transform.SetParent(_currentManipulatablesParents[i]);
                }
            }
            
            _currentManipulatablesParents = null;

            _dropToFloorAvailable = dropToFloorAvailable;

            if (_handleColliders == null)
            {
                _handleColliders = new List<Collider>(_manipulationBoxVisuals.GetComponentsInChildren<Collider>());
            }

            List<Transform> sectioningRoots = new List<Transform>();

            if (_currentManipulatables != null)
            {
                foreach (var element in _currentManipulatables)
                {
                    (element as ComponentInstance).LinkedSectionBoxUpdater = null;
                }
            }
            _currentManipulatables = manipulatables;
            if (manipulatables != null)
            {
                foreach (var element in manipulatables)
                {
                    (element as ComponentInstance).LinkedSectionBoxUpdater = _sectionBoxUpdater;
                }

                // A single target under a SceneryAssembly gets the box parented directly to it.
                // Its bounds are refreshed and an instance id is assigned.
                if (manipulatables.Length == 1 && manipulatables[0].Transform.GetComponentInParent<SceneryAssembly>())
                {
                    _manipulationBoxVisualsTransform.SetParent(manipulatables[0].Transform, false);
                    UpdateManipulatableBounds(manipulatables[0]);
                    manipulatables[0].Transform.GetComponentInParent<ComponentInstance>().AssignInstanceId();
                    _sceneryRoot = manipulatables[0].Transform.GetComponentInParent<SceneryAssembly>().gameObject;
                    _isSceneryAssy = true;

                    // Networked transformData uses the layout sent by SetHandleSizes: [0] root
                    // position, [1] root euler angles, [2] box size, [3] visuals local position,
                    // [4] visuals local euler angles. Shorter arrays give only the entries that
                    // exist.
                    if (clientRepresentation && transformData != null && transformData.Length >= 3)
                    {
                        boundsValue = transformData[2];

                        //Check for the local pos/rot transform information on older handlers that won't have it
                        if (transformData.Length == 5)
                        {
                            networkedLocalPosition = transformData[3];
                            networkedLocalEulerAngles = transformData[4];
                        }
                    }
                }
                else
                {
                    if (_manipulatableRoot == null)
                    {
                        _manipulatableRoot = new GameObject("ManipulatableRootObject");
                        _sectionBoxUpdater.SetManipulationBoxRoot(_manipulatableRoot.transform);
                    }

                    List<ComponentInstance> manipulatableComponents = new List<ComponentInstance>();
                    foreach (var element in manipulatables)
                    {
                        manipulatableComponents.Add(element.Transform.GetComponentInParent<ComponentInstance>());
                    }

                    // The root is detached and its scale reset before positioning, so the world
                    // position set next is not distorted by a previous parent's scale.
                    _manipulatableRoot.transform.SetParent(null);
                    _manipulatableRoot.transform.localScale = Vector3.one;

                    // A client copy of a multi-target selection takes pose and size from the
                    // sender. A single target centres on its world centre and rotation. A local
                    // multi-selection uses world-axis-aligned collective bounds, so the root and
                    // visuals are given identity rotation.
                    if (clientRepresentation && transformData != null && transformData.Length >= 3 && manipulatables.Length > 1)
                    {
                        _manipulatableRoot.transform.position = transformData[0];
                        _manipulatableRoot.transform.eulerAngles = transformData[1];
                        boundsValue = transformData[2];
                    }
                    else if (manipulatables.Length == 1)
                    {
                        boundsValue = manipulatables[0].Bounds;
                        _manipulatableRoot.transform.position = manipulatables[0].WorldCentre;
                        _manipulatableRoot.transform.rotation = manipulatables[0].Transform.rotation;
                    }
                    else
                    {
                        var rawBounds = GroupingManager.Instance.CalculateCollectiveBounds(manipulatableComponents);
                        boundsValue = rawBounds.size;
                        _manipulatableRoot.transform.position = rawBounds.center;
                        _manipulatableRoot.transform.rotation = Quaternion.identity;
                        _manipulationBoxVisualsTransform.rotation = Quaternion.identity;
                    }

                    _currentManipulatablesParents = new Transform[manipulatables.Length];

                    for (int i = 0; i < manipulatables.Length; i++)
                    {
                        _currentManipulatablesParents[i] = manipulatables[i].Transform.parent;
                        // A local session moves each target under the root, keeping world pose. A
                        // client copy leaves targets in place and lists them as sectioning roots.
                        if (!clientRepresentation)
                        {
                            manipulatables[i].Transform.SetParent(_manipulatableRoot.transform, true);
                        }
                        else
                        {
                            sectioningRoots.Add(manipulatables[i].Transform);
                        }
                    }

                    _manipulationBoxVisualsTransform.SetParent(_manipulatableRoot.transform, false);

                    // On a client the shared root is parented under the first target, so the box
                    // follows that model as its pose updates arrive, and the target is linked to
                    // the section box updater.
                    if (clientRepresentation)
                    {
                        if (_currentClientParentedComponent != null)
                        {
                            _currentClientParentedComponent.LinkedSectionBoxUpdater = null;
                            _currentClientParentedComponent = null;
                        }
                        _manipulatableRoot.transform.SetParent(manipulatables[0].Transform, true);
                        _currentClientParentedComponent = manipulatables[0] as ComponentInstance;
                        _currentClientParentedComponent.LinkedSectionBoxUpdater = _sectionBoxUpdater;
                    }

                    _manipulationBoxVisualsTransform.localRotation = Quaternion.identity;

                    // Locally the root is placed under the base component manager, keeping world
                    // pose, so later changes to the base scale carry the box along.
                    if (!clientRepresentation && _manipulatableRoot.transform.parent != BaseComponentManagerBase.Instance.transform)
                    {
                        _manipulatableRoot.transform.SetParent(BaseComponentManagerBase.Instance.transform, true);
                    }
                    _sceneryRoot = null;
                    _isSceneryAssy = false;
                }
            }
            else
            {
                _sceneryRoot = null;
                _isSceneryAssy = false;
            }

            _manipulationBoxVisualsTransform.localPosition = Vector3.zero;
            _manipulationBoxVisualsTransform.localScale = Vector3.one;

            // With no targets, the visuals keep whatever parent they had, and that parent becomes
            // the root the box manipulates.
            _manipulationBoxRoot = _manipulationBoxVisualsTransform.parent;
            sectioningRoots.Add(_manipulationBoxRoot);

            if (manipulationHandles == null)
            {
                manipulationHandles = _manipulationBoxVisualsTransform.GetComponentsInChildren<ManipulationHandle>(true);
            }

            // Client copies pass false for control level. Each handle also receives the current
            // constraints, or null when none were supplied.
            foreach (var element in manipulationHandles)
            {
                element.SetControlLevel(!clientRepresentation);
                element.HandleCurrentConstraints(_currentConstraints);
            }

            //Resize manipulation box
            if (recalculateSize)
            {
                yield return StartCoroutine(ResizeManipulationBox(manipulatables, boundsValue, _isSceneryAssy, sectioningRoots, networkedLocalPosition, networkedLocalEulerAngles));
            }

            _sectionBoxUpdater.SetSectioningState(true);
            _sectionBoxUpdater.UpdateSectioning();
            _manipulationBoxVisuals.SetActive(true);

            if (SectioningManager != null)
            {
                // Sectioning applies to the collected roots when targets exist, and otherwise to
                // the box root alone.
                SectioningManager.Initialise(ActiveObjects != null
                    ? sectioningRoots.ToArray()
                    : new[]
                    {
                        _manipulationBoxRoot
                    });
            }

            if (LayoutBehaviour.Instance != null)
            {
                _manipStartedInTableTop = LayoutBehaviour.Instance.IsTableTop;
            }
            else
            {
                _manipStartedInTableTop = false;
            }

            // The scratch constraint object is synced to the root pose, giving RotateWithinLimits
            // a valid starting state.
            _constraintObject.transform.position = _manipulationBoxRoot.position;
            _constraintObject.transform.eulerAngles = _manipulationBoxRoot.eulerAngles;

            _setupComplete = true;
            _processingEncapsulate = false;

            // Deferred calls run here after _processingEncapsulate is cleared.
            if (_delayedProcessAction != null)
            {
                Debug.LogWarning("Processing Delayed Action");
                var delayedAction = _delayedProcessAction;
                _delayedProcessAction = null;
                delayedAction();
            }
        }

        /// <summary>
        /// Rotate the manipulation box within transform constraints as necessary
        /// </summary>
        /// <param name="prevPos"></param>
        /// <param name="prevRot"></param>
        /// <param name="angle"></param>
        /// <param name="axis"></param>
        private void RotateWithinLimits(Vector3 prevPos, Quaternion prevRot, float angle, Vector3 axis)
        {
            var tempObj = _constraintObject.transform;
            var rotationPoint = _currentConstraints.PivotType == TransformConstraintHandler.PivotType.Centre ? _manipulationBoxVisualsTransform : tempObj;
            tempObj.position = prevPos;
            tempObj.rotation = prevRot;

            // With a non-centre pivot the rotation point is the scratch object itself, so
            // RotateAround only changes its orientation.
            tempObj.RotateAround(rotationPoint.position, axis, angle);

            if (_currentConstraints.HasRotationalLock)
            {
                if (_currentConstraints.LockRotationInX)
                {
                    tempObj.rotation = Quaternion.Euler(_currentConstraints.OriginalRotationEuler.x, tempObj.eulerAngles.y, tempObj.eulerAngles.z);
                }
                if (_currentConstraints.LockRotationInY)
                {
                    tempObj.rotation = Quaternion.Euler(tempObj.eulerAngles.x, _currentConstraints.OriginalRotationEuler.y, tempObj.eulerAngles.z);
                }
                if (_currentConstraints.LockRotationInZ)
                {
                    tempObj.rotation = Quaternion.Euler(tempObj.eulerAngles.x, tempObj.eulerAngles.y, _currentConstraints.OriginalRotationEuler.z);
                }
            }

            if (_currentConstraints.HasRotationalLimits)
            {
                var clampedRot = TransformConstraintHandler.ClampRotation(_constraintObject.transform.rotation, _currentConstraints.GlobalMinXRotation, _currentConstraints.GlobalMaxXRotation, _currentConstraints.GlobalMinYRotation, _currentConstraints.GlobalMaxYRotation, _currentConstraints.GlobalMinZRotation, _currentConstraints.GlobalMaxZRotation);
                _constraintObject.transform.rotation = clampedRot;
            }
            _manipulationBoxRoot.transform.rotation = _constraintObject.transform.rotation;
        }

        /// <summary>
        /// Transform manipulation box as needed through multiple styles of ray manipulation
        /// </summary>
        private void TransformTarget()
        {
            // Keeping last frame's grab point lets the rotation cases turn by this frame's
            // increment only, instead of re-applying the whole drag each frame.
            var tempStartGrabPoint = _currentGrabPoint;
            _currentGrabPoint = _initialGrabPoint + _currentPointerPosition - _initialPointerPosition;

            switch (_currentActiveHandleType)
            {
                //Rotates the IManipulatable along the axis formed by the _manipulationBoxPivot
                //and the _initialGrabPoint relative to the _currentGrabPoint
                case ManipulationHandle.HandleType.FreeRotate:
                {
                    Vector3 start = tempStartGrabPoint - _manipulationBoxVisualsTransform.position;
                    Vector3 end = _currentGrabPoint - _manipulationBoxVisualsTransform.position;

                    // The shortest rotation between the two centre-to-grab directions is applied
                    // about the box centre, so a sideways drag spins the box about an axis
                    // perpendicular to the motion.
                    Quaternion rotation = Quaternion.FromToRotation(start, end);
                    rotation.ToAngleAxis(out float angle, out Vector3 axis);

                    _manipulationBoxRoot.RotateAround(_manipulationBoxVisualsTransform.position, axis, angle);
                    break;
                }

                //Rotates the IManipulatable around the point X axis relative to the _manipulationBoxPivot
                //within the Y/Z plane formed by the _initialGrabPoint and _currentGrabPoint
                case ManipulationHandle.HandleType.RotateX:
                case ManipulationHandle.HandleType.RotateY:
                case ManipulationHandle.HandleType.RotateZ:
                {
                    var prevPos = _manipulationBoxRoot.transform.position;
                    var prevRot = _manipulationBoxRoot.transform.rotation;
                    // Both directions are projected onto the plane perpendicular to the handle's
                    // axis, so the frame's rotation is purely about that axis. The axis from
                    // ToAngleAxis may point either way, with the angle sign following it.
                    Vector3 start = Vector3.ProjectOnPlane(tempStartGrabPoint - _manipulationBoxVisualsTransform.position, _currentManipulationAxis).normalized;
                    Vector3 end = Vector3.ProjectOnPlane(_currentGrabPoint - _manipulationBoxVisualsTransform.position, _currentManipulationAxis).normalized;

                    Quaternion rotation = Quaternion.FromToRotation(start, end);
                    rotation.ToAngleAxis(out float angle, out Vector3 axis);

                    if (_currentConstraints != null && _currentConstraints.HasRConstraint)
                    {
                        RotateWithinLimits(prevPos, prevRot, angle, axis);
                    }
                    else
                    {
                        _manipulationBoxRoot.RotateAround(_manipulationBoxVisualsTransform.position, axis, angle);
                    }

                    break;
                }

                //Moves the IManipulatable along an axis seemingly based on a world plane
                //for usage by pointing out in the distance or up high
                case ManipulationHandle.HandleType.Position:
                {
                    if (_isRotating)
                    {
                        Vector3 boundsBoxCentre;

                        // For scenery, the turn is done through a temporary pivot at the bounds
                        // centre that starts at BoxHandle's rotation. The root is reparented under
                        // it just long enough to be carried by this frame's interpolation, then
                        // reparented back. The pivot is destroyed once the turn completes.
                        if (_isSceneryAssy)
                        {
                            var rotHandlerComplete = false;
                            if (_rotationPoint == null)
                            {
                                _rotationPoint = new GameObject("RotationPoint").transform;
                                _rotationPoint.rotation = BoxHandle.rotation;
                            }
                            _rotationPoint.position = BoundsBox.position;

                            var currentParent = _manipulationBoxRoot.parent;
                            _manipulationBoxRoot.parent = _rotationPoint;

                            // The parameter rises by 4 per second and is snapped to the target
                            // once it reaches 1. At 60 frames per second that is about 15 frames
                            // per quarter turn.
                            _rotationTime += Time.deltaTime * _rotateSpeed;
                            _rotationPoint.rotation = Quaternion.Lerp(_startRotation, _targetRotation, _rotationTime);
                            
                            if (_rotationTime >= 1.0f)
                            {
                                _rotationPoint.rotation = _targetRotation;
                                _isRotating = false;
                                _rotationTime = 0.0f;
                                rotHandlerComplete = true;
                            }
                            _manipulationBoxRoot.parent = currentParent;

                            if (rotHandlerComplete)
                            {
                                Destroy(_rotationPoint.gameObject);
                            }
                        }
                        else
                        {
                            _currentAxis = Axis.Undetermined;

                            _rotationTime += Time.deltaTime * _rotateSpeed;
                            _manipulationBoxRoot.rotation = Quaternion.Lerp(_startRotation, _targetRotation, _rotationTime);

                            if (_rotationTime >= 1.0f)
                            {
                                _manipulationBoxRoot.rotation = _targetRotation;
                                _isRotating = false;
                                _rotationTime = 0.0f;
                            }
                        }
                        // Rotation changes which face is lowest, so the underside offset used for
                        // surface checks is recomputed.
                        FindPointOnBounds(out boundsBoxCentre);
                        _pointOnBoundsOffset = boundsBoxCentre - BoxHandle.position;
                    }

                    if (_isOnSurface)
                    {
                        // A resting box is released once the grab point rises above its starting
                        // height by more than 0.5 times the view scale. Below that, vertical
                        // motion is ignored.
                        if (_currentGrabPoint.y - _initialGrabPoint.y > surfaceUnsnapDistance * _viewScale)
                        {
                            _isOnSurface = false;
                        }
                    }

                    // For scenery the start point is rebased to the current root each frame, and
                    // the grab point is reset at the end of the case, so each frame moves by that
                    // frame's pointer delta only.
                    if (_isSceneryAssy)
                    {
                        _initialStartPoint = _manipulationBoxRoot.position;
                    }

                    Vector3 start = _initialStartPoint + _currentGrabPoint - _initialGrabPoint;

                    // While resting on a surface the box slides horizontally at its starting
                    // height, and increment snapping rounds x and z only.
                    if (_isOnSurface)
                    {
                        start.y = _initialStartPoint.y;
                        _manipulationBoxRoot.position = start;

                        //Increment Move
                        if (_incrementMove)
                        {
                            Vector3 newPosition = _manipulationBoxRoot.position;
                            newPosition.x = Mathf.RoundToInt(newPosition.x / _incrementValue) * _incrementValue;
                            newPosition.z = Mathf.RoundToInt(newPosition.z / _incrementValue) * _incrementValue;

                            _manipulationBoxRoot.position = newPosition;
                        }
                    }
                    else
                    {
                        _manipulationBoxRoot.position = start;

                        // Off the surface all three coordinates snap to the increment. Scenery is
                        // never snapped here.
                        if (_incrementMove && !_isSceneryAssy)
                        {
                            Vector3 newPosition = _manipulationBoxRoot.position;
                            newPosition.x = Mathf.RoundToInt(newPosition.x / _incrementValue) * _incrementValue;
                            newPosition.y = Mathf.RoundToInt(newPosition.y / _incrementValue) * _incrementValue;
                            newPosition.z = Mathf.RoundToInt(newPosition.z / _incrementValue) * _incrementValue;

                            _manipulationBoxRoot.position = newPosition;
                        }

                        if (_dropToFloorAvailable)
                        {
                            // The surface check casts down from the box underside, so the snap
                            // distance is measured from the bottom of the box and not from its
                            // centre.
                            if (FindSurfaceBeneathDropCheckOrigin(BoxHandle.position + _pointOnBoundsOffset, out var dropPosData))
                            {
                                _hitInfo = dropPosData.Value;
                                _dropToFloorPossible = true;
                                _dropToFloorPoint = _hitInfo.point;

                                FloorIndicator.transform.position = _hitInfo.point;

                                // Hits on objects with this tag use world up instead of the hit
                                // normal.
                                if (_hitInfo.transform.CompareTag("Cintoo"))
                                {
                                    _dropToFloorUp = Vector3.up;
                                }
                                else
                                {
                                    _dropToFloorUp = _hitInfo.normal;
                                }

                                FloorIndicator.transform.up = _dropToFloorUp;
                                // The indicator is lifted 0.001 along the normal so it sits just
                                // above the surface.
                                FloorIndicator.transform.position += _dropToFloorUp * smallPositionOffset;

                                // The box axis nearest the surface normal decides which two box
                                // dimensions make the indicator footprint. The footprint and axis
                                // directions are recomputed only when that axis changes.
                                var newClosestAxis = Axis.Undetermined;
                                DetermineClosestAxis(BoxHandle, _dropToFloorUp, out newClosestAxis, out _currentAxisDirectionMatchesOrientation);

                                if (_currentAxis != newClosestAxis)
                                {
                                    // With a layout active the world scale is used, otherwise the
                                    // local scale.
                                    var currentLocalScale = (LayoutBehaviour.Instance != null) ? BoxHandle.lossyScale : BoxHandle.localScale;

                                    switch (newClosestAxis)
                                    {
                                        case Axis.Forward:
                                        {
                                            _currentAxisOrientationDirection = BoxHandle.forward;
                                            _currentAxisDirection = BoxHandle.up;
                                            _floorIndicatorSize = new Vector3(currentLocalScale.x, 1, currentLocalScale.y);
                                            break;
                                        }

                                        case Axis.Up:
                                        {
                                            _currentAxisOrientationDirection = BoxHandle.up;
                                            _currentAxisDirection = BoxHandle.forward;
                                            _floorIndicatorSize = new Vector3(currentLocalScale.x, 1, currentLocalScale.z);
                                            break;
                                        }

                                        case Axis.Right:
                                        {
                                            _currentAxisOrientationDirection = BoxHandle.right;
                                            _currentAxisDirection = BoxHandle.forward;
                                            _floorIndicatorSize = new Vector3(currentLocalScale.y, 1, currentLocalScale.z);
                                            break;
                                        }

                                        default:
                                        {
                                            _currentAxisOrientationDirection = BoxHandle.up;
                                            _currentAxisDirection = BoxHandle.forward;
                                            _floorIndicatorSize = new Vector3(currentLocalScale.x, 1, currentLocalScale.z);
                                            break;
                                        }
                                    }

                                    _currentAxis = newClosestAxis;
                                }
                                FloorIndicator.transform.localScale = _floorIndicatorSize;

                                // A point 100 units along the chosen in-surface box axis is
                                // flattened into the indicator's plane, and the indicator looks at
                                // it with the normal as up. Its forward thus follows the box
                                // heading while it stays flat on the surface.
                                var lookPosPreFlatten = _manipulationBoxRoot.position + _currentAxisDirection * 100;

                                var rotatedToFlattenPos = FloorIndicator.transform.InverseTransformPoint(lookPosPreFlatten);
                                rotatedToFlattenPos = new Vector3(rotatedToFlattenPos.x, 0, rotatedToFlattenPos.z);
                                var revertToOriginalSpace = FloorIndicator.transform.TransformPoint(rotatedToFlattenPos);
                                
                                FloorIndicator.transform.LookAt(revertToOriginalSpace, _dropToFloorUp);

                                FloorIndicator.SetActive(true);
                            }
                            else
                            {
                                _dropToFloorPossible = false;
                                FloorIndicator.SetActive(false);
                            }
                        }
                    }
                    
                    if (_isSceneryAssy)
                    {
                        _initialGrabPoint = _currentGrabPoint;
                        _initialPointerPosition = _currentPointerPosition;
                    }

                    break;
                }

                //Handles Dragging execution, finding a distance from the orthogonal movement axis formed by
                //the _currentManipulationAxis projected onto a point found between the _initialGrabPoint and
                //_currentGrabPoint relative to the _initialStartPoint, position is then moved from the start
                //position on the orthogonal axis from this distance
                case ManipulationHandle.HandleType.OrthPositionX:
                case ManipulationHandle.HandleType.OrthPositionY:
                case ManipulationHandle.HandleType.OrthPositionZ:
                {
                    // The current grab point is projected onto the line through the initial grab
                    // point along the handle axis. Subtracting the grab offset gives the new root
                    // position on that axis. Example: axis (1,0,0), initial grab (0,1,0), current
                    // grab (0.3,1.2,0) project to (0.3,1,0), moving the root 0.3 along x.
                    var offset = _initialGrabPoint - _initialStartPoint;
                    var pointOnAxis = GetPointOnAxis(_initialGrabPoint, _currentManipulationAxis, _currentGrabPoint);

                    Vector3 end = pointOnAxis - offset;

                    if (_incrementMove)
                    {
                        // Increment snapping rounds the travelled distance and restores its sign
                        // from the axis dot product. Example: increment 0.1 and distance 0.34 give
                        // 3 steps, so 0.3, negated if the drag went against the axis.
                        var position = Vector3.Distance(end, _initialStartPoint);
                        var roundPos = Mathf.RoundToInt(position / _incrementValue) * _incrementValue;

                        float dot = Vector3.Dot(end - _initialStartPoint, _currentManipulationAxis);
                        if (dot < 0)
                        {
                            roundPos *= -1;
                        }

                        end = _initialStartPoint + roundPos * _currentManipulationAxis;
                    }

                    _manipulationBoxRoot.position = end;

                    //If we're executing the dragging action along the Y axis, we're off the surface
                    if (_isOnSurface && _currentActiveHandleType == ManipulationHandle.HandleType.OrthPositionY)
                    {
                        _isOnSurface = false;
                    }

                    break;
                }

                case ManipulationHandle.HandleType.Sectioning:
                {
                    Vector3 start = tempStartGrabPoint - _manipulationBoxVisualsTransform.position;
                    Vector3 end = _currentGrabPoint - _manipulationBoxVisualsTransform.position;
                    // The plane moves only along its local right, which points into the box, by
                    // the component of this frame's grab motion along it.
                    var sectionMovement = Vector3.Dot(SectionPlane.right, (end - start));
                    SectionPlane.position += SectionPlane.right * sectionMovement;
                    var currentTransformPosition = _manipulationBoxVisualsTransform.position;

                    // Once the plane is farther from the box centre than the grabbed handle was,
                    // it is snapped to the max or min limit on the side it moved toward.
                    if (Vector3.Magnitude(SectionPlane.position - currentTransformPosition) > _sectioningMagnitude)
                    {
                        var directionalVector = SectionPlane.position - currentTransformPosition;
                        var forwardVector = _maxSectioningPosition - currentTransformPosition;

                        bool forwardsDirection = Vector3.Dot(directionalVector, forwardVector) > 0;
                        
                        if (forwardsDirection)
                        {
                            SectionPlane.position = _maxSectioningPosition;
                        }
                        else
                        {
                            SectionPlane.position = _minSectioningPosition;
                        }
                    }
                    break;
                }
            }

            _sectionBoxUpdater.UpdateSectioning();
        }

        /// <summary>
        /// Given an origin and another point, find a projected point along the given axis
        /// </summary>
        /// <param name="origin"></param>
        /// <param name="axis"></param>
        /// <param name="point"></param>
        /// <returns></returns>
        private Vector3 GetPointOnAxis(Vector3 origin, Vector3 axis, Vector3 point)
        {
            var projection = Vector3.Dot(point - origin, axis);
            return origin + (axis * projection);
        }

        /// <summary>
        /// Sizes the box to its targets over several frames, then lays out handles and section
        /// planes. The size comes from networked data for non-scenery, collective bounds for
        /// several items, or the single item's bounds. It is then clamped, padded and used for
        /// handle sizes. With no targets it waits for a mesh view model under the root and sizes to
        /// that.
        /// </summary>
        private IEnumerator ResizeManipulationBox(IManipulatable[] itemsToManipulate, Vector3? boundsValue = null, bool isScenery = false, List<Transform> sectioningRoots = null, Vector3? networkedLocalPosition = null, Vector3? networkedLocalEulerAngles = null)
        {
            if (itemsToManipulate != null)
            {
                bool isSquare = false;
                Vector3 bounds = Vector3.one;
                if (boundsValue != null && !isScenery)
                {
                    bounds = boundsValue.Value;
                }
                else if (itemsToManipulate.Length > 1)
                {
                    List<ComponentInstance> componentInstances = new List<ComponentInstance>();
                    foreach (var element in itemsToManipulate)
                    {
                        componentInstances.Add(element.Transform.GetComponentInParent<ComponentInstance>());
                        yield return null;
                    }

                    var collectiveBounds = GroupingManager.Instance.CalculateCollectiveBounds(componentInstances);
                    bounds = collectiveBounds.size;
                    yield return null;
                }
                else
                {
                    // A single item centres the box on its world centre and aligns it with the
                    // item's up rotation. Scenery takes the local rotation of its bounding box.
                    _manipulationBoxVisualsTransform.position = itemsToManipulate[0].WorldCentre;
                    _manipulationBoxVisualsTransform.localRotation = itemsToManipulate[0].RotationUp;

                    if (isScenery)
                    {
                        _manipulationBoxVisualsTransform.localRotation = itemsToManipulate[0].Transform.GetComponent<ComponentInstance>().BoundingBox.localRotation;
                    }

                    if (!itemsToManipulate[0].Transform.GetComponentInParent<SceneryAssembly>())
                    {
                        // Non-scenery bounds are rotated by the item's up rotation and can come
                        // out negative, which the later Abs calls correct.
                        bounds = itemsToManipulate[0].RotationUp * itemsToManipulate[0].Bounds;
                    }
                    else
                    {
                        // The root scenery model (id 0) uses current bounds once disassembly has
                        // happened. Otherwise it uses its original collapsed bounds and marks the
                        // collapsed design review. Either way the instance poses are recorded for
                        // later change checks.
                        if ((itemsToManipulate[0] as ComponentInstance).InstanceId == 0)
                        {
                            if (BaseComponentManagerBase.Instance.HasRootModelDisassemblyOccurred())
                            {
                                bounds = itemsToManipulate[0].Bounds;
                            }
                            else
                            {
                                bounds = itemsToManipulate[0].OriginalBounds;
                                _manipulationBoxVisualsTransform.localRotation = itemsToManipulate[0].RotationUp;
                                _encapsulatedCollapsedDesignReview = true;
                            }

                            RecordCurrentDesignReviewDisassembledComponents();
                        }
                        else
                        {
                            bounds = itemsToManipulate[0].Bounds;
                        }
                    }

                    // Networked data overrides the single-item size and visuals pose. Euler angles
                    // default to identity when they were not sent.
                    if (boundsValue != null)
                    {
                        bounds = boundsValue.Value;
                        if (networkedLocalEulerAngles != null)
                        {
                            _manipulationBoxVisualsTransform.localEulerAngles = networkedLocalEulerAngles.Value;
                        }
                        else
                        {
                            _manipulationBoxVisualsTransform.localRotation = Quaternion.identity;
                        }

                        if (networkedLocalPosition != null)
                        {
                            _manipulationBoxVisualsTransform.localPosition = networkedLocalPosition.Value;
                        }
                    }
                }

                // This is stored before table-top scaling, clamping and padding, so
                // HasBoundsSizeChanged compares raw bounds.
                _currentBoundingBoxSize = bounds;

                // scaleComponent is the box's world x scale divided by the base scale, converting
                // the world-sized minimum and padding into box-local units.
                var scaleVec3 = _manipulationBoxVisualsTransform.lossyScale;

                float scaleComponent = scaleVec3.x;
                if (BaseComponentManagerBase.Instance != null)
                {
                    scaleComponent /= BaseComponentManagerBase.Instance.transform.localScale.x;
                }

                if (LayoutBehaviour.Instance != null && LayoutBehaviour.Instance.IsTableTop && itemsToManipulate.Length == 1 && !itemsToManipulate[0].Transform.GetComponentInParent<SceneryAssembly>())
                {
                    bounds /= 10.0f;
                }

                //Clamp the resulting box to no smaller size than average hand length
                if (BaseComponentManagerBase.Instance != null)
                {
                    bounds.x = Mathf.Max(Mathf.Abs(bounds.x), MinSnapDistance / scaleComponent);
                    bounds.y = Mathf.Max(Mathf.Abs(bounds.y), MinSnapDistance / scaleComponent);
                    bounds.z = Mathf.Max(Mathf.Abs(bounds.z), MinSnapDistance / scaleComponent);
                }
                else
                {
                    bounds.x = Mathf.Max(Mathf.Abs(bounds.x), MinSnapDistance * scaleComponent);
                    bounds.y = Mathf.Max(Mathf.Abs(bounds.y), MinSnapDistance * scaleComponent);
                    bounds.z = Mathf.Max(Mathf.Abs(bounds.z), MinSnapDistance * scaleComponent);
                }

                // BoundsBox gets the unpadded size, with 0.002 extra height for a single item.
                // GetLowerCentre and FindPointOnBounds measure from it.
                var boundsScaleOffset = bounds;
                if (itemsToManipulate.Length == 1)
                {
                    boundsScaleOffset.y += 0.002f;
                }
                BoundsBox.localScale = boundsScaleOffset;

                if (isSquare)
                {
                    float maxVal = Mathf.Max(bounds.x, bounds.y, bounds.z, SnapPercent);
                    bounds.Set(maxVal, maxVal, maxVal);
                }

                bounds.x += PADDING / scaleComponent;
                bounds.y += PADDING / scaleComponent;
                bounds.z += PADDING / scaleComponent;

                // Handle size grows with the smallest padded dimension. Above 1, Lerp (which
                // clamps t to 0..1) maps it into [0.05, 1]/scale: with scale 1 and minimum 2.21, t
                // is 0.4, the size is 0.43 and controlSize is bounds times 0.43/2.21. At or below
                // 1 both are a quarter of the box: minimum 0.8 gives 0.2.
                float minValue = Mathf.Min(bounds.x, bounds.y, bounds.z);

                float defaultSize;
                var controlSize = Vector3.zero;

                var extents = Vector3.zero;
                if (minValue > 1f)
                {
                    defaultSize = (Mathf.Lerp(0.05f / scaleComponent, 1.0f / scaleComponent, (minValue - 0.21f / scaleComponent) / (5.0f / scaleComponent)));
                    controlSize = bounds * (defaultSize / minValue);
                }
                else
                {
                    defaultSize = minValue / 4.0f;
                    controlSize = bounds / 4.0f;
                }
                extents = bounds / 2.0f;

                // BoxHandle takes the padded size. A frame is yielded before laying out the
                // handles.
                BoxHandle.localScale = bounds;
                yield return null;
                SetHandleSizes(extents, defaultSize, controlSize);
            }
            else
            {
                // Walks down the first-child chain until a mesh view model exists below the
                // current object. At a leaf without one it waits a frame and retries, so it can
                // wait across frames until a view model appears.
                var currentSearchingGO = _manipulationBoxRoot.gameObject;

                MeshNodeViewModel nodeVM;
                do
                {
                    nodeVM = currentSearchingGO.GetComponentInChildren<MeshNodeViewModel>();
                    if (nodeVM == null)
                    {
                        if (currentSearchingGO.transform.childCount > 0)
                        {
                            currentSearchingGO = currentSearchingGO.transform.GetChild(0).gameObject;
                        }
                        else
                        {
                            yield return null;
                        }
                    }

                } while (nodeVM == null);

                var nodeTransform = nodeVM.transform;
                var rendererBoundsSize = nodeVM.RendererBounds.size;
                var size = rendererBoundsSize * nodeTransform.localScale.x;
                BoundsBox.localScale = size;
                size += new Vector3(PADDING, PADDING, PADDING);
                BoxHandle.localScale = size;
                _manipulationBoxVisualsTransform.rotation = nodeTransform.rotation;

                var scaleVector = _manipulationBoxVisualsTransform.lossyScale;
                float scale = scaleVector.x;
                float defaultSize = 0f;
                var controlSize = Vector3.zero;

                var extents = Vector3.zero;

                float minValue = Mathf.Min(size.x, size.y, size.z);

                if (minValue > 1f)
                {
                    defaultSize = (Mathf.Lerp(0.05f / scale, 1.0f / scale, (minValue - 0.21f / scale) / (5.0f / scale)));
                    extents = size * (defaultSize / minValue);
                }
                else
                {
                    defaultSize = minValue / 4.0f;
                    extents = size / 4.0f;
                }
                controlSize = size / 2.0f;

                yield return null;
                SetHandleSizes(controlSize, defaultSize, extents);
            }

            // The floor indicator footprint starts from the padded box size. In table-top layout
            // it is multiplied by 10, and HandleManipulationBegun divides it by 10 again.
            _floorIndicatorSize = BoxHandle.localScale;
            if (LayoutBehaviour.Instance != null && LayoutBehaviour.Instance.IsTableTop)
            {
                _floorIndicatorSize *= 10;
            }
        }

        /// <summary>
        /// Set the handle sizes correctly based on extents calculations
        /// </summary>
        /// <param name="extents"></param>
        /// <param name="defaultSize"></param>
        /// <param name="controlSize"></param>
        private void SetHandleSizes(Vector3 extents, float defaultSize, Vector3 controlSize)
        {
            //Rotate X Handle Set
            Vector3 position = new Vector3();
            // X rotate handles go around the YZ rectangle in the order (-y,-z), (-y,+z), (+y,+z),
            // (+y,-z). The Y and Z sets below follow the same walk pattern.
            position.Set(0, -extents.y, -extents.z);
            RotateXHandles[0].localPosition = position;

            position.z = extents.z;
            RotateXHandles[1].localPosition = position;

            position.y = extents.y;
            RotateXHandles[2].localPosition = position;

            position.z = -extents.z;
            RotateXHandles[3].localPosition = position;


            // Edge handles are cubes of defaultSize stretched to controlSize along their own axis.
            Vector3 handleSize = Vector3.one * defaultSize;
            handleSize.x = controlSize.x;
            for (int i = 0; i < RotateXHandles.Length; i++)
            {
                RotateXHandles[i].localScale = handleSize;
            }

            //Rotate Y Handle Set

            position.Set(-extents.x, 0, -extents.z);
            RotateYHandles[0].localPosition = position;

            position.z = extents.z;
            RotateYHandles[1].localPosition = position;

            position.x = extents.x;
            RotateYHandles[2].localPosition = position;

            position.z = -extents.z;
            RotateYHandles[3].localPosition = position;

            handleSize = Vector3.one * defaultSize;
            handleSize.y = controlSize.y;
            for (int i = 0; i < RotateYHandles.Length; i++)
            {
                RotateYHandles[i].localScale = handleSize;
            }

            //Rotate Z Handle Set

            position.Set(-extents.x, -extents.y, 0);
            RotateZHandles[0].localPosition = position;

            position.y = extents.y;
            RotateZHandles[1].localPosition = position;

            position.x = extents.x;
            RotateZHandles[2].localPosition = position;

            position.y = -extents.y;
            RotateZHandles[3].localPosition = position;

            handleSize = Vector3.one * defaultSize;
            handleSize.z = controlSize.z;
            for (int i = 0; i < RotateZHandles.Length; i++)
            {
                RotateZHandles[i].localScale = handleSize;
            }

            //Free Rotate Handle Set

            position.Set(-extents.x, -extents.y, -extents.z);
            FreeRotateHandles[0].localPosition = position;

            position.x = extents.x;
            FreeRotateHandles[1].localPosition = position;

            position.z = extents.z;
            FreeRotateHandles[2].localPosition = position;

            position.x = -extents.x;
            FreeRotateHandles[3].localPosition = position;

            position.y = extents.y;
            FreeRotateHandles[4].localPosition = position;

            position.x = extents.x;
            FreeRotateHandles[5].localPosition = position;

            position.z = -extents.z;
            FreeRotateHandles[6].localPosition = position;

            position.x = -extents.x;
            FreeRotateHandles[7].localPosition = position;

            handleSize = Vector3.one * defaultSize;
            for (int i = 0; i < FreeRotateHandles.Length; i++)
            {
                FreeRotateHandles[i].localScale = handleSize;
            }

            //Position Orthogonal X Handle Set

            handleSize = Vector3.one * defaultSize * 3.0f;

            position.Set(-extents.x, (controlSize.y * 0.3f) + (handleSize.y * MinSnapDistance), 0);
            position.y = 0;
            OrthogonalPosXHandles[0].localPosition = position;

            position.x = extents.x;
            OrthogonalPosXHandles[1].localPosition = position;

            //Position Orthogonal Z Handle Set

            position.x = 0;
            position.z = -extents.z;
            OrthogonalPosZHandles[0].localPosition = position;

            position.z = extents.z;
            OrthogonalPosZHandles[1].localPosition = position;

            //Position Orthogonal Y Handle Set

            position.z = (controlSize.z * 0.3f) + (handleSize.z * MinSnapDistance);
            position.y = -extents.y;
            position.z = 0;
            OrthogonalPosYHandles[0].localPosition = position;

            position.y = extents.y;
            OrthogonalPosYHandles[1].localPosition = position;

            for (int i = 0; i < OrthogonalPosXHandles.Length; i++)
            {
                OrthogonalPosXHandles[i].localScale = handleSize;
            }

            for (int i = 0; i < OrthogonalPosYHandles.Length; i++)
            {
                OrthogonalPosYHandles[i].localScale = handleSize;
            }

            for (int i = 0; i < OrthogonalPosZHandles.Length; i++)
            {
                OrthogonalPosZHandles[i].localScale = handleSize;
            }

            //Sectioning Handle Set

            position.Set(-extents.x - 0.0025f, 0, 0);
            SectioningHandles[0].localPosition = position;

            position.x = extents.x + 0.0025f;
            SectioningHandles[1].localPosition = position;

            position.x = 0;
            position.z = -extents.z - 0.0025f;
            SectioningHandles[2].localPosition = position;

            position.z = extents.z + 0.0025f;
            SectioningHandles[3].localPosition = position;

            position.z = 0;
            position.y = -extents.y - 0.0025f;
            SectioningHandles[4].localPosition = position;

            position.y = extents.y + 0.0025f;
            SectioningHandles[5].localPosition = position;

            //Sectioning Total Scale
            handleSize = Vector3.one * defaultSize;
            for (int i = 0; i < 2; i++)
            {
                SectioningHandles[i].localScale = handleSize;
            }

            handleSize.z = controlSize.x;
            for (int i = 2; i < 4; i++)
            {
                SectioningHandles[i].localScale = handleSize;
            }

            handleSize.y = controlSize.x;
            handleSize.z = controlSize.z;
            for (int i = 4; i < 6; i++)
            {
                SectioningHandles[i].localScale = handleSize;
            }

            // Each plane is thin along its local x and spans the face it covers. Its rotation
            // points its local right axis into the box, which is the direction TransformTarget
            // moves it.
            var totalBox = extents * 2;

            SectionPlanes[0].localPosition = SectioningHandles[0].localPosition;
            SectionPlanes[0].localScale = new Vector3(1, totalBox.y, totalBox.z);
            SectionPlanes[0].localEulerAngles = new Vector3(0, 0, 0);

            SectionPlanes[1].localPosition = SectioningHandles[1].localPosition;
            SectionPlanes[1].localScale = new Vector3(1, totalBox.y, totalBox.z);
            SectionPlanes[1].localEulerAngles = new Vector3(0, 180, 0);

            SectionPlanes[2].localPosition = SectioningHandles[2].localPosition;
            SectionPlanes[2].localScale = new Vector3(1, totalBox.y, totalBox.x);
            SectionPlanes[2].localEulerAngles = new Vector3(0, -90, 0);

            SectionPlanes[3].localPosition = SectioningHandles[3].localPosition;
            SectionPlanes[3].localScale = new Vector3(1, totalBox.y, totalBox.x);
            SectionPlanes[3].localEulerAngles = new Vector3(0, 90, 0);

            SectionPlanes[4].localPosition = SectioningHandles[4].localPosition;
            SectionPlanes[4].localScale = new Vector3(1, totalBox.x, totalBox.z);
            SectionPlanes[4].localEulerAngles = new Vector3(0, 0, 90);

            SectionPlanes[5].localPosition = SectioningHandles[5].localPosition;
            SectionPlanes[5].localScale = new Vector3(1, totalBox.x, totalBox.z);
            SectionPlanes[5].localEulerAngles = new Vector3(0, 0, -90);

            var manipulationActionListener = ApplicationManager.Instance.ManipulationActionListener;
            // Only the presenter broadcasts the full five-entry layout that
            // MonitorEncapsulateModel reads back from transformData on clients.
            if (manipulationActionListener != null && BaseNetworkClientMain.Instance.IsPresenter)
            {
                manipulationActionListener.UpdateManipulationBoxTransform(new[]
                {
                    _manipulationBoxRoot.position.ToXRSpace(),
                    _manipulationBoxRoot.eulerAngles.RotationToXRSpace(),
                    extents * 2f,
                    _manipulationBoxVisualsTransform.localPosition,
                    _manipulationBoxVisualsTransform.localEulerAngles
                });
            }

            _setupComplete = true;
        }

        /// <summary>
        /// Called to perform 'Drop To Surface' functionality, aligning the appropriate axis on both the manipulation box and the
        /// axis picked as a closest match to the original axis broken down in the comparisons in DetermineClosestAxis, then
        /// moving the manipulation box so its lowest centre point sits on the found surface point.
        /// </summary>
        private void PerformDropToSurfaceIndicator()
        {
            var upVector = _dropToFloorUp;
            var axisDirection = _currentAxisDirection;
            var rightVector = FloorIndicator.transform.right;
            // lookVector is the box axis nearest the surface normal, flipped when it pointed
            // against the normal, so it points along the normal.
            var lookVector = _currentAxisDirectionMatchesOrientation ? _currentAxisOrientationDirection : _currentAxisOrientationDirection * -1;

            var normalAxisClosestAxis = Axis.Undetermined;
            bool debug;
            DetermineClosestAxis(_manipulationBoxRoot, axisDirection, out normalAxisClosestAxis, out debug);

            var forwardAxisClosestAgainst = Axis.Undetermined;
            bool orientationMatch;
            DetermineClosestAxis(_manipulationBoxRoot, lookVector, out forwardAxisClosestAgainst, out orientationMatch);

            // If both tests pick the same root axis, rotating about it could not set the second
            // axis, so the indicator's right vector is used as the second reference.
            bool normalForwardIsDifferent = normalAxisClosestAxis != forwardAxisClosestAgainst;

            var rightAxisClosestAgainst = Axis.Undetermined;
            bool rightOriented = false;
            if (!normalForwardIsDifferent)
            {
                Debug.LogError("PerformDropToSurfaceIndicator() : Same axis determined for both calculations, switching to using right axis");
                DetermineClosestAxis(_manipulationBoxRoot, rightVector, out rightAxisClosestAgainst, out rightOriented);
            }

            AlignAxis(forwardAxisClosestAgainst, orientationMatch, upVector);

            if (normalForwardIsDifferent)
            {
                AlignAxisAroundAxis(normalAxisClosestAxis, debug, axisDirection, forwardAxisClosestAgainst);
            }
            else
            {
                AlignAxisAroundAxis(rightAxisClosestAgainst, rightOriented, rightVector, forwardAxisClosestAgainst);
            }

            //Needs to be recalculated due to rotational change
            var verticalAxis = Axis.Undetermined;
            DetermineClosestAxis(BoxHandle, lookVector, out verticalAxis, out orientationMatch);
            _lowerCentre = GetLowerCentre(verticalAxis);

            var newRootPos = _manipulationBoxRoot.position;
            newRootPos += _dropToFloorPoint - _lowerCentre;
            _manipulationBoxRoot.position = newRootPos;

            FloorIndicator.SetActive(false);

            _isOnSurface = true;
            _dropToFloorPossible = false;
        }

        /// <summary>
        /// Align axis to target axis. If the own axis is in the opposing orientation as the target compared to the component it matches,
        /// then flip the target value so the alignment works correctly
        /// </summary>
        /// <param name="axis"></param>
        /// <param name="axisOrientation"></param>
        /// <param name="targetAxis"></param>
        private void AlignAxis(Axis axis, bool axisOrientation, Vector3 targetAxis)
        {
            // Assigning up, forward or right turns the root by the shortest rotation that points
            // that axis at the target. With Undetermined the root is left unchanged.
            if (!axisOrientation)
            { 
                targetAxis *= -1;
            }

            switch (axis)
            {
                case Axis.Up:
                {
                    _manipulationBoxRoot.up = targetAxis;
                    break;
                }

                case Axis.Forward:
                {
                    _manipulationBoxRoot.forward = targetAxis;
                    break;
                }

                case Axis.Right:
                {
                    _manipulationBoxRoot.right = targetAxis;
                    break;
                }
            }
        }

        /// <summary>
        /// Align axis around 'axisAround' to target value. If the own axis is in the opposing orientation as the target compared to the component it matches,
        /// then flip the target value so the alignment works correctly
        /// </summary>
        /// <param name="axis"></param>
        /// <param name="axisOrientation"></param>
        /// <param name="targetAxis"></param>
        /// <param name="axisAround"></param>
        private void AlignAxisAroundAxis(Axis axis, bool axisOrientation, Vector3 targetAxis, Axis axisAround)
        {
            // Rotation is in world space about the axisAround axis, so the axis already aligned by
            // AlignAxis stays fixed while the chosen axis turns toward the target. Undetermined
            // gives zero vectors and a zero angle.
            if (!axisOrientation)
            { 
                targetAxis *= -1;
            }

            Vector3 onAxis = Vector3.zero;
            switch (axisAround)
            {
                case Axis.Up:
                {
                    onAxis = _manipulationBoxRoot.up;
                    break;
                }

                case Axis.Forward:
                {
                    onAxis = _manipulationBoxRoot.forward;
                    break;
                }

                case Axis.Right:
                {
                    onAxis = _manipulationBoxRoot.right;
                    break;
                }
            }

            Vector3 rootAxisOn = Vector3.zero;
            switch (axis)
            {
                case Axis.Up:
                {
                    rootAxisOn = _manipulationBoxRoot.up;
                    break;
                }

                case Axis.Forward:
                {
                    rootAxisOn = _manipulationBoxRoot.forward;
                    break;
                }

                case Axis.Right:
                {
                    rootAxisOn = _manipulationBoxRoot.right;
                    break;
                }
            }

            var angle = Vector3.SignedAngle(rootAxisOn, targetAxis, onAxis);
            _manipulationBoxRoot.Rotate(onAxis, angle, Space.World);
        }

        /// <summary>
        /// Find the lowest point on _manipulationBoxVisualsTransform
        /// </summary>
        /// <returns></returns>
        private Vector3 GetLowerCentre()
        {
            Vector3[] originalPoints = new Vector3[]
            {
                BoundsBox.transform.TransformPoint(new Vector3(0.5f, 0.0f, 0.0f)),
                BoundsBox.transform.TransformPoint(new Vector3(0.0f, 0.5f, 0.0f)),
                BoundsBox.transform.TransformPoint(new Vector3(0.0f, 0.0f, 0.5f)),
                BoundsBox.transform.TransformPoint(new Vector3(-0.5f, 0.0f, 0.0f)),
                BoundsBox.transform.TransformPoint(new Vector3(0.0f, -0.5f, 0.0f)),
                BoundsBox.transform.TransformPoint(new Vector3(0.0f, 0.0f, -0.5f)),
            };

            int index = 0;
            for (int i = 1; i < originalPoints.Length; i++)
            {
                if (originalPoints[i].y < originalPoints[index].y)
                {
                    index = i;
                }
            }

            if (LayoutBehaviour.Instance != null && LayoutBehaviour.Instance.IsTableTop)
            {
                originalPoints[index].y += 0.0001f;
            }
            else
            {
                originalPoints[index].y += smallPositionOffset;
            }

            return originalPoints[index];
        }

        /// <summary>
        /// Find the lowest point on a given axis along the centre from _manipulationBoxVisualsTransform
        /// </summary>
        /// <returns></returns>
        private Vector3 GetLowerCentre(Axis axis)
        {
            var axisExtents = new Vector3[2];

            var centrePoint = Vector3.zero;
            switch (axis)
            {
                case Axis.Up:
                {
                    centrePoint = BoxHandle.up * (BoundsBox.lossyScale.y / 2);
                    break;
                }
                case Axis.Right:
                {
                    centrePoint = BoxHandle.right * (BoundsBox.lossyScale.x / 2);
                    break;
                }
                case Axis.Forward:
                {
                    centrePoint = BoxHandle.forward * (BoundsBox.lossyScale.z / 2);
                    break;
                }
            }

            var centre = BoundsBox.position;
            axisExtents[0] = centre + centrePoint;
            axisExtents[1] = centre - centrePoint;

            int index = 0;

            if (!(axisExtents[0].y < axisExtents[1].y))
            {
                index = 1;
            }

            return axisExtents[index];
        }

        /// <summary>
        /// Determine the closest axis between a targeted vector and the manipulation box, by virtue of this being executed in DropToSurface()
        /// the crux of this is to ensure we're executing things based on the correct upward axis of the manipulation box
        /// </summary>
        /// <param name="closestAxis"></param>
        private void DetermineClosestAxis(out Axis closestAxis)
        {
            closestAxis = Axis.Undetermined;
            float closestValue = 0;

            float currentComparison = Mathf.Abs(Vector3.Dot(BoxHandle.up, _dropToFloorUp));
            if (currentComparison > closestValue)
            {
                closestValue = currentComparison;
                closestAxis = Axis.Up;
            }

            currentComparison = Mathf.Abs(Vector3.Dot(BoxHandle.right, _dropToFloorUp));
            if (currentComparison > closestValue)
            {
                closestValue = currentComparison;
                closestAxis = Axis.Right;
            }

            currentComparison = Mathf.Abs(Vector3.Dot(BoxHandle.forward, _dropToFloorUp));
            if (currentComparison > closestValue)
            {
                closestValue = currentComparison;
                closestAxis = Axis.Forward;
            }
        }

        /// <summary>
        /// Determine the closest axis against a comparison transform and a comparison vector3
        /// </summary>
        /// <param name="comparisonTransform"></param>
        /// <param name="comparisonVector"></param>
        /// <param name="closestAxis"></param>
        private void DetermineClosestAxis(Transform comparisonTransform, Vector3 comparisonVector, out Axis closestAxis, out bool orientationMatch)
        {
            float upComparison = Vector3.Dot(comparisonTransform.up, comparisonVector);
            float absUpComparison = Mathf.Abs(upComparison);

            closestAxis = Axis.Up;
            orientationMatch = upComparison > 0;

            float rightComparison = Vector3.Dot(comparisonTransform.right, comparisonVector);
            float absRightComparison = Mathf.Abs(rightComparison);
            if (absRightComparison > absUpComparison)
            {
                absUpComparison = absRightComparison;
                closestAxis = Axis.Right;
                orientationMatch = rightComparison > 0;
            }

            float lookComparison = Vector3.Dot(comparisonTransform.forward, comparisonVector);
            float absLookComparison = Mathf.Abs(lookComparison);
            if (absLookComparison > absUpComparison)
            {
                absUpComparison = absLookComparison;
                closestAxis = Axis.Forward;
                orientationMatch = lookComparison > 0;
            }
        }

        /// <summary>
        /// Touch press handler for Vive Style rotation
        /// </summary>
        private void TouchDownHandler()
        {
            if (_isRotating)
            {
                return;
            }

            try
            {
                Vector2 touchVec = _gestureManager.PrimaryControllerGestureHandler.TouchPadValue;
                _rotateX = false;
                // The larger component picks the direction. A new amount is set only when that
                // component exceeds 0.1 plus the other's magnitude. Example: (0.6,0.3) gives -90,
                // while (0.3,0.25) leaves the previous amount in place.
                if (Mathf.Abs(touchVec.x) >= Mathf.Abs(touchVec.y))
                {
                    _rotateX = true;
                }

                if (_rotateX)
                {
                    if (touchVec.x > 0.1f && touchVec.x > 0.1f + Mathf.Abs(touchVec.y))
                    {
                        _rotateAmount = -90.0f;
                    }

                    else if (touchVec.x < 0.1f && touchVec.x < -0.1f - Mathf.Abs(touchVec.y))
                    {
                        _rotateAmount = 90.0f;
                    }
                }
                else
                {
                    if (touchVec.y > 0.1f && touchVec.y > 0.1f + Mathf.Abs(touchVec.x))
                    {
                        _rotateAmount = 90.0f;
                    }
                    else if (touchVec.y < 0.1f && touchVec.y < -0.1f - Mathf.Abs(touchVec.x))
                    {
                        _rotateAmount = -90.0f;
                    }
                }

                Transform relevant = null;
                if (_isSceneryAssy)
                {
                    relevant = BoxHandle;
                }
                else
                {
                    relevant = _manipulationBoxRoot;
                }

                _startRotation = relevant.rotation;

                Vector3 rotationAxis = new Vector3();

                if (_rotateX)
                {
                    rotationAxis = _pointerRayHandler.GetRaycasterTransform().up;
                }
                else
                {
                    rotationAxis = _pointerRayHandler.GetRaycasterTransform().right;
                }

                int targetAxis = -1;
                float closestComparison = 0.0f;
                var comparison = Mathf.Abs(Vector3.Dot(relevant.up, rotationAxis));
                if (comparison > closestComparison)
                {
                    closestComparison = comparison;
                    targetAxis = 0;
                }

                comparison = Mathf.Abs(Vector3.Dot(relevant.right, rotationAxis));
                if (comparison > closestComparison)
                {
                    closestComparison = comparison;
                    targetAxis = 1;
                }

                comparison = Mathf.Abs(Vector3.Dot(relevant.forward, rotationAxis));
                if (comparison > closestComparison)
                {
                    closestComparison = comparison;
                    targetAxis = 2;
                }

                // The sign is flipped when the snapped box axis points against the controller
                // axis, so the visible turn direction matches the swipe whichever way the box
                // faces.
                switch (targetAxis)
                {
                    case 0:
                    {
                        float dot = Vector3.Dot(relevant.up, rotationAxis);
                        if (dot > 0.0f)
                        {
                            _targetRotation = Quaternion.AngleAxis(_rotateAmount, relevant.up) * _startRotation;
                        }
                        else
                        {
                            _targetRotation = Quaternion.AngleAxis(-_rotateAmount, relevant.up) * _startRotation;
                        }

                        break;
                    }

                    case 1:
                    {
                        float dot = Vector3.Dot(relevant.right, rotationAxis);
                        if (dot > 0.0f)
                        {
                            _targetRotation = Quaternion.AngleAxis(_rotateAmount, relevant.right) * _startRotation;
                        }
                        else
                        {
                            _targetRotation = Quaternion.AngleAxis(-_rotateAmount, relevant.right) * _startRotation;
                        }

                        break;
                    }

                    case 2:
                    {
                        float dot = Vector3.Dot(relevant.forward, rotationAxis);
                        if (dot > 0.0f)
                        {
                            _targetRotation = Quaternion.AngleAxis(_rotateAmount, relevant.forward) * _startRotation;
                        }
                        else
                        {
                            _targetRotation = Quaternion.AngleAxis(-_rotateAmount, relevant.forward) * _startRotation;
                        }
                        break;
                    }
                }
            }
            finally
            {
                // The finally block marks the turn as started even if the body throws, and
                // TransformTarget then animates toward _targetRotation.
                _isRotating = true;
            }
        }

        /// <summary>
        /// Sends the root position and euler angles roughly every half second while tracking, then
        /// one final pose after _isTracking is cleared. The listener is read once at start.
        /// </summary>
        private IEnumerator TrackTransform()
        {
            float updateTime = Time.time + UPDATE_TIME;
            var manipulationActionListener = ApplicationManager.Instance.ManipulationActionListener;
            while (_isTracking)
            {
                if (Time.time > updateTime)
                {
                    updateTime = Time.time + UPDATE_TIME;

                    if (manipulationActionListener != null)
                    {
                        manipulationActionListener.UpdateManipulationBoxTransform(new[] { _manipulationBoxRoot.position, _manipulationBoxRoot.eulerAngles});
                    }
                }

                yield return null;
            }

            if (manipulationActionListener != null)
            {
                manipulationActionListener.UpdateManipulationBoxTransform(new[] { _manipulationBoxRoot.position, _manipulationBoxRoot.eulerAngles });
            }
        }

        private void SetQuadTreeEnabledState(List<QuadTree> quadTrees, bool enabled)
        {
            foreach (var quadTree in quadTrees)
            {
                quadTree.SetColliderState(enabled);
            }
        }

        /// <summary>
        /// Update the manipulatable bounds of the requested manipulatable, used on the root module as it can have bounds and rotation changes during LoD and Disassembly
        /// </summary>
        /// <param name="manipulatable"></param>
        private void UpdateManipulatableBounds(IManipulatable manipulatable)
        {
            var rootModule = manipulatable.Transform.GetComponentInParent<SceneryAssembly>().transform;
            var instances = rootModule.GetComponentsInChildren<ComponentInstance>();
            foreach (var instance in instances)
            {
                instance.EndTransformAnimation();
            }

            var viewModels = rootModule.GetComponentsInChildren<MeshNodeViewModel>();
            foreach (var viewModel in viewModels)
            {
                viewModel.RecalculateBounds();
            }

            foreach (var instance in instances)
            {
                instance.RecalculateBounds();
            }
        }

        /// <summary>
        /// Record Current Design Review Disassembled Components
        /// </summary>
        private void RecordCurrentDesignReviewDisassembledComponents()
        {
            var designReviewDisassembledComponents = new List<DisassembledComponentStruct>();
            var baseDisassembledSceneryComponents = BaseComponentManagerBase.Instance.GetBaseDisassembledSceneryInstances();

            for (int i = 0; i < baseDisassembledSceneryComponents.Count; i++)
            {
                DisassembledComponentStruct newStruct = new DisassembledComponentStruct
                {
                    InstanceID = baseDisassembledSceneryComponents[i].InstanceId,
                    LocalPosition = baseDisassembledSceneryComponents[i].transform.localPosition,
                    LocalRotation = baseDisassembledSceneryComponents[i].transform.localRotation,
                };
                designReviewDisassembledComponents.Add(newStruct);
            }

            _currentDesignReviewDisassembledComponents = designReviewDisassembledComponents;
        }

        /// <summary>
        /// Find Point on Bounds for Drop Down, used for correct handling of bounds
        /// </summary>
        /// <param name="pointOnBounds"></param>
        /// <returns></returns>
        private bool FindPointOnBounds(out Vector3 pointOnBounds)
        {
            const float DROP_CHECK_DISTANCE = 100.0f;
            pointOnBounds = Vector3.zero;
            var dropOrigin = BoxHandle.position;
            dropOrigin.y -= BoxHandle.lossyScale.magnitude;
            Collider targetCol = _boundsCollider;

            Ray dropCheck = new Ray(dropOrigin, Vector3.up);
            var preHitColState = targetCol.enabled;
            targetCol.enabled = true;
            bool hitState = targetCol.Raycast(dropCheck, out var hitInfoArea, DROP_CHECK_DISTANCE);
            if (hitState)
            {
                pointOnBounds = hitInfoArea.point;
            }
            targetCol.enabled = preHitColState;

            return hitState;
        }

        /// <summary>
        /// Accepts a downward hit within the snap distance times the view scale only if the surface
        /// normal is within about 45 degrees of up, since 0.707 is roughly cos 45°. Example: snap
        /// 0.75 at scale 1 looks 0.75 down.
        /// </summary>
        private bool FindSurfaceBeneathDropCheckOrigin(Vector3 origin, out RaycastHit? surfaceHitInfo)
        {
            surfaceHitInfo = null;

            if (Physics.Raycast(origin, Vector3.down, out var hitInfo, _dropSnapDistance * _viewScale, LayerMask.value))
            {
                if (Vector3.Dot(Vector3.up, hitInfo.normal) > 0.707f)
                {
                    surfaceHitInfo = hitInfo;
                    return true;
                }
            }

            return false;
        }

        #endregion

        #region Monobehaviours

        protected virtual void Awake()
        {
            _gestureManager = Solrelia.OpenXR.GestureManager.Instance;
            _pointerRayHandler = GazeManager.Instance.PointerRay;
            _constraintObject = new GameObject("ManipulationBoxConstraintObject");
            // Converts each single-layer mask to a layer index with log2. Example: mask 256 gives
            // layer 8. Each mask must have exactly one bit set.
            _cadModelLayerValue = (int)Mathf.Log(_cadModelLayer.value, 2);
            _ignoreRaycastLayerValue = (int)Mathf.Log(_ignoreRaycastLayer.value, 2);
        }

        protected virtual void Update()
        {
            if (_currentActiveHandleType == ManipulationHandle.HandleType.None)
            {
                return;
            }

            // The pointer point is kept at the fixed grab distance along the current gaze, so ray
            // motion becomes grab-point motion in TransformTarget.
            _currentPointerPosition = _pointerRayHandler.Origin + (_pointerRayHandler.GazeDirection * _pointerDistance);

            TransformTarget();
        }

        #endregion
    }
}
