/*
 * Lets the user hover, select, delete and move scene objects with the primary XR controller. A
 * move is either a trigger-driven ray move or a grip-driven move attached to the hand. The mode
 * setters subscribe the gesture handlers and start one hover coroutine. Each frame it resolves the
 * pointer's focused object into a highlighted guide object and a movable ComponentInstance, and
 * shows outlines or bounding boxes for them. Trigger and grip presses read that shared state to
 * start MonitorPrimaryGrab or MonitorSecondaryGrab, which move the instance under a temporary
 * holder until release, then restore its parent and record an undo action.
 */
using Tallafen.Guides.AssemblyGroups;
using Tallafen.Guides.AutoPlayback;
using Tallafen.Guides.Labels;
using Tallafen.Guides.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using Solrelia.InteractionMenu;
using Solrelia.OpenXR;
using TS_Outlines;
using UnityEngine;
using UnityEngine.UI;
using XR.Assembly;
using XR.ProductionLayout;
using XR.ProductStructure;
using XR.QuadTree;
using XR.UndoRedo;

namespace Tallafen.Guides
{
    /// <summary>
    /// Unity component whose per-frame work runs as coroutines on this MonoBehaviour. Start must
    /// run before the mode setters are used, because the gesture manager, pointer and other manager
    /// references are cached there.
    /// </summary>
    public class GuidesGrabBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Maps a ComponentInstance to child instances whose bounding boxes are hidden together
        /// with it. Both hide methods read it, and HideCurrentHoveredSelectionBoundingBoxes empties
        /// it.
        /// </summary>
        private readonly Dictionary<ComponentInstance, ComponentInstance[]> _assemblyNodes = new Dictionary<ComponentInstance, ComponentInstance[]>();
        /// <summary>
        /// Instances whose bounding boxes HideCurrentHoveredSelectionBoundingBoxes pops and hides
        /// one by one. The hover loop clears it whenever the pointer lands on a new scenery
        /// assembly.
        /// </summary>
        private readonly Stack<ComponentInstance> _sceneryStack = new Stack<ComponentInstance>();
        /// <summary>
        /// Instances whose bounding box stays visible when the hover moves away.
        /// HideCurrentHoveredSelectionBoundingBoxes does not hide the current instance if it is in
        /// this set.
        /// </summary>
        private readonly HashSet<ComponentInstance> _selectedInstances = new HashSet<ComponentInstance>();
        /// <summary>
        /// Inspector multiplier on touchpad push and pull. Each frame the tracking point moves
        /// along the gaze direction by push amount × this value × frame time.
        /// </summary>
        [SerializeField] private float pushSensitivity = 1f;
        /// <summary>
        /// CAD nodes whose green outlines the hover loop added for guided-mode ghost targets. They
        /// are removed from ActiveOutlineEffects when focus changes or a grab starts.
        /// </summary>
        private List<CADNode> _activeOutlineEffects = new List<CADNode>();
        /// <summary>
        /// World point of the last floor hit found during an author-mode trigger grab. On release
        /// the holder is shifted so the grabbed lower centre lands on this point.
        /// </summary>
        private Vector3 _dropToFloorPoint = Vector3.zero;
        /// <summary>
        /// Debounce flag for TryHighlightingObject. HighlightCounter sets it back to true half a
        /// second after each accepted press.
        /// </summary>
        private bool _canSelectObject = true;
        /// <summary>
        /// The running MonitorGrabHover coroutine, or null. The mode setters start a new one only
        /// when this is null, and the coroutine sets it to null when it exits, so the setters never
        /// start a second loop.
        /// </summary>
        private Coroutine _hoverRoutine;

        /// <summary>
        /// Empty handler passed to both ReplaceTriggerPressed and RestoreTriggerPressed in each
        /// grab coroutine, so the paired calls name the same method.
        /// </summary>
        private void DummyHandler() { }

        #region Variables and Properties

        /// <summary>
        /// Set by the most recent Awake, so other code can reach the behaviour without a scene
        /// lookup.
        /// </summary>
        public static GuidesGrabBehaviour Instance { get; private set; }

        /// <summary>
        /// When true, a trigger grab skips the initial floor probe and reads a step size from
        /// MenuRowLayoutManipulate. It rounds the holder's x and z to multiples of that step and,
        /// when off the floor, also its height above the floor below.
        /// </summary>
        public bool IncrementalMove { get; private set; }

        /// <summary>
        /// Bounding box materials chosen by the hover loop: rigid for delete mode or non-movable
        /// layouts, locked when GuidesLockOn is set or the layout type is Locked, and move for
        /// grabbable components and camera systems.
        /// </summary>
        [SerializeField] private Material boxInvisibleMaterial;
        [SerializeField] private Material boxHierarchyMaterial;
        [SerializeField] private Material boxLockedMaterial;
        [SerializeField] private Material boxMoveMaterial;
        [SerializeField] private Material boxRigidMaterial;
        /// <summary>
        /// Marker shown on the floor under an author-mode trigger grab when a floor lies within
        /// snap distance. It is hidden at Start and again on release.
        /// </summary>
        [SerializeField] private GameObject floorIndicator;
        /// <summary>
        /// Layers that every downward floor raycast in MonitorPrimaryGrab can hit.
        /// </summary>
        [SerializeField] private LayerMask layerMask;
        /// <summary>
        /// Normal pointer material, restored when select mode ends and in OnDestroy. The
        /// select-mode material replaces it while select mode is on.
        /// </summary>
        [SerializeField] private Material pointerMat;
        [SerializeField] private Material selectModePointerMat;

        /// <summary>
        /// Right-controller tooltip texts. The trigger and grip ones show while grab mode is on,
        /// the directional one during a trigger grab, and the select-mode trigger one while select
        /// mode is on.
        /// </summary>
        [Header("Controller Tooltip Messages")]
        [SerializeField] private ControllerTooltipMessage _grabTriggerTooltipMessage;
        [SerializeField] private ControllerTooltipMessage _grabGripTooltipMessage;
        [SerializeField] private ControllerTooltipMessage _grabRotatePushPullTooltipMessage;
        [SerializeField] private ControllerTooltipMessage _selectModeTriggerTooltipMessage;

        /// <summary>
        /// Snap distance for the author-mode floor ray is a quarter of the grabbed bounds'
        /// diagonal, clamped to 0.2..2 before view scaling. A diagonal of 3 gives 0.75. A diagonal
        /// of 0.5 gives 0.125, raised to 0.2. A diagonal of 10 gives 2.5, capped at 2.
        /// </summary>
        private const float MAX_SNAP_DISTANCE = 2f;
        private const float MIN_SNAP_DISTANCE = 0.2f;
        /// <summary>
        /// Rotation lerp progress per second. timeValue grows by frame time × 4, so each 90 degree
        /// touchpad turn completes in a quarter second at any frame rate.
        /// </summary>
        private const float ROTATE_SPEED = 4f;
        /// <summary>
        /// Small lift above the floor so grabbed objects rest just above a surface.
        /// MonitorPrimaryGrab scales it by view scale; GetLowerCentre adds it unscaled.
        /// </summary>
        private const float SMALL_POSITION_OFFSET = 0.001f;
        private const float SNAP_PERCENT = 0.25f;
        /// <summary>
        /// Half the length of the floor probe made when a trigger grab starts. It is scaled by view
        /// scale, so at scale 1 the probe reaches 0.01 downward.
        /// </summary>
        private const float SURFACE_CHECK_TOLERANCE = 0.005f;
        /// <summary>
        /// How far above its start the tracking point must rise before a floor-locked grab may
        /// leave the floor: 0.5 at view scale 1, 1.0 at view scale 2.
        /// </summary>
        private const float SURFACE_UNSNAP_DISTANCE = 0.5f;
        /// <summary>
        /// Message the step panel shows when a select press hits an object that is not required in
        /// the current step.
        /// </summary>
        private const string INCORRECT_SELECTION_TEXT = "Incorrect Selection! Try again.";
        /// <summary>
        /// True from the first frame of either grab coroutine until the matching stop method clears
        /// its flag.
        /// </summary>
        public bool IsGrabbing => _isTriggerGrabbing || _isGripping;

        /// <summary>
        /// Grab mode and select mode exclude each other. Turning select on switches grab off, and
        /// turning select off switches grab back on.
        /// </summary>
        public bool GrabModeEnabled { get; private set; }
        public bool SelectModeEnabled { get; private set; }
        /// <summary>
        /// False when no MediaPanel instance exists; otherwise mirrors its delete toggle, which
        /// turns author-mode trigger presses into deletions.
        /// </summary>
        public bool DeleteModeOn => MediaPanel.Instance && MediaPanel.Instance.DeleteModeToggle.isOn;

        /// <summary>
        /// Raised with true when a grab starts on a ghost parent, shape or ghost, and with false
        /// from the stop methods, passing the grabbed object.
        /// </summary>
        public Action<bool, GhostParent> OnGhostParentGrabStateChanged;
        public Action<bool, GuideShape> OnShapeGrabStateChanged;
        public Action<bool, GuidesGhost> OnGhostGrabStateChanged;

        /// <summary>
        /// Guide object chosen by the hover loop. It may be replaced by its group or by its nearest
        /// ghost-bearing parent, so it need not be the object the ray touches.
        /// </summary>
        private GuidesObject _highlightedObject;
        /// <summary>
        /// Copy of _highlightedObject taken when a grab starts, so the release events report what
        /// was grabbed even if the hover state changes. The stop methods clear it.
        /// </summary>
        private GuidesObject _grabbedObject;
        /// <summary>
        /// The node the ray actually hit when the highlight was widened to its group. It is reset
        /// at the start of each hover frame that is not grabbing.
        /// </summary>
        private GuideAssemblyNode _focusedNodeIfGrouped;
        /// <summary>
        /// Optional instance whose bounding box HideBoundingBoxes also hides.
        /// </summary>
        private ComponentInstance _focusedObjectForBoundingBoxDisplay;
        private OverlayMenuManager _overlayMenuManager;
        private GuidesManager _guidesManager;
        private ComponentManager _componentManager;
        private GestureManager _gestureManager;
        private GazeRayHandler _pointerRayHandler;
        /// <summary>
        /// The instance a grab moves. The hover loop sets it; both grab starters and both
        /// coroutines read it. The hover loop does nothing while either grab flag is set, so it
        /// stays fixed during a grab.
        /// </summary>
        private ComponentInstance _grabbedInstance;
        /// <summary>
        /// Layout entry of _grabbedInstance. Null or Movable allows a grab; any other type only
        /// shows a rigid or locked bounding box.
        /// </summary>
        private LayoutComponent _layoutData;
        private ControllerOverlayViewModel _pointerOverlayVM;
        /// <summary>
        /// Nearest SceneryAssembly above the focused object, or null. It decides between the
        /// scenery and ordinary hover paths and is the root transform passed to
        /// EnsureComponentInstance.
        /// </summary>
        private SceneryAssembly _topObject;
        private GuideAssembly _guideAssembly;

        /// <summary>
        /// Root GameObject of the scenery assembly under the pointer, handed to NavigationManager
        /// after a scenery grip grab.
        /// </summary>
        private GameObject _grabbedRoot;
        /// <summary>
        /// Focused object from the previous hover frame. Comparing it by reference with the current
        /// one limits all resolving and bounding-box work to frames where focus changes.
        /// </summary>
        private GameObject _focusedObject;
        /// <summary>
        /// Child of the primary controller's gesture handler. The trigger grab moves it to the ray
        /// hit and follows its offset; the grip grab parents the holder to it so the object moves
        /// with the hand.
        /// </summary>
        private Transform _trackingPoint;

        #endregion Variables and Properties

        #region GuidesGrabBehaviourAPI

        private void Awake()
        {
            // Set in Awake so Instance is available to other components' Start methods.
            Instance = this;
        }

        private void Start()
        {
            // Manager singletons are read in Start, after every Awake has run, so their Instance
            // properties are already set.
            _guidesManager = GuidesManager.Instance;
            _gestureManager = GestureManager.Instance;
            _componentManager = BaseComponentManagerBase.Instance;
            _pointerRayHandler = GazeManager.Instance.PointerRay;
            _pointerOverlayVM = ControllerOverlayManager.PointerController;

            _overlayMenuManager = OverlayMenuManager.Instance;
            // Unsubscribed in OnDestroy. The handler ends any grab when the overlay menu opens.
            _overlayMenuManager.OverlayMenuActiveStateChanged += OnOverlayMenuActiveStateChanged;

            // Created at runtime and parented without keeping its world pose, so it starts at the
            // controller's origin. OnDestroy destroys it.
            _trackingPoint = new GameObject("GrabTrackingPoint").transform;
            _trackingPoint.SetParent(_gestureManager.PrimaryControllerGestureHandler.transform, false);

            floorIndicator.SetActive(false);

            // Grab mode is on by default; this subscribes the controller handlers and starts the
            // hover loop.
            SetGrabModeActive(true);
        }

        private void OnDestroy()
        {
            // Handlers are removed only for the mode that was subscribed.
            if (GrabModeEnabled)
            {
                _gestureManager.PrimaryControllerGestureHandler.TriggerPressed -= StartPrimaryGrab;
                _gestureManager.PrimaryControllerGestureHandler.TriggerReleased -= StopPrimaryGrab;
                _gestureManager.PrimaryControllerGestureHandler.GripPressed -= StartSecondaryGrab;
                _gestureManager.PrimaryControllerGestureHandler.GripReleased -= StopSecondaryGrab;
                _gestureManager.PrimaryControllerGestureHandler.TriggerPressed -= TryHighlightingObject;
            }
            else if (SelectModeEnabled)
            {
                SetSelectModeActive(false);
            }

            // Both tooltips are restored whichever mode was on.
            ControllerTooltipsManager.Instance.RestoreDefaultControllerTooltipMessage(ControllerHandedness.Right, ControllerTooltipsManager.ControllerTooltipType.Trigger);
            ControllerTooltipsManager.Instance.RestoreDefaultControllerTooltipMessage(ControllerHandedness.Right, ControllerTooltipsManager.ControllerTooltipType.Grip);

            _overlayMenuManager.OverlayMenuActiveStateChanged -= OnOverlayMenuActiveStateChanged;

            // Guarded because the tracking point exists only if Start ran.
            if (_trackingPoint != null)
            {
                Destroy(_trackingPoint.gameObject);
            }

            // Leaves the pointer with its normal material even if select mode had changed it.
            _pointerRayHandler.SetPointerMat(pointerMat);
        }

        public void SetGrabModeActive(bool active)
        {
            // Returns without effect until Start has cached the gesture manager, so earlier calls
            // are dropped rather than queued.
            if (!_gestureManager)
            {
                return;
            }

            // Acting only on a real state change keeps each handler subscribed once. Calling with
            // the current state does nothing.
            if (active && !GrabModeEnabled)
            {
                GrabModeEnabled = true;
                _gestureManager.PrimaryControllerGestureHandler.TriggerPressed += StartPrimaryGrab;
                _gestureManager.PrimaryControllerGestureHandler.TriggerReleased += StopPrimaryGrab;
                // TryHighlightingObject is added after StartPrimaryGrab, so on a trigger press the
                // grab check runs first.
                _gestureManager.PrimaryControllerGestureHandler.TriggerPressed += TryHighlightingObject;
                _gestureManager.PrimaryControllerGestureHandler.GripPressed += StartSecondaryGrab;
                _gestureManager.PrimaryControllerGestureHandler.GripReleased += StopSecondaryGrab;

                // Only one hover loop runs; if select or group mode already started it, that loop
                // keeps going.
                if (_hoverRoutine == null) _hoverRoutine = StartCoroutine(MonitorGrabHover());

                ControllerTooltipsManager.Instance.SetControllerTooltipMessage(ControllerHandedness.Right, ControllerTooltipsManager.ControllerTooltipType.Trigger, _grabTriggerTooltipMessage);
                ControllerTooltipsManager.Instance.SetControllerTooltipMessage(ControllerHandedness.Right, ControllerTooltipsManager.ControllerTooltipType.Grip, _grabGripTooltipMessage);
            }
            else if (!active && GrabModeEnabled)
            {
                GrabModeEnabled = false;
                _gestureManager.PrimaryControllerGestureHandler.TriggerPressed -= StartPrimaryGrab;
                _gestureManager.PrimaryControllerGestureHandler.TriggerReleased -= StopPrimaryGrab;
                _gestureManager.PrimaryControllerGestureHandler.TriggerPressed -= TryHighlightingObject;
                _gestureManager.PrimaryControllerGestureHandler.GripPressed -= StartSecondaryGrab;
                _gestureManager.PrimaryControllerGestureHandler.GripReleased -= StopSecondaryGrab;

                // Turning grab mode off also ends any grab in progress, so the grab coroutines run
                // their cleanup instead of waiting for a release whose handler is gone.
                if (_isTriggerGrabbing)
                {
                    StopPrimaryGrab();
                }

                if (_isGripping)
                {
                    StopSecondaryGrab();
                }

                ControllerTooltipsManager.Instance.RestoreDefaultControllerTooltipMessage(ControllerHandedness.Right, ControllerTooltipsManager.ControllerTooltipType.Trigger);
                ControllerTooltipsManager.Instance.RestoreDefaultControllerTooltipMessage(ControllerHandedness.Right, ControllerTooltipsManager.ControllerTooltipType.Grip);
            }
        }

        public void SetSelectModeActive(bool active)
        {
            if (active && !SelectModeEnabled)
            {
                // Grab mode goes off first, so trigger presses reach only SelectObject and
                // EndSelectObject.
                SetGrabModeActive(false);

                SelectModeEnabled = true;
                _gestureManager.PrimaryControllerGestureHandler.TriggerPressed += SelectObject;
                _gestureManager.PrimaryControllerGestureHandler.TriggerReleased += EndSelectObject;

                if (_hoverRoutine == null) _hoverRoutine = StartCoroutine(MonitorGrabHover());

                _pointerRayHandler.SetPointerMat(selectModePointerMat);
                // The pointer's close-tooltip behaviour is off for the whole of select mode and
                // back on when it ends.
                ApplicationManager.Instance.PointerTooltip.CloseTooltip.SetTooltipBehaviourEnabled(false);
                ControllerTooltipsManager.Instance.SetControllerTooltipMessage(ControllerHandedness.Right,
                    ControllerTooltipsManager.ControllerTooltipType.Trigger, _selectModeTriggerTooltipMessage);
            }
            else if (!active && SelectModeEnabled)
            {
                SelectModeEnabled = false;
                _gestureManager.PrimaryControllerGestureHandler.TriggerPressed -= SelectObject;
                _gestureManager.PrimaryControllerGestureHandler.TriggerReleased -= EndSelectObject;

                _pointerRayHandler.SetPointerMat(pointerMat);

                ControllerTooltipsManager.Instance.RestoreDefaultControllerTooltipMessage(ControllerHandedness.Right,
                    ControllerTooltipsManager.ControllerTooltipType.Trigger);
                ApplicationManager.Instance.PointerTooltip.CloseTooltip.SetTooltipBehaviourEnabled(true);

                // Leaving select mode always returns to grab mode.
                SetGrabModeActive(true);
            }
        }

        public bool GroupNodeSelectionModeEnabled { get; private set; }

        /// <summary>
        /// Stores the handler that StartPrimaryGrab feeds nodes into. While the flag is set it also
        /// keeps the hover loop alive and blocks grab moves and TryHighlightingObject. Turning the
        /// mode off keeps the handler reference.
        /// </summary>
        public void SetGroupNodeSelectionModeActive(bool active, GroupMultiSelectHandler handler)
        {
            _groupHandler = handler;
            GroupNodeSelectionModeEnabled = active;
        }

        /// <summary>
        /// Ends whichever grab is active. Each stop method checks its own flag, so calling this
        /// with no grab does nothing.
        /// </summary>
        public void DropGrabbedObject()
        {
            if (_isTriggerGrabbing)
            {
                StopPrimaryGrab();
            }

            if (_isGripping)
            {
                StopSecondaryGrab();
            }
        }

        #endregion GuidesGrabBehaviourAPI

        #region Grab Functionality and Monitoring

        /// <summary>
        /// Sets the grabbed components to the hover state and sets behaviour for when the trigger is pressed
        /// </summary>
        private IEnumerator MonitorGrabHover()
        {
            // Declared outside the loop because scenery detection runs only on frames where focus
            // changes; other frames reuse the last result for the overlay update below.
            var isScenery = false;
            do
            {
                // While a grab runs the whole frame is skipped, so the highlight state and
                // _grabbedInstance stay fixed for the grab coroutines.
                if (!_isTriggerGrabbing && !_isGripping)
                {
                    _focusedNodeIfGrouped = null;
                    _highlightingUndetachedNode = false;
                    var focusedObject = _pointerRayHandler.FocusedObject;
                    // On a focus change, old hover outlines, ghost outlines and bounding boxes are
                    // cleared before the new target is resolved.
                    if (!ReferenceEquals(focusedObject,_focusedObject))
                    {
                        HighlightedObjectOutlineEffectManager.ClearCurrentlyHoveredObject();
                        
                        foreach (var ce in _activeOutlineEffects)
                        {
                            XR.ProductStructure.ActiveOutlineEffects.Remove(ce);
                        }

                        if (_grabbedInstance != null)
                        {
                            HideCurrentHoveredSelectionBoundingBoxes();
                        }
                    }

                    if (focusedObject != null)
                    {
                        // The resolution below runs once per focus change; while the pointer stays
                        // on one object the previous results are kept.
                        if (!ReferenceEquals(focusedObject,_focusedObject))
                        {
                            _grabbedRoot = null;

                            // Scenery path when the object sits under a SceneryAssembly; otherwise
                            // the ordinary component path in the else branch runs.
                            _topObject = focusedObject.GetComponentInParent<SceneryAssembly>();
                            if (_topObject != null)
                            {
                                isScenery = true;

                                // A new scenery target, so previously stacked instances are
                                // dropped and the assembly root becomes the grab root.
                                _sceneryStack.Clear();
                                _grabbedRoot = _topObject.gameObject;

                                _guideAssembly = focusedObject.GetComponentInParent<GuideAssembly>();

                                // Author mode takes only a GuidesObject on the hit object itself;
                                // guided mode walks up to the nearest one among the parents.
                                _highlightedObject = _guidesManager.IsAuthorMode ? 
                                    focusedObject.GetComponent<GuidesObject>() : focusedObject.GetComponentInParent<GuidesObject>();

                                if (_highlightedObject)
                                {
                                    if (!_guidesManager.IsAuthorMode)
                                    {
                                        // Guided mode redirects the highlight to what the current
                                        // step can move. A grouped node becomes its group. An
                                        // assembled node without a ghost becomes its nearest
                                        // ancestor that has one. In select mode an ungrouped node
                                        // is highlighted as it is.
                                        if (_highlightedObject.IsAssemblyNode)
                                        {
                                            if (_highlightedObject.AsAssemblyNode.IsInGroup)
                                            {
                                                _focusedNodeIfGrouped = _highlightedObject.AsAssemblyNode;
                                                var group = focusedObject.GetComponentInParent<AssemblyNodeGroup>();
                                                _highlightedObject = group;

                                                // A group with its own ghost is grabbed as a whole,
                                                // its instance rooted at the group's own transform.
                                                if (group.HasGhost)
                                                {
                                                    _grabbedInstance =
                                                        BaseComponentInstance.EnsureComponentInstance(group.gameObject,
                                                            group.transform);
                                                }
                                                else if (group.IsAssembled)
                                                {
                                                    // For an assembled group,
                                                    // CheckForGhostsInAssembledTree returns the nearest
                                                    // parent with a ghost. If it returns null the
                                                    // highlight stays on the group.
                                                    var closestGhostParent = CheckForGhostsInAssembledTree(group);
                                                    if (closestGhostParent)
                                                    {
                                                        _highlightedObject = closestGhostParent;
                                                        _grabbedInstance = closestGhostParent.CompInstance;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // Ungrouped node: a ghost on the node makes the node
                                                // itself the grab target.
                                                var node = focusedObject.GetComponentInParent<GuideAssemblyNode>();

                                                if (node.HasGhost)
                                                {
                                                    _highlightedObject = node;
                                                    _grabbedInstance =
                                                        BaseComponentInstance.EnsureComponentInstance(node.gameObject,
                                                            _topObject.transform);
                                                }
                                                else if (node.IsAssembled)
                                                {
                                                    var closestGhostParent = CheckForGhostsInAssembledTree(node);
                                                    if (closestGhostParent)
                                                    {
                                                        _highlightedObject = closestGhostParent;
                                                        _grabbedInstance = closestGhostParent.CompInstance;
                                                    }
                                                }
                                                else if (SelectModeEnabled)
                                                {
                                                    // Select mode, with no ghost and not assembled: a
                                                    // top node is wrapped at the exact hit object, any
                                                    // other node at the node's own object, so selection
                                                    // still has an instance to label.
                                                    _grabbedInstance = node.IsTopNode
                                                        ? BaseComponentInstance.EnsureComponentInstance(
                                                            focusedObject, _topObject.transform)
                                                        : BaseComponentInstance.EnsureComponentInstance(node.gameObject,
                                                            _topObject.transform);
                                                    _highlightedObject = node;
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Author mode picks the instance by object type; grouped
                                        // nodes are again widened to their group.
                                        switch (_highlightedObject.ObjectType)
                                        {
                                            case GuideObjectType.AssemblyNode:
                                                if (_highlightedObject.AsAssemblyNode.IsInGroup)
                                                {
                                                    _focusedNodeIfGrouped = _highlightedObject.AsAssemblyNode;
                                                    var group = focusedObject.GetComponentInParent<AssemblyNodeGroup>();
                                                    _highlightedObject = group;

                                                    _grabbedInstance =
                                                        BaseComponentInstance.EnsureComponentInstance(group.gameObject,
                                                            group.transform);
                                                }
                                                else
                                                {
                                                    _focusedNodeIfGrouped = null;

                                                    _grabbedInstance =
                                                        BaseComponentInstance.EnsureComponentInstance(focusedObject,
                                                            _topObject.transform);
                                                }

                                                break;
                                            case GuideObjectType.Assembly:
                                                _grabbedInstance =
                                                    BaseComponentInstance.EnsureComponentInstance(focusedObject,
                                                        _topObject.transform);

                                                // Marks a whole assembly as hovered, which
                                                // suppresses the author-mode bounding box below.
                                                _highlightingUndetachedNode = true;

                                                break;
                                            case GuideObjectType.Ghost:
                                                _grabbedInstance =
                                                    BaseComponentInstance.EnsureComponentInstance(
                                                        _highlightedObject.ActiveTransform.gameObject,
                                                        _topObject.transform);

                                                break;
                                        }
                                    }
                                }
                                else if (_guideAssembly)
                                {
                                    // Scenery object inside a GuideAssembly that is not itself a
                                    // GuidesObject. A ghost above it is outlined through the
                                    // ghost's parent; otherwise the hit part is wrapped and
                                    // outlined through its assembly node.
                                    if (focusedObject.GetComponentInParent<GuidesGhost>())
                                    {
                                        _highlightedObject = focusedObject.GetComponentInParent<GuidesGhost>();
                                        _grabbedInstance = BaseComponentInstance.EnsureComponentInstance(
                                            _highlightedObject.ActiveTransform.gameObject,
                                            _topObject.transform);

                                        // For a ghost whose parent is a group, the group's core
                                        // node is kept as the focused node. Both branches outline
                                        // the ghost's parent.
                                        if (_highlightedObject.AsGhost.Parent.IsGroup)
                                        {
                                            _focusedNodeIfGrouped = _highlightedObject.AsGhost.Parent.AsGroup.CoreNode;
                                            HighlightedObjectOutlineEffectManager.SetCurrentlyHoveredObject(_highlightedObject.AsGhost.Parent.ActiveTransform, _highlightedObject.AsGhost.Parent);
                                        }
                                        else
                                        {
                                            HighlightedObjectOutlineEffectManager.SetCurrentlyHoveredObject(_highlightedObject.AsGhost.Parent.ActiveTransform, _highlightedObject.AsGhost.Parent);
                                        }
                                    }
                                    else
                                    {
                                        _grabbedInstance =
                                            BaseComponentInstance.EnsureComponentInstance(focusedObject,
                                                _topObject.transform);

                                        _highlightingUndetachedNode = true;

                                        // AssemblyDictionary maps the hit transform back to its
                                        // node for the outline, and the undetached flag again
                                        // suppresses the bounding box.
                                        var node = AssemblyDictionary.Instance.GetNode(focusedObject.transform);
                                        HighlightedObjectOutlineEffectManager.SetCurrentlyHoveredObject(_grabbedInstance.transform, node);
                                    }
                                }
                            }
                            else
                            {
                                // Non-scenery path: the instance and the guide object are the
                                // nearest ones above the hit object, and either may be null.
                                isScenery = false;
                                _grabbedInstance = focusedObject.GetComponentInParent<ComponentInstance>();
                                _highlightedObject = focusedObject.GetComponentInParent<GuidesObject>();

                                // Components and media items get a hover outline unless delete
                                // mode is on.
                                if (!DeleteModeOn && _highlightedObject)
                                {
                                    switch (_highlightedObject.ObjectType)
                                    {
                                        case GuideObjectType.Component:
                                            HighlightedObjectOutlineEffectManager.SetCurrentlyHoveredObject(focusedObject.transform, _highlightedObject.AsComponent);
                                            break;

                                        case GuideObjectType.MediaItem:
                                            HighlightedObjectOutlineEffectManager.SetCurrentlyHoveredObject(_highlightedObject.ActiveTransform, _highlightedObject);
                                            break;
                                    }
                                }
                            }

                            // Bounding boxes appear only when an instance was found and the
                            // pointer is on neither the overlay menu nor UI.
                            if (_grabbedInstance != null && !_overlayMenuManager.MenuActive && !_pointerRayHandler.IsOnUI)
                            {
                                _layoutData = _componentManager.GetLayoutData(_grabbedInstance.gameObject);
                                // Movable or unregistered instances get mode-specific feedback.
                                // Other layout types get a locked or rigid box, but only outside
                                // scenery.
                                if (_layoutData == null || _layoutData.Type == ComponentType.Movable)
                                {
                                    if (_guidesManager.IsAuthorMode)
                                    {
                                        // Author mode: delete mode shows the rigid box on anything
                                        // hovered. Otherwise plain components get a locked or move
                                        // box, and assembly nodes and groups get none.
                                        if (!_highlightingUndetachedNode)
                                        {
                                            if (DeleteModeOn)
                                            {
                                                _grabbedInstance.ShowBoundingBox(boxRigidMaterial);
                                            }
                                            else if (_highlightedObject && !_highlightedObject.IsAssemblyNode && !_highlightedObject.IsGroup)
                                            {
                                                _grabbedInstance.ShowBoundingBox(
                                                    _grabbedInstance.GuidesLockOn ? boxLockedMaterial : boxMoveMaterial);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Guided mode outside auto playback: a ghost-bearing
                                        // target is outlined green with width 2, per group node or
                                        // via the single instance's assembly node. Each outlined
                                        // node is remembered so it can be removed later.
                                        if (_grabbedInstance && _highlightedObject && !AutoPlaybackManager.Instance.IsAutoPlaybackMode)
                                        {
                                            if (_highlightedObject.IsGhostParent && _highlightedObject.AsGhostParent.HasGhost)
                                            {
                                                if (_highlightedObject.IsGroup)
                                                {
                                                    var grabbedInstanceNodes = _highlightedObject.AsGroup.NodesInGroup;
                                                    foreach (var guideNode in grabbedInstanceNodes)
                                                    {
                                                        XR.ProductStructure.ActiveOutlineEffects.Add(guideNode.CADNode);
                                                        XR.ProductStructure.ActiveOutlineEffects.UpdateVisuals(guideNode.CADNode, Color.green, 2, OutlineMode.OutlineVisible);

                                                        _activeOutlineEffects.Add(guideNode.CADNode);
                                                    }
                                                }
                                                else
                                                {
                                                    XR.ProductStructure.ActiveOutlineEffects.Add(_grabbedInstance.MeshNodeVM.AssemblyNode);
                                                    XR.ProductStructure.ActiveOutlineEffects.UpdateVisuals(_grabbedInstance.MeshNodeVM.AssemblyNode, Color.green, 2, OutlineMode.OutlineVisible);

                                                    _activeOutlineEffects.Add(_grabbedInstance.MeshNodeVM.AssemblyNode);
                                                }
                                            }
                                        }
                                        else if (_grabbedInstance.GetComponentInParent<CameraSystem>())
                                        {
                                            // When the guided-mode condition above fails, an
                                            // instance inside a CameraSystem still gets a move
                                            // box. StartSecondaryGrab likewise accepts such an
                                            // instance when nothing is highlighted.
                                            _grabbedInstance.ShowBoundingBox(boxMoveMaterial);
                                        }
                                    }
                                }
                                else if (!isScenery)
                                {
                                    // A Locked layout shows boxLockedMaterial; any other
                                    // non-movable type shows boxRigidMaterial.
                                    _grabbedInstance.ShowBoundingBox(_layoutData.Type == ComponentType.Locked
                                        ? boxLockedMaterial
                                        : boxRigidMaterial);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Nothing under the pointer, so the grab starters see a null instance and
                        // return at once.
                        isScenery = false;
                        _grabbedInstance = null;
                    }

                    // The stored focus is updated only after resolution, so every comparison above
                    // saw the old value.
                    if (!ReferenceEquals(focusedObject,_focusedObject))
                    {
                        _focusedObject = focusedObject;

                        // In author mode the resolved guide object, not the raw hit, becomes the
                        // hovered outline target.
                        if (GuidesManager.Instance.IsAuthorMode && _highlightedObject)
                        {
                            var outlinable = _highlightedObject as IOutlinable;
                            HighlightedObjectOutlineEffectManager.SetCurrentlyHoveredObject(_highlightedObject.ActiveTransform, outlinable);
                        }
                    }

                    // Runs every frame, so hover outlines never stay while the pointer is over UI.
                    if (_pointerRayHandler.IsOnUI)
                    {
                        HighlightedObjectOutlineEffectManager.ClearCurrentlyHoveredObject();
                    }
                    
                    // The grip hint shows on every idle frame; a trigger grab hides it when it
                    // starts.
                    _pointerOverlayVM.SetGripState(true);

                    // The scenery overlay switches only on a change. Leaving scenery also hides
                    // its upper and lower states and turns navigation back on.
                    if (isScenery && !_isSceneryAssy)
                    {
                        _isSceneryAssy = true;
                        _pointerOverlayVM.SetOverlayDataSet("SceneryGrab", true);
                        _pointerOverlayVM.SetUpperState(true);
                    }
                    else if (!isScenery && _isSceneryAssy)
                    {
                        _isSceneryAssy = false;
                        _pointerOverlayVM.SetOverlayDataSet("SceneryGrab", false);
                        _pointerOverlayVM.SetUpperState(false);
                        _pointerOverlayVM.SetLowerState(false);
                        _gestureManager.SetNavigationEnabled(true);
                    }
                }

                // The loop runs while any of the three modes is on. Switching from grab to select
                // keeps the running coroutine instead of starting a second one.
                yield return null;
            } while (GrabModeEnabled || SelectModeEnabled || GroupNodeSelectionModeEnabled);

            // Cleared so the next mode setter can start a new loop.
            _hoverRoutine = null;
        }

        /// <summary>
        /// If an assembly node was highlighted, this function will select it instead of grabbing it
        /// </summary>
        private void SelectObject()
        {
            // Presses on UI are ignored, so menu clicks are not counted as wrong selections.
            if (_pointerRayHandler.IsOnUI)
            {
                return;
            }

            // Assembly nodes, components and groups share one rule. A required selection plays the
            // tap sound, marks the object selected and refreshes the actions panel. Any other hit
            // plays the fail sound, labels the object's mesh and shows the incorrect-selection
            // panel. Shapes and other types do nothing.
            if (_highlightedObject)
            {
                switch (_highlightedObject.ObjectType)
                {
                    case GuideObjectType.Shape:
                        break;
                    case GuideObjectType.AssemblyNode:
                        var assemblyNode = _highlightedObject.AsAssemblyNode;

                        if (assemblyNode.SelectionRequired)
                        {
                            AudioFeedbackManager.Instance.Tap(Camera.main.transform.position);
                            assemblyNode.Select();
                            GuidesUI.StepPanel.WriteActionsRequiredPanel();
                        }
                        else
                        {
                            AudioFeedbackManager.Instance.Fail(Camera.main.transform.position);

                            // The label uses the mesh view model on the grab instance that the
                            // hover loop wrapped for this node.
                            LabelManager.Instance.GenerateLabelOnSelection(false, _grabbedInstance.GetComponent<MeshNodeViewModel>(), assemblyNode.Name);

                            GuidesUI.StepPanel.ShowIncorrectActionPanel(INCORRECT_SELECTION_TEXT);
                        }

                        break;

                    case GuideObjectType.Component:
                        var component = _highlightedObject.AsComponent;

                        if (component.SelectionRequired)
                        {
                            AudioFeedbackManager.Instance.Tap(Camera.main.transform.position);
                            component.Select();
                            GuidesUI.StepPanel.WriteActionsRequiredPanel();
                        }
                        else
                        {
                            AudioFeedbackManager.Instance.Fail(Camera.main.transform.position);
                            
                            LabelManager.Instance.GenerateLabelOnSelection(false, component.GetComponentInChildren<MeshNodeViewModel>(), component.Name);

                            GuidesUI.StepPanel.ShowIncorrectActionPanel(INCORRECT_SELECTION_TEXT);
                        }

                        break;
                    
                    case GuideObjectType.AssemblyNodeGroup:
                        var group = _highlightedObject.AsGroup;

                        if (group.SelectionRequired)
                        {
                            AudioFeedbackManager.Instance.Tap(Camera.main.transform.position);
                            group.Select();
                            GuidesUI.StepPanel.WriteActionsRequiredPanel();
                        }
                        else
                        {
                            AudioFeedbackManager.Instance.Fail(Camera.main.transform.position);

                            LabelManager.Instance.GenerateLabelOnSelection(false, group.MeshNode, group.Name);

                            GuidesUI.StepPanel.ShowIncorrectActionPanel(INCORRECT_SELECTION_TEXT);
                        }

                        break;
                }
            }
            else if (_grabbedInstance)
            {
                AudioFeedbackManager.Instance.Fail(Camera.main.transform.position);

                var mesh = _grabbedInstance.GetComponent<MeshNodeViewModel>();
                if (mesh != null)
                {
                    LabelManager.Instance.GenerateLabelOnSelection(false, mesh,
                        _focusedObject.name);
                }

                GuidesUI.StepPanel.ShowIncorrectActionPanel(INCORRECT_SELECTION_TEXT);
            }
        }

        private void EndSelectObject()
        {
            // A trigger release in select mode only makes the pointer ray visible again.
            _pointerRayHandler.SetPointerVisible(true);
        }

        private GroupMultiSelectHandler _groupHandler;

        private void StartPrimaryGrab()
        {
            // Presses on UI, with nothing resolved, or in select mode are ignored.
            if (_pointerRayHandler.IsOnUI ||
                _grabbedInstance == null ||
                SelectModeEnabled)
            {
                return;
            }

            // In author mode with delete mode on, a press deletes the highlighted object instead
            // of grabbing it.
            if (DeleteModeOn && _guidesManager.IsAuthorMode && _highlightedObject)
            {
                DeleteObject();
                return;
            }
            
            // Group-building mode: the press adds the instance's node to the handler, or plays the
            // fail sound if the transform has no node. Nothing is grabbed.
            if (GroupNodeSelectionModeEnabled)
            {
                var node = AssemblyDictionary.Instance.GetNode(_grabbedInstance.transform);
                if (node != null)
                {
                    _groupHandler.AddNode(node);
                }
                else
                {
                    AudioFeedbackManager.Instance.Fail(Camera.main.transform.position);
                }

                return;
            }

            // Guided mode accepts nodes, components and groups only when they have a ghost of type
            // Normal. Author mode accepts components, ghosts, tool activators, animated models and
            // shapes, but not nodes or groups. All other types are refused.
            var validTarget = false;
            if (_highlightedObject)
            {
                switch (_highlightedObject.ObjectType)
                {
                    case GuideObjectType.AssemblyNode:
                        var node = _highlightedObject.AsAssemblyNode;

                        if (node && !_guidesManager.IsAuthorMode) validTarget = 
                                node.HasGhost && node.TargetGhost.GhostType == GhostType.Normal;
                        break;
                    case GuideObjectType.Component:
                        var comp = _highlightedObject.AsComponent;

                        if (!_guidesManager.IsAuthorMode) validTarget = comp.HasGhost && comp.TargetGhost.GhostType == GhostType.Normal;
                        else validTarget = true;
                        break;
                    case GuideObjectType.AssemblyNodeGroup:
                        var group = _highlightedObject.AsGroup;

                        if (!_guidesManager.IsAuthorMode) validTarget = group.HasGhost && group.TargetGhost.GhostType == GhostType.Normal;
                        else validTarget = false;
                        break;
                    case GuideObjectType.Ghost:
                    case GuideObjectType.ToolActivator:
                    case GuideObjectType.AnimatedModel:
                    case GuideObjectType.Shape:
                        validTarget = _guidesManager.IsAuthorMode;
                        break;
                    default:
                        validTarget = false;
                        break;
                }
            }
            

            // A locked instance, or a press while either grab runs, does nothing. The layout must
            // be missing or Movable.
            if (validTarget && _grabbedInstance.GuidesLockOn == false && !_isTriggerGrabbing && !_isGripping)
            {
                if (_layoutData == null || _layoutData.Type == ComponentType.Movable)
                {
                    _grabbedObject = _highlightedObject;
                    
                    // Grab-start events fire before the coroutine starts, so listeners react
                    // before the first move frame.
                    if (_highlightedObject.IsGhostParent)
                    {
                        OnGhostParentGrabStateChanged?.Invoke(true, _grabbedObject.AsGhostParent);
                    } else if (_highlightedObject.IsGhost)
                    {
                        OnGhostGrabStateChanged?.Invoke(true, _grabbedObject.AsGhost);
                    }
                    
                    if (_highlightedObject.IsShape)
                    {
                        OnShapeGrabStateChanged(true, _grabbedObject.AsShape);
                    }

                    // StartCoroutine runs the coroutine up to its first yield at once, so
                    // _isTriggerGrabbing is already true when this method returns and a repeated
                    // press is refused above.
                    StartCoroutine(MonitorPrimaryGrab());
                }
            }
        }

        private void StartSecondaryGrab()
        {
            if (_pointerRayHandler.IsOnUI) { return; }

            // Grip grabs need a resolved, unlocked instance and are refused in delete and select
            // modes. The type rules match the trigger grab.
            if (_grabbedInstance != null && _grabbedInstance.GuidesLockOn == false && !DeleteModeOn && !SelectModeEnabled)
            {
                var validTarget = false;
                if (_highlightedObject)
                {
                    switch (_highlightedObject.ObjectType)
                    {
                        case GuideObjectType.AssemblyNode:
                            var node = _highlightedObject.AsAssemblyNode;

                            if (!_guidesManager.IsAuthorMode) validTarget = node.HasGhost && node.TargetGhost.GhostType == GhostType.Normal;
                            break;
                        case GuideObjectType.Component:
                            var comp = _highlightedObject.AsComponent;

                            if (!_guidesManager.IsAuthorMode) validTarget = comp.HasGhost && comp.TargetGhost.GhostType == GhostType.Normal;
                            else { validTarget = true; }
                            break;
                        case GuideObjectType.AssemblyNodeGroup:
                            var group = _highlightedObject.AsGroup;

                            if (!_guidesManager.IsAuthorMode) validTarget = group.HasGhost && group.TargetGhost.GhostType == GhostType.Normal;
                            else validTarget = false;
                            break;
                        case GuideObjectType.Ghost:
                        case GuideObjectType.ToolActivator:
                        case GuideObjectType.AnimatedModel:
                        case GuideObjectType.Shape:
                            validTarget = _guidesManager.IsAuthorMode;
                            break;
                        default:
                            validTarget = false;
                            break;
                    }
                }
                else if (_grabbedInstance.GetComponentInParent<CameraSystem>())
                {
                    // With no highlighted guide object, only an instance inside a CameraSystem can
                    // be grip-grabbed.
                    validTarget = true;
                }

                if (validTarget)
                {
                    if (_grabbedInstance != null && !_isTriggerGrabbing && !_isGripping)
                    {
                        if (_layoutData == null || _layoutData.Type == ComponentType.Movable)
                        {
                            _grabbedObject = _highlightedObject;

                            // A camera-system grab has no guide object, so events are raised only
                            // when one exists.
                            if (_highlightedObject)
                            {
                                if (_highlightedObject.IsGhostParent)
                                {
                                    OnGhostParentGrabStateChanged?.Invoke(true, _grabbedObject.AsGhostParent);
                                } else if (_highlightedObject.IsGhost)
                                {
                                    OnGhostGrabStateChanged?.Invoke(true, _grabbedObject.AsGhost);
                                }
                                
                                if (_highlightedObject.IsShape)
                                {
                                    OnShapeGrabStateChanged(true, _grabbedObject.AsShape);
                                }
                            }

                            // A started grip grab blocks the trigger. It is cleared only in
                            // StopSecondaryGrab.
                            _gestureManager.PrimaryControllerGestureHandler.BlockTrigger = true;
                            StartCoroutine(MonitorSecondaryGrab());
                        }
                    }
                }
            }
        }

        private void StopPrimaryGrab()
        {
            // Clearing the flag ends MonitorPrimaryGrab's loop on its next frame, where its
            // cleanup runs. Release events fire for ghost parents, ghosts and shapes, and only the
            // first matching kind is reported.
            if (_isTriggerGrabbing)
            {
                _isTriggerGrabbing = false;
                if (_grabbedObject.IsGhostParent)
                {
                    OnGhostParentGrabStateChanged(false, _grabbedObject.AsGhostParent);
                } else if (_grabbedObject.IsGhost)
                {
                    OnGhostGrabStateChanged(false, _grabbedObject.AsGhost);
                } else if (_grabbedObject.IsShape)
                {
                    OnShapeGrabStateChanged(false, _grabbedObject.AsShape);
                }
                // The coroutine keeps its own instance list for the undo record, so clearing this
                // does not affect cleanup.
                _grabbedObject = null;
            }
        }

        private void StopSecondaryGrab()
        {
            if (_isGripping)
            {
                _isGripping = false;
                // Unlike the trigger path this checks _grabbedObject first, because a
                // camera-system grip grab starts without one.
                if (_grabbedObject)
                {
                    if (_grabbedObject.IsGhostParent)
                    {
                        OnGhostParentGrabStateChanged(false, _grabbedObject.AsGhostParent);
                    } else if (_grabbedObject.IsGhost)
                    {
                        OnGhostGrabStateChanged(false, _grabbedObject.AsGhost);
                    } else if (_grabbedObject.IsShape)
                    {
                        OnShapeGrabStateChanged(false, _grabbedObject.AsShape);
                    }
                }

                _grabbedObject = null;
                // Unblocks the trigger blocked when this grip grab started, and shows the pointer
                // ray again.
                _gestureManager.PrimaryControllerGestureHandler.BlockTrigger = false;
                _pointerRayHandler.SetPointerVisible(true);
            }
        }

        private void DeleteObject()
        {
            // Only components, ghosts, tool activators, animated models and shapes are deleted. A
            // ghost is removed through its parent, and other types are left alone.
            switch (_highlightedObject.ObjectType)
            {
                case GuideObjectType.Component:
                    _highlightedObject.Delete();
                    break;
                case GuideObjectType.Ghost:
                    _highlightedObject.AsGhost.Parent.DeleteGhost(_highlightedObject.AsGhost);
                    break;
                case GuideObjectType.ToolActivator:
                    _highlightedObject.AsToolActivator.Delete();
                    break;
                case GuideObjectType.AnimatedModel:
                    _highlightedObject.Delete();
                    break;
                case GuideObjectType.Shape:
                    _highlightedObject.Delete();
                    break;
            }
        }

        private void TouchDownHandler()
        {
            var padValue = _gestureManager.PrimaryControllerGestureHandler.TouchPadValue;
            // A touch counts as right when x exceeds 0.1 and beats |y| by more than 0.1. (0.8,
            // 0.3) gives 0.8 > 0.4, a -90 degree turn; (-0.8, 0.3) gives a +90 turn. A
            // near-diagonal touch such as (0.4, 0.35) sets nothing.
            if (padValue.x > 0.1f && padValue.x > 0.1f + Mathf.Abs(padValue.y))
            {
                _rotateAmount = -90;
            }
            else if (padValue.x < 0.1f && padValue.x < -0.1f - Mathf.Abs(padValue.y))
            {
                _rotateAmount = 90;
            }
        }

        private void TouchHandler(Vector2 padValue)
        {
            // Up or down must dominate by 0.1 in the same way, and the 0.1 dead zone is
            // subtracted: (0.1, 0.6) pushes 0.5 and (0, -0.5) pulls -0.4. The next move frame
            // consumes the amount.
            if (padValue.y > 0.1f && padValue.y > 0.1f + Mathf.Abs(padValue.x))
            {
                _pushAmount = padValue.y - 0.1f;
                
                if (_gestureManager.PrimaryControllerGestureHandler.IsTouchpadHeld)
                {
                    // Holding the touchpad multiplies the step by 4, so (0.1, 0.6) becomes 2.0.
                    _pushAmount *= 4;
                }
            }
            else if (padValue.y < 0.1f && padValue.y < -0.1f - Mathf.Abs(padValue.x))
            {
                _pushAmount = padValue.y + 0.1f;
                
                if (_gestureManager.PrimaryControllerGestureHandler.IsTouchpadHeld)
                {
                    _pushAmount *= 4;
                }
            }
        }

        private IEnumerator MonitorPrimaryGrab()
        {
            // Ray-style move. The instance is parented to a holder that follows the tracking
            // point's displacement; the touchpad pushes, pulls and turns it, and it snaps to
            // floors. The loop runs until StopPrimaryGrab clears the flag, then an undo step is
            // built from the before and after local poses.
            var componentInstances = new List<ComponentInstance>();
            var previousComponentInstanceParenting = new Dictionary<ComponentInstance, Transform>();
            componentInstances.Add(_grabbedInstance);
            var boundsOfGrabbedComponents = Vector3.one;

            // Collective bounds set the holder's start position and the snap distance. The first
            // instance's world bounds only size the lower-centre probe used for multi-instance
            // grabs.
            var componentBounds = GroupingManager.Instance.CalculateCollectiveBounds(componentInstances);
            boundsOfGrabbedComponents = componentInstances[0].GetWorldBounds();

            //This gameObject is used to centralized the rotation and position of the grabbed Component Instances whilst they're grabbed.
            var grabbedComponentHolder = new GameObject("GrabbedComponentHolder");
            var componentHolderTransform = grabbedComponentHolder.transform;

            //Set position and rotation of the grabbedComponentsHolder
            grabbedComponentHolder.transform.position = componentBounds.center;

            // With one instance the holder copies its rotation, so the holder's axes are the
            // instance's axes, which the floor alignment on release relies on.
            if (componentInstances.Count == 1)
            {
                componentHolderTransform.rotation = componentInstances[0].transform.rotation;
            }

            //Process the undo action
            var undoActionInfo = new UndoRedoModelStruct[componentInstances.Count];

            // Undo poses are local and captured before reparenting. Redo poses are taken after the
            // original parents are restored, so both are in the same parent space.
            for (var i = 0; i < componentInstances.Count; i++)
            {
                var currentUndoActionInfo = new UndoRedoModelStruct
                {
                    _instanceID = componentInstances[i].InstanceId,
                    _undoPositions = new Vector3[1],
                    _undoRotations = new Quaternion[1],
                    _redoPositions = new Vector3[1],
                    _redoRotations = new Quaternion[1]
                };

                //The undo is associated with the componentInstances position and rotation
                currentUndoActionInfo._undoPositions[0] = componentInstances[i].transform.localPosition;
                currentUndoActionInfo._undoRotations[0] = componentInstances[i].transform.localRotation;

                undoActionInfo[i] = currentUndoActionInfo;
            }

            // Kept for the whole grab; its redo half is filled in after release.
            BaseMoveAction undoAction = new MultiModelMoveAction(undoActionInfo);

            //Parent all MachineComponent Instances to the grabbedComponentsHolder
            BaseComponentManagerBase componentMgr = BaseComponentManagerBase.Instance;
            // Parenting with world position kept, first the holder and then each instance, leaves
            // everything where it was in world space.
            grabbedComponentHolder.transform.SetParent(componentMgr.transform, true);
            foreach (var componentToBeParented in componentInstances)
            {
                previousComponentInstanceParenting.Add(componentToBeParented,
                    componentToBeParented.transform.parent);
                componentToBeParented.transform.SetParent(grabbedComponentHolder.transform, true);
            }

            var startPosition = grabbedComponentHolder.transform.position;
            // The manager's x scale serves as the view scale, and every tolerance below grows with
            // it: scale 2 doubles the floor probe and the unsnap height.
            var viewScale = _componentManager.transform.localScale.x;

            var startRotation = Quaternion.identity;
            var endRotation = Quaternion.identity;
            var timeValue = 0f;
            var snapPosition = startPosition;
            var isRotating = false;
            var isOnFloor = false;
            var isSnapFloor = false;
            List<QuadTree> quadTrees = null;

            // Set before the first yield, so IsGrabbing is true when StartPrimaryGrab returns and
            // the hover loop stops resolving.
            _isTriggerGrabbing = true;

            // Navigation stays off for the whole trigger grab and is turned back on as the
            // coroutine's last step. The touchpad turn and push handlers stay attached until
            // release.
            _gestureManager.SetNavigationEnabled(false);
            _gestureManager.PrimaryControllerGestureHandler.TouchPressed += TouchDownHandler;
            _gestureManager.PrimaryControllerGestureHandler.TouchValueChanged += TouchHandler;

            // controller tooltip
            ControllerTooltipsManager.Instance.SetControllerTooltipMessage(ControllerHandedness.Right, ControllerTooltipsManager.ControllerTooltipType.DirectionalInput, _grabRotatePushPullTooltipMessage);
            
            // The tracking point jumps to the current ray position. From here only its offset from
            // trackStart moves the holder, so the object keeps its distance from the ray tip.
            _trackingPoint.position = _pointerRayHandler.Position;
            var trackStart = _trackingPoint.position;

            SetComponentTrackingState(componentInstances, true);
            // The pointer length is set to the tracking point's distance, so the ray ends at the
            // grabbed spot.
            _pointerRayHandler.SetPointerLength((_trackingPoint.position - _pointerRayHandler.Origin).magnitude);
            
            HideBoundingBoxes(componentInstances);

            // Turn off colliders while moving objects
            List<Collider> colliders = null;
            // Collected once here and reused on release, so the same colliders that were turned
            // off are turned back on; any destroyed meanwhile are skipped.
            foreach (var componentInstance in componentInstances)
            {
                if (colliders == null)
                {
                    colliders = new List<Collider>(componentInstance.GetComponentsInChildren<Collider>());
                }
                else
                {
                    colliders.AddRange(componentInstance.GetComponentsInChildren<Collider>());
                }
            }

            SetCollidersEnabledState(colliders, false);

            // Clear and rebuild the components of each of our group's quad trees
            if (ApplicationManager.Instance.IsTransitionMode)
            {
                // In transition mode each instance's quad tree items, box containers and trees are
                // force-reset, and the tree colliders are switched on.
                foreach (var componentInstance in componentInstances)
                {
                    foreach (var quadTreeItem in
                             new List<QuadTreeItem>(componentInstance.gameObject.GetComponentsInChildren<QuadTreeItem>()))
                    {
                        quadTreeItem.ForceReset();
                    }

                    foreach (var container in
                             new List<QuadTreeBoxContainer>(componentInstance.gameObject
                                 .GetComponentsInChildren<QuadTreeBoxContainer>()))
                    {
                        container.ForceReset();
                    }

                    var quadTreeContainers =
                        new List<QuadTree>(componentInstance.gameObject.GetComponentsInChildren<QuadTree>());
                    foreach (var quadTree in quadTreeContainers)
                    {
                        quadTree.ForceReset();
                    }

                    if (quadTrees == null)
                    {
                        quadTrees = quadTreeContainers;
                    }
                    else
                    {
                        quadTrees.AddRange(quadTreeContainers);
                    }
                }

                SetQuadTreeEnabledState(quadTrees, true);
            }

            //Calculate distance to snap to floor
            var tolerance = SURFACE_CHECK_TOLERANCE * viewScale;
            // At view scale 1 the tolerance is 0.005 and the offset 0.001.
            var offset = SMALL_POSITION_OFFSET * viewScale;
            var groupBounds = componentBounds.size;
            var snapDistance = Mathf.Clamp(groupBounds.magnitude * SNAP_PERCENT, MIN_SNAP_DISTANCE, MAX_SNAP_DISTANCE);
            var grabbedPoint = Vector3.zero;
            // The lower centre is where every downward floor raycast starts.
            if (componentInstances.Count > 1)
            {
                grabbedPoint = GetLowerCentre(componentHolderTransform, boundsOfGrabbedComponents);
            }
            else
            {
                grabbedPoint = componentInstances[0].GetLowerCentre();
            }

            var incrementValue = 0.0f;
            // Incremental mode never starts on the floor, so its snapping comes only from the
            // rounding in the loop.
            if (IncrementalMove)
            {
                incrementValue = MenuRowLayoutManipulate.Instance.IncrementalMoveValue;
            }
            else if (Physics.Raycast(grabbedPoint, Vector3.down, out var floorRay1, tolerance * 2, layerMask.value))
            {
                // Only an up-facing hit within twice the tolerance counts as resting on a floor.
                // Unity's Vector3 equality is approximate, so a practically level surface passes.
                if (floorRay1.normal == Vector3.up)
                {
                    isOnFloor = true;
                    // snapPosition.y is the holder height kept while on the floor. With tolerance
                    // 0.005, offset 0.001 and a hit 0.004 below, it changes by -(0.004 - 0.006),
                    // so it rises by 0.002.
                    snapPosition.y -= floorRay1.distance - tolerance - offset;
                }
            }
            
            // The floor marker's x and z are set to the bounds diagonal, so a (1, 2, 2) box gives
            // a 3 by 3 marker.
            var floorDiameter = groupBounds.magnitude;
            var floorIndicatorSize = new Vector3(floorDiameter, 1, floorDiameter);
            floorIndicator.transform.localScale = floorIndicatorSize;

            _gestureManager.PrimaryControllerGestureHandler.ReplaceTriggerPressed(
                DummyHandler); // Temporarily replaces the trigger command (restored below)
            // Undo is disabled during the grab and re-enabled only after the overlay menu has
            // closed.
            UndoManager.Instance.SetState(false);
            _pointerOverlayVM.SetOverlayDataSet("ComponentGrab", true);
            _pointerOverlayVM.SetTouchpadState(true);
            _pointerOverlayVM.SetGripState(false);
            
            do
            {
                // Push/pull
                if (_pushAmount != 0f)
                {
                    // Push 0.5, sensitivity 1 and a 0.02 s frame move the tracking point 0.01
                    // along the gaze.
                    _trackingPoint.position += _pointerRayHandler.GazeDirection * (_pushAmount * pushSensitivity * Time.deltaTime);
                    
                    _pointerRayHandler.SetPointerLength((_trackingPoint.position - _pointerRayHandler.Origin).magnitude);
                    
                    // Reset so each touchpad value change moves the point for one frame only.
                    _pushAmount = 0;
                }

                // Move
                componentHolderTransform.position = startPosition + _trackingPoint.position - trackStart;
                componentBounds.center = componentHolderTransform.position;

                // Rotate
                if (_rotateAmount != 0)
                {
                    // A turn starts only when none is running; presses during a turn are discarded
                    // because the amount is zeroed below.
                    if (!isRotating)
                    {
                        if (componentInstances.Count > 1)
                        {
                            // Several instances turn about the holder's up axis; a single instance
                            // turns about its ModelUp.
                            startRotation = componentHolderTransform.rotation;
                            timeValue = 0f;
                            isRotating = true;
                            endRotation = Quaternion.AngleAxis(_rotateAmount, componentHolderTransform.up) *
                            startRotation;
                        }
                        else
                        {
                            startRotation = _grabbedInstance.transform.rotation;
                            timeValue = 0f;
                            isRotating = true;
                            endRotation = Quaternion.AngleAxis(_rotateAmount, _grabbedInstance.ModelUp) *
                                          startRotation;
                        }
                    }

                    _rotateAmount = 0;
                }

                if (isRotating)
                {
                    // Lerp clamps t to 1, and the turn ends once t reaches 1.
                    timeValue += Time.deltaTime * ROTATE_SPEED;
                    componentHolderTransform.rotation = Quaternion.Lerp(startRotation, endRotation, timeValue);

                    if (timeValue >= 1f)
                    {
                        isRotating = false;
                    }
                }

                // Lifting the tracking point more than SURFACE_UNSNAP_DISTANCE × view scale above
                // the grab start releases the floor lock for the rest of the grab, since nothing
                // in the loop sets it again.
                if (isOnFloor && _trackingPoint.position.y - trackStart.y > SURFACE_UNSNAP_DISTANCE * viewScale)
                {
                    isOnFloor = false;
                }

                var position = componentHolderTransform.position;
                if (isOnFloor)
                {
                    // On the floor the height is pinned, and incremental mode still snaps x and z
                    // to the grid.
                    position.y = snapPosition.y;

                    if (IncrementalMove)
                    {
                        // With step 0.5 and x = 1.3, round(2.6) = 3, so x becomes 1.5.
                        position.x = Mathf.RoundToInt(position.x / incrementValue) * incrementValue;
                        position.z = Mathf.RoundToInt(position.z / incrementValue) * incrementValue;
                    }

                    componentHolderTransform.position = position;
                }
                else
                {
                    // Recomputed every frame because moving or turning changes which point is
                    // lowest.
                    if (componentInstances.Count > 1)
                    {
                        grabbedPoint = GetLowerCentre(componentHolderTransform, boundsOfGrabbedComponents);
                    }
                    else
                    {
                        grabbedPoint = componentInstances[0].GetLowerCentre();
                    }

                    if (IncrementalMove)
                    {
                        var floorLevelY = 0f;

                        // Incremental mode looks for a floor up to 100 below the lower centre;
                        // with no hit the floor is taken as y = 0.
                        if (Physics.Raycast(grabbedPoint, Vector3.down, out var hit, 100f, layerMask.value))
                        {
                            floorLevelY = hit.point.y;
                        }

                        grabbedPoint.y -= tolerance;
                        // With floor 0, lower centre 0.7 after the tolerance and step 0.5:
                        // round(1.4) = 1 gives a target of 0.5, so the holder drops 0.2 and its
                        // lowest point sits on the 0.5 level.
                        position.y -= grabbedPoint.y -
                            (floorLevelY +
                             Mathf.RoundToInt((grabbedPoint.y - floorLevelY) / incrementValue) *
                             incrementValue); // y - y value that puts point at proper increment level - y value that puts point at floor level

                        position.x = Mathf.RoundToInt(position.x / incrementValue) * incrementValue;
                        position.z = Mathf.RoundToInt(position.z / incrementValue) * incrementValue;

                        componentHolderTransform.position = position;
                    }
                    else if (_guidesManager.IsAuthorMode &&
                             Physics.Raycast(grabbedPoint, Vector3.down, out var floorRay2,
                                 snapDistance * viewScale, layerMask.value))
                    {
                        // Author mode without increments: a floor within snap distance shows the
                        // marker at the hit, lifted by the offset and facing the surface normal,
                        // and stores the hit for alignment on release. The holder itself is not
                        // moved yet.
                        position = floorRay2.point;
                        position.y += offset;
                        floorIndicator.transform.position = position;
                        floorIndicator.transform.rotation = Quaternion.LookRotation(componentHolderTransform.forward,
                            floorRay2.normal);
                        floorIndicator.transform.up = floorRay2.normal;
                        isSnapFloor = true;
                        floorIndicator.SetActive(true);
                        _dropToFloorPoint = floorRay2.point;
                    }
                    else
                    {
                        // No floor in range, so release will not align or drop the object.
                        isSnapFloor = false;
                        floorIndicator.SetActive(false);
                    }
                }

                yield return null;
            } while (_isTriggerGrabbing);

            _pointerRayHandler.SetPointerLength(0f);

            // Cleanup waits while the overlay menu is open. If opening the menu ended this grab,
            // the trigger restore, undo re-enable, floor drop and reparenting all happen only
            // after it closes.
            yield return new WaitWhile(() => _overlayMenuActive);

            _gestureManager.PrimaryControllerGestureHandler.RestoreTriggerPressed(
                DummyHandler); // Restores the trigger command replaced above
            UndoManager.Instance.SetState(true);
            _gestureManager.PrimaryControllerGestureHandler.TouchPressed -= TouchDownHandler;
            _gestureManager.PrimaryControllerGestureHandler.TouchValueChanged -= TouchHandler;
            _pointerOverlayVM.SetTouchpadState(false);
            
            // controller tooltip
            ControllerTooltipsManager.Instance.RestoreDefaultControllerTooltipMessage(ControllerHandedness.Right, ControllerTooltipsManager.ControllerTooltipType.DirectionalInput);

            // A turn cut short by release is completed to its full 90 degrees.
            if (isRotating)
            {
                componentHolderTransform.rotation = endRotation;
                isRotating = false;
            }

            // Drop to floor. The holder axis most parallel to the floor normal, found by largest
            // absolute dot product, is turned onto the normal, using the axis or its opposite,
            // whichever is closer. The holder is then shifted so its lower centre lands on the
            // stored floor point.
            if (isSnapFloor)
            {
                floorIndicator.SetActive(false);
                var holderPos = componentHolderTransform.position;

                var grabAxis = floorIndicator.transform.up;
                var grabPlane = -1;
                var closestDot = 0f;
                var closestAngle = 0f;
                var closestAxis = Vector3.up;

                // For orthonormal axes at least one absolute dot is about 0.577 or more, so a
                // plane is always picked. For example up·n = 0.2, right·n = 0.95 and forward·n =
                // 0.24 pick plane 1, the right axis.
                var currentDot = Mathf.Abs(Vector3.Dot(componentHolderTransform.up, grabAxis));
                if (currentDot > closestDot)
                {
                    closestDot = currentDot;
                    grabPlane = 0;
                }

                currentDot = Mathf.Abs(Vector3.Dot(componentHolderTransform.right, grabAxis));
                if (currentDot > closestDot)
                {
                    closestDot = currentDot;
                    grabPlane = 1;
                }

                currentDot = Mathf.Abs(Vector3.Dot(componentHolderTransform.forward, grabAxis));
                if (currentDot > closestDot)
                {
                    closestDot = currentDot;
                    grabPlane = 2;
                }

                // A negative dot means the axis points into the floor, so its negation is used.
                // The cross product gives the turn axis, and the angle is at most 90 degrees.
                switch (grabPlane)
                {
                    case 0:
                        currentDot = Vector3.Dot(componentHolderTransform.up, grabAxis);
                        if (currentDot > 0)
                        {
                            //Same Directions
                            closestAngle = Vector3.Angle(componentHolderTransform.up,
                                grabAxis);
                            closestAxis = Vector3.Cross(componentHolderTransform.up, grabAxis);
                        }
                        else
                        {
                            closestAngle = Vector3.Angle(-componentHolderTransform.up, grabAxis);
                            closestAxis = Vector3.Cross(-componentHolderTransform.up, grabAxis);
                        }

                        break;
                    case 1:
                        currentDot = Vector3.Dot(componentHolderTransform.right, grabAxis);
                        if (currentDot > 0)
                        {
                            closestAngle = Vector3.Angle(componentHolderTransform.right, grabAxis);
                            closestAxis = Vector3.Cross(componentHolderTransform.right, grabAxis);
                        }
                        else
                        {
                            closestAngle = Vector3.Angle(-componentHolderTransform.right, grabAxis);
                            closestAxis = Vector3.Cross(-componentHolderTransform.right, grabAxis);
                        }

                        break;
                    case 2:
                        currentDot = Vector3.Dot(componentHolderTransform.forward, grabAxis);
                        if (currentDot > 0)
                        {
                            closestAngle = Vector3.Angle(componentHolderTransform.forward, grabAxis);
                            closestAxis = Vector3.Cross(componentHolderTransform.forward, grabAxis);
                        }
                        else
                        {
                            closestAngle = Vector3.Angle(-componentHolderTransform.forward, grabAxis);
                            closestAxis = Vector3.Cross(-componentHolderTransform.forward, grabAxis);
                        }

                        break;
                }

                // The turn is in world space about the normalized cross product; an axis already
                // aligned gives angle 0 and nothing turns.
                componentHolderTransform.Rotate(closestAxis.normalized, closestAngle, Space.World);
                //Align transform based on grabAxis and comp forwards,
                if (componentInstances.Count > 1)
                {
                    grabbedPoint = GetLowerCentre(componentHolderTransform, boundsOfGrabbedComponents);
                }
                else
                {
                    grabbedPoint = componentInstances[0].GetLowerCentre();
                }

                // The lower centre is recomputed after turning, and its gap to the floor hit moves
                // the holder. A lower centre at (0, 0.3, 0) over a hit at (0, 0, 0) drops it by
                // 0.3.
                holderPos += _dropToFloorPoint - grabbedPoint;
                componentHolderTransform.position = holderPos;
            }

            // Tracking stops and colliders return before the original parents are restored.
            SetComponentTrackingState(componentInstances, false);
            SetCollidersEnabledState(colliders, true);

            // World pose is kept on reparenting, so the final placement survives the move back.
            foreach (var pair in previousComponentInstanceParenting)
            {
                pair.Key.transform.SetParent(pair.Value, true);
            }

            _pointerOverlayVM.SetOverlayDataSet("ComponentGrab", false);

            //Process the redo action after move is complete
            undoActionInfo = new UndoRedoModelStruct[componentInstances.Count];

            // Redo poses are local to the restored parents, matching the undo poses.
            for (var i = 0; i < componentInstances.Count; i++)
            {
                var currentUndoActionInfo = new UndoRedoModelStruct
                {
                    _instanceID = componentInstances[i].InstanceId,
                    _undoPositions = new Vector3[1],
                    _undoRotations = new Quaternion[1],
                    _redoPositions = new Vector3[1],
                    _redoRotations = new Quaternion[1]
                };

                //Associate the redo position and rotation with the component instance
                currentUndoActionInfo._redoPositions[0] = componentInstances[i].transform.localPosition;
                currentUndoActionInfo._redoRotations[0] = componentInstances[i].transform.localRotation;

                undoActionInfo[i] = currentUndoActionInfo;
            }

            (undoAction as MultiModelMoveAction).SetRedoPosition(undoActionInfo);

            // The action is networked only when a listener is registered, then added to the undo
            // stack either way.
            if (ApplicationManager.Instance.UndoActionListener != null)
            {
                undoAction.NetworkUndoAction(ApplicationManager.Instance.UndoActionListener);
            }

            //We dont need to apply the move action because we already snap it into position when moving
            UndoManager.Instance.Add(undoAction);

            // The holder is destroyed after the instances have left it.
            Destroy(grabbedComponentHolder);
            
            _gestureManager.SetNavigationEnabled(true);
        }

        /// <summary>
        /// Hand-attached move: the holder is parented to the tracking point at the controller, so
        /// the instance follows hand position and rotation directly. Per-frame constraints then
        /// override locked axes, and release restores parents and records undo as the trigger grab
        /// does. No floor snapping or touchpad input is used.
        /// </summary>
        private IEnumerator MonitorSecondaryGrab()
        {
            var componentInstances = new List<ComponentInstance>();
            var previousComponentInstanceParenting = new Dictionary<ComponentInstance, Transform>();
            componentInstances.Add(_grabbedInstance);
            var grabbedRoot = _grabbedRoot;
            // Scenery state and root are copied at the start, so the end of the grab uses the
            // values from when it began even if the hover loop changes them after release.
            var isSceneryGrab = _isSceneryAssy;

            if (_isSceneryAssy)
            {
                // Scenery instances get an instance id before the undo record captures it.
                _grabbedInstance.AssignInstanceId();
            }

            //This gameObject is used to centralized the rotation and position of the grabbed Component Instances whilst they're grabbed.
            var grabbedComponentHolder = new GameObject("GrabbedComponentHolder");

            //Backup and process the undo action
            var undoActionInfo = new UndoRedoModelStruct[componentInstances.Count];

            for (var i = 0; i < componentInstances.Count; i++)
            {
                var currentUndoActionInfo = new UndoRedoModelStruct
                {
                    _instanceID = componentInstances[i].InstanceId,
                    _undoPositions = new Vector3[1],
                    _undoRotations = new Quaternion[1],
                    _redoPositions = new Vector3[1],
                    _redoRotations = new Quaternion[1]
                };

                //The undo is associated with the componentInstances position and rotation
                currentUndoActionInfo._undoPositions[0] = componentInstances[i].transform.localPosition;
                currentUndoActionInfo._undoRotations[0] = componentInstances[i].transform.localRotation;

                undoActionInfo[i] = currentUndoActionInfo;
            }

            BaseMoveAction undoAction = new MultiModelMoveAction(undoActionInfo);

            //Parent all MachineComponent Instances to the grabbedComponentsHolder
            foreach (var componentToBeParented in componentInstances)
            {
                previousComponentInstanceParenting.Add(componentToBeParented,
                    componentToBeParented.transform.parent);
                componentToBeParented.transform.SetParent(grabbedComponentHolder.transform, true);
            }
            // The tracking point goes back to the controller origin and the holder is parented
            // with world pose kept, so the object keeps its offset from the hand.
            _trackingPoint.localPosition = Vector3.zero;
            _trackingPoint.localRotation = Quaternion.identity;
            grabbedComponentHolder.transform.SetParent(_trackingPoint, true);

            // Set before the first yield, as in the trigger grab.
            _isGripping = true;

            SetComponentTrackingState(componentInstances, true);

            HideBoundingBoxes(componentInstances);

            // Turn off colliders while moving object
            List<Collider> colliders = null;
            foreach (var componentInstance in componentInstances)
            {
                if (colliders == null)
                {
                    colliders = new List<Collider>(componentInstance.GetComponentsInChildren<Collider>());
                }
                else
                {
                    colliders.AddRange(componentInstance.GetComponentsInChildren<Collider>());
                }
            }

            SetCollidersEnabledState(colliders, false);

            List<QuadTree> quadTrees = null;

            // Clear and rebuild the components of each of our group's quad trees
            if (ApplicationManager.Instance.IsTransitionMode)
            {
                foreach (var instance in componentInstances)
                {
                    foreach (var quadTreeItem in new List<QuadTreeItem>(instance.gameObject
                                 .GetComponentsInChildren<QuadTreeItem>()))
                        quadTreeItem.ForceReset();
                    foreach (var container in
                             new List<QuadTreeBoxContainer>(instance.gameObject
                                 .GetComponentsInChildren<QuadTreeBoxContainer>()))
                        container.ForceReset();
                    var quadTreeContainers =
                        new List<QuadTree>(instance.gameObject.GetComponentsInChildren<QuadTree>());
                    foreach (var quadTree in quadTreeContainers)
                        quadTree.ForceReset();

                    if (quadTrees == null)
                    {
                        quadTrees = quadTreeContainers;
                    }
                    else
                    {
                        quadTrees.AddRange(quadTreeContainers);
                    }
                }

                SetQuadTreeEnabledState(quadTrees, true);
            }

            _gestureManager.PrimaryControllerGestureHandler.ReplaceTriggerPressed(DummyHandler);
            UndoManager.Instance.SetState(false);

            //Move object as long as the grip sensors are still pressed
            do
            {
                //Constrain the position and rotation according to if a constraint was set on the grabbed component instance
                if (_grabbedInstance.Constraints != null && _grabbedInstance.Constraints.HasConstraint)
                {
                    // Constraints act on the instance's world transform after the holder has
                    // followed the hand, so locked axes override hand motion every frame.
                    var transformConstraints = _grabbedInstance.Constraints;

                    //Use Constraints around position 
                    if (transformConstraints.HasMConstraint)
                    {
                        //If UseLocalOriginalPositions, uses the local transformation position values caculated onto the root object as the lock values, else it uses the translation values from imported xml
                        var lockX = transformConstraints.UseLocalOriginalPositions
                            ? transformConstraints.LocalOriginalPosInGlobal.x
                            : transformConstraints.OriginalPosition.x;
                        var lockY = transformConstraints.UseLocalOriginalPositions
                            ? transformConstraints.LocalOriginalPosInGlobal.y
                            : transformConstraints.OriginalPosition.y;
                        var lockZ = transformConstraints.UseLocalOriginalPositions
                            ? transformConstraints.LocalOriginalPosInGlobal.z
                            : transformConstraints.OriginalPosition.z;

                        //If the axis can not be manipulated, lock the position along that axis
                        var conX = transformConstraints.LockManipulationInX
                            ? lockX
                            : _grabbedInstance.transform.position.x;
                        var conY = transformConstraints.LockManipulationInY
                            ? lockY
                            : _grabbedInstance.transform.position.y;
                        var conZ = transformConstraints.LockManipulationInZ
                            ? lockZ
                            : _grabbedInstance.transform.position.z;

                        // Each locked axis is reset to its stored value: with only Y locked at
                        // 1.2, the object slides freely in x and z but stays at height 1.2.
                        _grabbedInstance.transform.position = new Vector3(conX, conY, conZ);
                    }

                    //Use constraints around rotation
                    if ((transformConstraints.HasRConstraint || transformConstraints.HasRotationalLimits) == true)
                    {
                        //If there are limits
                        if (transformConstraints.HasRotationalLimits == true)
                        {
                            // Rotation limits are applied first; the per-axis Euler locks below
                            // then overwrite single angles.
                            Quaternion newQ = ClampRotation(_grabbedInstance.transform.rotation,
                                transformConstraints.GlobalMinXRotation, transformConstraints.GlobalMaxXRotation,
                                transformConstraints.GlobalMinYRotation, transformConstraints.GlobalMaxYRotation,
                                transformConstraints.GlobalMinZRotation, transformConstraints.GlobalMaxZRotation);

                            _grabbedInstance.transform.rotation = newQ;
                        }

                        //If there are rotational locks, ignore the value gotten from the user manipulation and use the lock axis instead
                        if (transformConstraints.LockRotationInX == true)
                        {
                            // Each lock rebuilds the rotation from the current Euler angles, with
                            // one angle taken from the original rotation.
                            _grabbedInstance.transform.rotation = Quaternion.Euler(
                                transformConstraints.OriginalRotationEuler.x,
                                _grabbedInstance.transform.eulerAngles.y, _grabbedInstance.transform.eulerAngles.z);
                        }

                        if (transformConstraints.LockRotationInY == true)
                        {
                            _grabbedInstance.transform.rotation = Quaternion.Euler(
                                _grabbedInstance.transform.eulerAngles.x, transformConstraints.OriginalRotationEuler.y,
                                _grabbedInstance.transform.eulerAngles.z);
                        }

                        if (transformConstraints.LockRotationInZ == true)
                        {
                            _grabbedInstance.transform.rotation = Quaternion.Euler(
                                _grabbedInstance.transform.eulerAngles.x, _grabbedInstance.transform.eulerAngles.y,
                                transformConstraints.OriginalRotationEuler.z);
                        }
                    }
                }

                yield return null;
            } while (_isGripping);

            _gestureManager.PrimaryControllerGestureHandler.RestoreTriggerPressed(DummyHandler);

            // Undo is re-enabled here only in author mode; in other modes it stays as the grab
            // start left it.
            if (_guidesManager.IsAuthorMode)
            {
                UndoManager.Instance.SetState(true);
            }

            SetComponentTrackingState(componentInstances, false);
            SetCollidersEnabledState(colliders, true);

            foreach (var pair in previousComponentInstanceParenting)
            {
                pair.Key.transform.SetParent(pair.Value, true);
            }

            //Process the redo action after grip is released
            undoActionInfo = new UndoRedoModelStruct[componentInstances.Count];

            for (var i = 0; i < componentInstances.Count; i++)
            {
                var currentUndoActionInfo = new UndoRedoModelStruct
                {
                    _instanceID = componentInstances[i].InstanceId,
                    _undoPositions = new Vector3[1],
                    _undoRotations = new Quaternion[1],
                    _redoPositions = new Vector3[1],
                    _redoRotations = new Quaternion[1]
                };

                //Associate the redo position and rotation with the component instance
                currentUndoActionInfo._redoPositions[0] = componentInstances[i].transform.localPosition;
                currentUndoActionInfo._redoRotations[0] = componentInstances[i].transform.localRotation;

                undoActionInfo[i] = currentUndoActionInfo;
            }

            (undoAction as MultiModelMoveAction).SetRedoPosition(undoActionInfo);

            if (ApplicationManager.Instance.UndoActionListener != null)
            {
                undoAction.NetworkUndoAction(ApplicationManager.Instance.UndoActionListener);
            }

            //We dont need to apply the move action because we already snap it into position when moving
            UndoManager.Instance.Add(undoAction);

            Destroy(grabbedComponentHolder);

            // After a scenery grip grab, NavigationManager receives the root and the moved
            // instance to update its meshes.
            if (isSceneryGrab && NavigationManager.Instance != null)
            {
                NavigationManager.Instance.ModifyMeshes(grabbedRoot.transform, componentInstances[0].transform);
            }
        }

        /// <summary>
        /// Returns node if it has a ghost; otherwise the nearest GhostParent above it that has one,
        /// or null once no GhostParent remains. The search starts at the parent transform because
        /// GetComponentInParent also matches the object itself.
        /// </summary>
        private GhostParent CheckForGhostsInAssembledTree(GhostParent node)
        {
            if (node.HasGhost)
            {
                return node;
            }

            var parentNode = node.transform.parent.GetComponentInParent<GhostParent>();

            if (!parentNode)
            {
                return null;
            }

            if (parentNode.HasGhost == true)
            {
                return parentNode;
            }

            // Each call climbs one GhostParent, so the recursion depth equals the number of
            // ghostless ancestors.
            return CheckForGhostsInAssembledTree(parentNode);
        }

        /// <summary>
        /// Handles the situation in which the grabbed objects are grabbed after already in the grip or trigger grabbing state and then the overlay menu is brought up.
        /// </summary>
        private void OnOverlayMenuActiveStateChanged(bool overlayMenuActive)
        {
            // Stored for MonitorPrimaryGrab, whose cleanup waits while this is true.
            _overlayMenuActive = overlayMenuActive;

            if (overlayMenuActive == true)
            {
                // Opening the menu ends any running grab; closing it only updates the flag.
                if (_isGripping)
                {
                    StopSecondaryGrab();
                }

                if (_isTriggerGrabbing)
                {
                    StopPrimaryGrab();
                }
            }
        }

        /// <summary>
        /// Deactivates the Bounding boxes generated on box containers for hovered objects. Used when the cursor hasn't left the object completely. 
        /// </summary>
        private void HideCurrentHoveredSelectionBoundingBoxes()
        {
            // Hides the current box unless the instance is selected. It then pops the scenery
            // stack, hiding each popped instance and, before each pop, the mapped children of the
            // instance currently held.
            if (_grabbedInstance != null)
            {
                if (!_selectedInstances.Contains(_grabbedInstance))
                {
                    _grabbedInstance.HideBoundingBox();
                }

                while (_sceneryStack.Count > 0)
                {
                    if (_assemblyNodes.ContainsKey(_grabbedInstance))
                    {
                        foreach (var child in _assemblyNodes[_grabbedInstance])
                        {
                            child.HideBoundingBox();
                        }
                    }

                    // _grabbedInstance is overwritten with each popped entry, so after a non-empty
                    // stack it holds the bottom one.
                    _grabbedInstance = _sceneryStack.Pop();
                    _grabbedInstance.HideBoundingBox();
                }

                // The child map is emptied even when the stack was empty.
                _assemblyNodes.Clear();
            }
        }

        /// <summary>
        /// Hover and grab flags shared by the hover loop, the grab coroutines and the input
        /// handlers.
        /// </summary>
        private bool _highlightingUndetachedNode;
        private bool _overlayMenuActive;
        private bool _isTriggerGrabbing;
        private bool _isGripping;
        private bool _isSceneryAssy;
        /// <summary>
        /// Touchpad outputs written by TouchHandler and TouchDownHandler, then read and zeroed by
        /// MonitorPrimaryGrab.
        /// </summary>
        private float _pushAmount;
        private int _rotateAmount;

        /// <summary>
        /// Author-mode click highlight. Assemblies pass the hit transform so the part under the ray
        /// is marked, and other guide objects pass none. With no guide object, the instance's
        /// GuideAssembly is highlighted.
        /// </summary>
        private void TryHighlightingObject()
        {
            if (!_canSelectObject || GroupNodeSelectionModeEnabled) return;
            
            // The lock is taken before the checks, so even presses that highlight nothing start
            // the half-second cooldown; two presses 0.3 s apart highlight at most once.
            _canSelectObject = false;

            if (_guidesManager.CurrentMode == GuidesManager.Mode.Author && !DeleteModeOn && !SelectModeEnabled && !_pointerRayHandler.IsOnUI)
            {
                if (_highlightedObject)
                {
                    if (_highlightedObject.ObjectType != GuideObjectType.Assembly)
                    {
                        HighlightedObjectOutlineEffectManager.HighlightHoveredObject(_highlightedObject, null);
                    }
                    else
                    {
                        HighlightedObjectOutlineEffectManager.HighlightHoveredObject(_highlightedObject, _focusedObject.transform);
                    }
                }
                else if (_grabbedInstance)
                {
                    var assembly = _grabbedInstance.GetComponentInParent<GuideAssembly>();
                    if (assembly)
                    {
                        HighlightedObjectOutlineEffectManager.HighlightHoveredObject(assembly, _focusedObject.transform);
                    }
                }
            }

            StartCoroutine(HighlightCounter());
        }

        private IEnumerator HighlightCounter()
        {
            // WaitForSeconds follows Time.timeScale, so the cooldown stretches when time is
            // slowed.
            yield return new WaitForSeconds(0.5f);
            _canSelectObject = true;
        }

        #endregion Grab Functionality and Monitoring

        #region Snap

        /// <summary>
        /// Treats the bounds as a box with the transform's position and rotation, maps the six face
        /// centres of a unit cube through it, and returns the lowest one raised by
        /// SMALL_POSITION_OFFSET. An unrotated (2, 1, 2) box at (0, 5, 0) gives (0, 4.5, 0),
        /// returned as (0, 4.501, 0).
        /// </summary>
        public Vector3 GetLowerCentre(Transform transform, Vector3 boundsOfGrabbedComponents)
        {
            // A temporary GameObject supplies TransformPoint with this rotation and scale; it is
            // destroyed once the points are computed.
            var bottom = new GameObject("CalculateLowerBoundsGO");
            bottom.transform.rotation = transform.rotation;
            bottom.transform.position = transform.position;
            bottom.transform.localScale = boundsOfGrabbedComponents;

            var testpoints = new[]
            {
                bottom.transform.TransformPoint(new Vector3(0.5f, 0, 0)),
                bottom.transform.TransformPoint(new Vector3(0, 0.5f, 0)),
                bottom.transform.TransformPoint(new Vector3(0, 0, 0.5f)),
                bottom.transform.TransformPoint(new Vector3(-0.5f, 0, 0)),
                bottom.transform.TransformPoint(new Vector3(0, -0.5f, 0)),
                bottom.transform.TransformPoint(new Vector3(0, 0, -0.5f)),
            };
            Destroy(bottom);
            // find lowest of the 6 points
            var index = 0;
            for (var i = 1; i < testpoints.Length; i++)
            {
                // Ties keep the earlier point in the array.
                if (testpoints[i].y < testpoints[index].y)
                {
                    index = i;
                }
            }

            // add y offset so that the floor is below the lowest point
            testpoints[index].y += SMALL_POSITION_OFFSET;
            return testpoints[index];
        }

        #endregion Snap

        /// <summary>
        /// Clamps each axis separately. After dividing x, y and z by w, each is read as the tangent
        /// of half an angle, converted to degrees, clamped by GetClampedValue and written back as a
        /// tangent. A 90 degree turn about x, (0.707, 0, 0, 0.707), gives x/w = 1 and angle 90;
        /// clamped to 60 it becomes tan(30°) ≈ 0.577. The result keeps w = 1 and is not normalized
        /// here.
        /// </summary>
        public Quaternion ClampRotation(Quaternion q, float minX = 0, float maxX = 360, float minY = 0,
            float maxY = 360, float minZ = 0, float maxZ = 360)
        {
            q.x /= q.w;
            q.y /= q.w;
            q.z /= q.w;
            q.w = 1.0f;

            float angleX = 2.0f * Mathf.Rad2Deg * Mathf.Atan(q.x);
            angleX = TransformConstraintHandler.GetClampedValue(angleX, minX, maxX);
            q.x = Mathf.Tan(0.5f * (Mathf.Deg2Rad) * angleX);

            float angleY = 2.0f * Mathf.Rad2Deg * Mathf.Atan(q.y);
            angleY = TransformConstraintHandler.GetClampedValue(angleY, minY, maxY);
            q.y = Mathf.Tan(0.5f * (Mathf.Deg2Rad) * angleY);

            float angleZ = 2.0f * Mathf.Rad2Deg * Mathf.Atan(q.z);
            angleZ = TransformConstraintHandler.GetClampedValue(angleZ, minZ, maxZ);
            q.z = Mathf.Tan(0.5f * (Mathf.Deg2Rad) * angleZ);

            return q;
        }

        #region HighlightMethods

        /// <summary>
        /// Hides all bounding boxes for the grabbed component selected along side its children. Used when cleaning up after hovering an object and needing
        /// to process everything back to its original state. 
        /// </summary>
        private void HideBoundingBoxes(List<ComponentInstance> componentInstances)
        {
            // Hides the boxes of the given instances and of everything the hover state may have
            // shown: mapped nodes and their children, stacked scenery instances and the display
            // focus. It then removes the guided-mode outlines. The map and stack are only read,
            // not cleared.
            foreach (var instance in componentInstances)
            {
                instance.HideBoundingBox();
            }

            foreach (var key in _assemblyNodes.Keys)
            {
                key.HideBoundingBox();
            }

            foreach (var children in _assemblyNodes.Values)
            {
                foreach (var child in children)
                {
                    child.HideBoundingBox();
                }
            }

            foreach (var relatedInstance in _sceneryStack)
            {
                relatedInstance.HideBoundingBox();
            }

            if (_focusedObjectForBoundingBoxDisplay)
            {
                _focusedObjectForBoundingBoxDisplay.HideBoundingBox();
            }

            foreach (var ce in _activeOutlineEffects)
            {
                XR.ProductStructure.ActiveOutlineEffects.Remove(ce);
            }
        }

        #endregion HighlightMethods

        #region Component Functions

        /// <summary>
        /// Toggles the colliders of each in the list on or off when objects are grabbed/dropped in order to process state changes cleanly.
        /// </summary>
        /// <param name="colliders">The found component instance colliders on the set of grabbed objects</param>
        private void SetCollidersEnabledState(List<Collider> colliders, bool enabled)
        {
            // Null entries, including colliders Unity reports as destroyed, are skipped.
            foreach (var col in colliders)
            {
                if (col != null)
                {
                    col.enabled = enabled;
                }
            }
        }

        /// <summary>
        /// Toggles the tracking state of each given component instance on or off while they are grabbed or dropped.
        /// </summary>
        /// <param name="componentInstances">A list of component instances whose tracking state will need to be toggled</param>
        /// <param name="tracking">Either true or false depending on whether tracking is enabled or needs to be disabled</param>
        private void SetComponentTrackingState(List<ComponentInstance> componentInstances, bool tracking)
        {
            // Called with true at grab start and with false after release, for the same list.
            foreach (var componentInstance in componentInstances)
            {
                componentInstance.SetTracking(tracking);
            }
        }

        /// <summary>
        /// Toggles the quad tree colliders of each quad tree in the list on or off when components are grabbed/dropped. 
        /// </summary>
        /// <param name="quadTrees">A list of quadTree components detected on the component instances being interacted with</param>
        /// <param name="enabled">Whether the quad trees should be active or not when this method is run</param>
        private void SetQuadTreeEnabledState(List<QuadTree> quadTrees, bool enabled)
        {
            // Both grab coroutines call this only when transition mode is on at grab start,
            // switching each tree's colliders.
            foreach (var quadTree in quadTrees)
            {
                quadTree.SetColliderState(enabled);
            }
        }
        #endregion Component Functions
    }
}
