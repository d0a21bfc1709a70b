/*
 * Lets one VR controller pick up and move layout components. A per-frame hover coroutine, started
 * by EnabledGrab, turns whatever the controller's gaze ray points at into a ComponentInstance,
 * highlights it and arms the grip state. The trigger then runs the floor-snapping primary hold,
 * and the grip button runs the free-rotate secondary hold. Both holds move the components under a
 * temporary holder object, record an undo action from the start and end local poses, and put the
 * original parents back on release. Touchpad handlers are swapped in and out as scenery,
 * multi-select and hold modes change, and they share the grabbed-instance, stack and selection
 * fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using XR.ProductionLayout.ComponentManipulationAnalysis;
using XR.ProductStructure;
using Solrelia.OpenXR;
using Solrelia.InteractionMenu;
using Solrelia.Minimap;
using XR.Assembly;
using XR.External;
using XR.QuadTree;
using XR.UndoRedo;
using XR.Utility;
using UnityEngine;
using Varjo.XR;
using XR.MultiUserClient;
using GroupingManager = XR.ProductionLayout.GroupingManager;

namespace XR.ProductionLayout
{
    public class GrabBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Highlight for scenery and hierarchy selections. In proximity mode SetHighlightState
        /// reads only this material's _Color; otherwise the whole material goes to the bounding
        /// box.
        /// </summary>
        [SerializeField]
        private Material boxHierarchyMaterial;

        /// <summary>
        /// Highlight used when LayoutHelpers.DetermineComponentLockedStatus reports the hovered
        /// component as locked. The hover loop then leaves canGrip false, so the grip state is not
        /// armed.
        /// </summary>
        [SerializeField]
        private Material boxLockedMaterial;

        [SerializeField]
        private Material boxMoveMaterial;

        /// <summary>
        /// Surfaces hit by the downward raycasts in MonitorPrimaryGrab: the initial on-floor test,
        /// the incremental-move floor plane and the floor-snap probe.
        /// </summary>
        [SerializeField]
        private LayerMask layerMask;

        /// <summary>
        /// Read once in Start and applied through SetActiveState, so a component that starts
        /// inactive ignores trigger and grip presses until SetActiveState(true) is called.
        /// </summary>
        [SerializeField]
        private bool _grabBehaviourStartsActive;

        [SerializeField]
        private SolreliaControllerHandler _attachedControllerHandler;

        /// <summary>
        /// Scales the touchpad push per second. The tracking point moves along the gaze direction
        /// by push × sensitivity × deltaTime each frame, so a push of 0.5 at sensitivity 1 and 60
        /// fps moves it about 0.0083 units per frame.
        /// </summary>
        [SerializeField]
        private float pushSensitivity = 1;

        [Header("Controller Tooltip Messages")]
        [SerializeField]
        private ControllerTooltipMessage _rotatePushPullTooltipMessage;

        [SerializeField]
        private ControllerTooltipMessage _sceneryHierarchyTooltipMessage;

        /// <summary>
        /// Both masks are expected to hold a single layer. Start turns each into a layer index with
        /// a base-2 logarithm, so a mask value of 256 becomes layer 8.
        /// </summary>
        [Header("Layer Masks")]
        [SerializeField]
        private LayerMask _cadModelLayer;

        [SerializeField]
        private LayerMask _ignoreTransitioningLayer;

        /// <summary>
        /// Limits, before view scaling, on the floor-snap ray length. That length is SnapPercent of
        /// the grabbed bounds' diagonal, clamped into this range.
        /// </summary>
        private const float MaxSnapDistance = 2f;
        private const float MinSnapDistance = 0.2f;
        /// <summary>
        /// Scales the interpolation rate for 90° turns: the lerp parameter grows by deltaTime × 4,
        /// so a turn finishes after about 0.25 s. TouchHandler also uses it as the push multiplier
        /// while the touchpad is held.
        /// </summary>
        private const float rotateSpeed = 4f;
        /// <summary>
        /// Lift added above a snap hit point, and also to the result of GetLowerCentre. The first
        /// use is multiplied by the view scale; the second is not.
        /// </summary>
        private const float smallPositionOffset = 0.001f;
        private const float SnapPercent = 0.25f;
        /// <summary>
        /// Base for the vertical tolerance of the on-floor test. At view scale 1 the lower centre
        /// is raised by 0.005 and the test ray is 0.01 long.
        /// </summary>
        private const float surfaceCheckTolerance = 0.005f;
        /// <summary>
        /// How far, times the view scale, the tracking point must rise above its start height
        /// before an object that began on the floor is released from its fixed height.
        /// </summary>
        private const float surfaceUnsnapDistance = 0.5f;

        /// <summary>
        /// Maps each parent-level instance selected by stepping up with SelectHierarchy to the
        /// child instances that were highlighted for it, so stepping back down or clearing can
        /// remove exactly those highlights.
        /// </summary>
        private readonly Dictionary<ComponentInstance, ComponentInstance[]> _assemblyNodes = new Dictionary<ComponentInstance, ComponentInstance[]>();
        /// <summary>
        /// Earlier selections while stepping up a scenery hierarchy. Popping it restores the
        /// previous, lower level.
        /// </summary>
        private readonly Stack<ComponentInstance> _sceneryStack = new Stack<ComponentInstance>();
        /// <summary>
        /// Instances toggled in by SelectMulti. Hover clean-up skips removing their highlight so
        /// they stay marked while the ray moves on.
        /// </summary>
        private readonly HashSet<ComponentInstance> _selectedInstances = new HashSet<ComponentInstance>();

        private GazeManager _gazeManager;
        private GestureManager _gestureManager;
        /// <summary>
        /// The GameObject that was focused on the previous hover frame. Setting it to null makes
        /// the next frame treat the current focus as new and evaluate it again.
        /// </summary>
        private GameObject _focusedObject;

        private ComponentInstance _grabbedInstance;
        /// <summary>
        /// Root transform of a scenery or split-assembly grab. SelectHierarchy stops stepping up at
        /// it, and StartGripping may grab it instead of the hovered child.
        /// </summary>
        private GameObject _grabbedRoot;
        private bool _hasEvents;
        /// <summary>
        /// When false, StartGrabbing, StartGripping and DropGrabbedObject do nothing.
        /// MonitorGrabHover still runs.
        /// </summary>
        private bool _isActive = true;
        /// <summary>
        /// _isGrabbing belongs to the secondary (grip button) hold and _isGripping to the primary
        /// (trigger) hold. Each hold coroutine loops until StopGrabbing or StopGripping clears its
        /// flag.
        /// </summary>
        private bool _isGrabbing;
        private bool _isGripping;
        /// <summary>
        /// True from the first line of either hold coroutine to its last. MonitorGrabHover stops
        /// re-evaluating focus while it is set and waits on it before clearing state at shutdown.
        /// </summary>
        private bool _monitorHoldCoroutineRunning;
        private bool _isMultiSelect;
        /// <summary>
        /// Whether the scenery touch handlers and overlay sets are installed. MonitorGrabHover
        /// compares it with that frame's isScenery so the handlers are wired once on entry and
        /// unwired once on exit.
        /// </summary>
        private bool _isSceneryAssy;
        private bool _overlayMenuActive;

        /// <summary>
        /// Set as an out value by DetermineComponentLockedStatus during hover. ActivateGrab reads
        /// its Type to allow or refuse a grab.
        /// </summary>
        private LayoutComponent _layoutData;
        private ControllerOverlayViewModel _overlayVM;

        /// <summary>
        /// World hit point of the last snap ray. On release the holder is shifted so that the
        /// rotated lower centre lands on this point.
        /// </summary>
        private Vector3 _dropToFloorPoint = Vector3.zero;
        /// <summary>
        /// Written by TouchHandler and TouchDownHandler, and read and reset to zero by the primary
        /// hold loop each frame. A change arriving mid-frame is applied on the next iteration.
        /// </summary>
        private float _pushAmount;
        private int _rotateAmount;
        /// <summary>
        /// Scenery assembly above the hovered object, if any. When set, the hold skips rotation and
        /// StartGripping refuses the primary hold while in scenery mode.
        /// </summary>
        private SceneryAssembly _topObject;
        /// <summary>
        /// Child of the controller's gesture-handler transform created in Start. The primary hold
        /// follows its position offset; the secondary hold parents the holder directly under it.
        /// </summary>
        private Transform _trackingPoint;

        private SolreliaControllerManager _controllerManager;
        private GazeRayHandler _gazeRayHandler;
        private GazeManager.FocusedObjectSource _currentFocusSource = GazeManager.FocusedObjectSource.LaserSourced;
        /// <summary>
        /// Copied from LayoutBehaviour at the start of each primary hold, so changing the setting
        /// mid-hold takes effect only on the next hold.
        /// </summary>
        private bool _incrementMove;
        private Transform _grabbedComponentHolderTransform;

        /// <summary>
        /// Distance from the ray origin to the hit transform's position when a laser hold starts.
        /// It is 0 when nothing was hit, and it is not recomputed for proximity holds.
        /// </summary>
        private float _grabDistanceFromLaserSource;
        private int _cadModelLayerValue;
        private int _ignoreTransitioningLayerValue;

        /// <summary>
        /// The undo action and type of the hold in progress. A second controller that grabs the
        /// same instance clones this action, so both hands share one start pose; both fields are
        /// reset when the hold ends.
        /// </summary>
        private BaseMoveAction _currentUndoRedoMoveAction;
        private UndoActionType _currentUndoRedoActionType;

        /// <summary>
        /// True while either hold is in progress.
        /// </summary>
        public bool IsGrabbing => _isGrabbing || _isGripping;

        public bool IsActive => _isActive;

        /// <summary>
        /// Mirrors whether EnabledGrab has attached the undo hooks and started the hover coroutine.
        /// </summary>
        public bool GrabModeEnabled => _hasEvents;

        /// <summary>
        /// When on, SetComponentTrackingState starts ghosts for ungrouped components, and release
        /// may reset the component to its ghost if it is within snapping range.
        /// </summary>
        public bool IsGrabSnapToggleOn { get; set; }

        public float GrabDistanceFromLaserSource => _grabDistanceFromLaserSource;

        public Transform TrackingPoint => _trackingPoint;

        public Transform GrabbedComponentHolderTransform => _grabbedComponentHolderTransform;

        public GazeRayHandler GazeRayHandler => _gazeRayHandler;

        public ControllerOverlayViewModel OverlayVM
        {
            get => _overlayVM;
            set => _overlayVM = value;
        }

        public BaseMoveAction CurrentUndoRedoMoveAction => _currentUndoRedoMoveAction;

        public UndoActionType CurrentUndoRedoActionType => _currentUndoRedoActionType;

        /// <summary>
        /// Undoes EnabledGrab's wiring, ends any hold in progress and shows the controller model
        /// again. Clearing _hasEvents also makes MonitorGrabHover leave its loop after its current
        /// frame.
        /// </summary>
        public void DisableGrab()
        {
            if (_hasEvents)
            {
                _hasEvents = false;
                var gestureHandler = _attachedControllerHandler.GestureHandler;
                gestureHandler.TriggerPressed -= StartGripping;
                gestureHandler.TriggerReleased -= StopGripping;
                gestureHandler.GripPressed -= StartGrabbing;
                gestureHandler.GripReleased -= StopGrabbing;
                // While grab mode is off, the secondary controller's trigger toggles the
                // interaction menu; EnabledGrab removes that handler again.
                if (_attachedControllerHandler.ControllerPriority == ControllerPriority.Secondary)
                {
                    gestureHandler.TriggerPressed += InteractionMenuManager.Instance.ToggleMenuActiveState;
                }

                var undoSystem = UndoManager.Instance;
                if (undoSystem != null)
                {
                    undoSystem.AdditionalUndoHandlingActions -= UndoManagerReset;
                    undoSystem.AdditionalRedoHandlingActions -= UndoManagerReset;
                }
            }

            // Hides the group outline of the last focused object so it does not stay visible after
            // grab mode ends.
            if (_focusedObject != null)
            {
                var groupedComponent = _focusedObject.GetComponentInParent<GroupedComponent>();
                if (groupedComponent != null)
                {
                    GroupingManager.Instance.SetGroupingVisibility(groupedComponent.GroupedIndex, false);
                }
            }

            if (_isGripping)
            {
                StopGripping();
            }

            if (_isGrabbing)
            {
                StopGrabbing();
            }

            // Passing true restores the controller model and overlay that EnabledGrab may have
            // swapped for the hand visual.
            SetControllerVisualState(true, _attachedControllerHandler.Handedness);

            // Only the ray source changes back to laser; _currentFocusSource is kept, so the next
            // EnabledGrab restores the source the user had chosen.
            if (_currentFocusSource != GazeManager.FocusedObjectSource.LaserSourced)
            {
                _gazeRayHandler.ChangeGazeFocusSource(GazeManager.FocusedObjectSource.LaserSourced);
            }
        }

        /// <summary>
        /// The four input handlers are attached on every call. The undo hooks, the hover coroutine
        /// and the gaze-source switch happen only when _hasEvents was false.
        /// </summary>
        public void EnabledGrab(bool grabOverride = false)
        {
            var gestureHandler = _attachedControllerHandler.GestureHandler;
            gestureHandler.TriggerPressed += StartGripping;
            gestureHandler.TriggerReleased += StopGripping;
            gestureHandler.GripPressed += StartGrabbing;
            gestureHandler.GripReleased += StopGrabbing;
            if (_attachedControllerHandler.ControllerPriority == ControllerPriority.Secondary)
            {
                gestureHandler.TriggerPressed -= InteractionMenuManager.Instance.ToggleMenuActiveState;
            }

            // Shows the hand visual instead of the controller model when the layout-hand
            // preference is on or grabbing is proximity based.
            if (PreferenceManager.Instance.IsLayoutHandEnabled || _currentFocusSource == GazeManager.FocusedObjectSource.ProximitySourced)
            {
                SetControllerVisualState(false, _attachedControllerHandler.Handedness);
            }

            // Gating on _hasEvents keeps more than one hover coroutine from being started while
            // grab mode stays on.
            if (!_hasEvents)
            {
                _hasEvents = true;
                var undoSystem = UndoManager.Instance;
                if (undoSystem != null)
                {
                    undoSystem.AdditionalUndoHandlingActions += UndoManagerReset;
                    undoSystem.AdditionalRedoHandlingActions += UndoManagerReset;
                }

                StartCoroutine(MonitorGrabHover(grabOverride));
                _gazeRayHandler.ChangeGazeFocusSource(_currentFocusSource);
            }
        }

        /// <summary>
        /// Deactivating ends any hold through the normal Stop path, so the hold coroutine finishes
        /// its release steps and records undo, then removes the hovered highlight.
        /// </summary>
        public void SetActiveState(bool isActive)
        {
            _isActive = isActive;

            if (!isActive)
            {
                if (_isGripping)
                {
                    StopGripping();
                }

                if (_isGrabbing)
                {
                    StopGrabbing();
                }

                if (_grabbedInstance != null)
                {
                    SetHighlightState(_grabbedInstance, false);
                }
            }
        }

        /// <summary>
        /// Turning multi-select off clears every highlight in the selection set before emptying it.
        /// Turning it on takes effect when MonitorGrabHover next enters scenery mode.
        /// </summary>
        public void SetMultiSelect(bool isActive)
        {
            _isMultiSelect = isActive;

            if (!isActive)
            {
                foreach (var componentInstance in _selectedInstances)
                {
                    SetHighlightState(componentInstance, false);
                }

                _selectedInstances.Clear();
            }
        }

        /// <summary>
        /// Ends any hold only while active. The hold coroutines then run their release steps on
        /// their next frame.
        /// </summary>
        public void DropGrabbedObject()
        {
            if (_isActive)
            {
                if (_isGripping)
                {
                    StopGripping();
                }

                if (_isGrabbing)
                {
                    StopGrabbing();
                }
            }
        }

        /// <summary>
        /// Clears the current highlights before switching, because SetHighlightState chooses
        /// between outline and bounding box from the source in use; highlights made under the old
        /// source would otherwise be left behind.
        /// </summary>
        public void ChangeFocusSource(GazeManager.FocusedObjectSource newFocusSource)
        {
            DisableAllHighlights();

            _currentFocusSource = newFocusSource;

            _gazeRayHandler.ChangeGazeFocusSource(_currentFocusSource);
            // The controller model is hidden only when the new source is proximity and grab mode
            // is on; every other combination shows it.
            SetControllerVisualState(!(newFocusSource == GazeManager.FocusedObjectSource.ProximitySourced && _hasEvents), _attachedControllerHandler.Handedness);
        }

        public void SubscribeToOverlayMenuActiveStateChangedAction()
        {
            OverlayMenuManager.Instance.OverlayMenuActiveStateChanged += OnOverlayMenuActiveStateChanged;
        }

        /// <summary>
        /// Starts a hold only when something is hovered and neither hold is running. With no layout
        /// data the hold starts at once; otherwise a grouped component is refused if any member of
        /// its group is Locked, and an ungrouped one needs type Movable. isFreeRotateGrab picks the
        /// secondary coroutine instead of the primary.
        /// </summary>
        private void ActivateGrab(bool isFreeRotateGrab)
        {
            if (_grabbedInstance != null && !_isGrabbing && !_isGripping)
            {
                if (_layoutData == null)
                {
                    StartCoroutine(isFreeRotateGrab ? MonitorSecondaryGrab() : MonitorPrimaryGrab());
                }
                else
                {
                    bool canGrab = false;
                    // For a group, one locked member is enough to abort, optionally showing the
                    // unlock prompt for the hovered instance. If no member is locked the whole
                    // group may be grabbed whatever its own type.
                    var groupedComponent = _grabbedInstance.GetComponent<GroupedComponent>();
                    if (groupedComponent)
                    {
                        var groupedCollection = GroupingManager.Instance.GetGroupedCollection(groupedComponent.GroupedIndex);
                        foreach (var grpComp in groupedCollection)
                        {
                            var layout = BaseComponentManagerBase.Instance.GetLayoutData(grpComp.gameObject);
                            if (layout.Type == ComponentType.Locked)
                            {
                                if (PreferenceManager.Instance.UnlockComponentQuestionPrompt)
                                {
                                    BaseUnlockPromptQuestionManager.Instance.ShowPrompt(_grabbedInstance);
                                }

                                return;
                            }
                        }

                        canGrab = true;
                    }
                    else if (_layoutData.Type == ComponentType.Movable)
                    {
                        // Types other than Movable and Locked leave canGrab false, so no hold
                        // starts and no prompt is shown.
                        canGrab = true;
                    }
                    else if (_layoutData.Type == ComponentType.Locked)
                    {
                        if (PreferenceManager.Instance.UnlockComponentQuestionPrompt)
                        {
                            BaseUnlockPromptQuestionManager.Instance.ShowPrompt(_grabbedInstance);
                        }
                        return;
                    }

                    if (canGrab)
                    {
                        StartCoroutine(isFreeRotateGrab ? MonitorSecondaryGrab() : MonitorPrimaryGrab());
                    }
                }
            }

            // Reached when no early return was taken, even if no hold started. The block it sets
            // on the trigger is lifted by StopGrabbing.
            if (isFreeRotateGrab)
            {
                _gestureManager.GetGestureHandlerByControllerPriority(_attachedControllerHandler.ControllerPriority).BlockTrigger = true;
            }
        }

        /// <summary>
        /// Purposefully do nothing. When on the layout page, if the grab
        /// button is released, the default action would be to hide the
        /// overlay menu.
        /// </summary>
        private void DummyHandler() { }

        /// <summary>
        /// Runs once per frame while _hasEvents is true. Each frame it resolves the focused object
        /// into _grabbedInstance, updates highlights, tooltip and grip state, and switches the
        /// scenery touchpad mode. grabOverride keeps the existing _grabbedInstance and blocks
        /// scenery and assembly-split resolution.
        /// </summary>
        private IEnumerator MonitorGrabHover(bool grabOverride = false)
        {
            var canGrip = false;
            var isScenery = false;
            do
            {
                GameObject focussedGameObject = null;

                // If currently heavily involved with a hold, do not proceed. Act as if the controller
                // was pointing at a NULL pointer.
                if (_isGripping == false && _isGrabbing == false && _monitorHoldCoroutineRunning == false)
                {
                    // While navigating, hover state is cleared once: scenery levels are unwound
                    // with their highlights, the group outline is hidden, and the loop then waits
                    // for navigation to end before evaluating focus again.
                    if (_gestureManager.IsNavigating)
                    {
                        if (_focusedObject != null)
                        {
                            if (_grabbedInstance != null)
                            {
                                if (!_selectedInstances.Contains(_grabbedInstance))
                                {
                                    SetHighlightState(_grabbedInstance, false);
                                }

                                canGrip = false;

                                // Each pass removes the highlights of the current level's children
                                // and pops back one level, so the stack ends empty with
                                // _grabbedInstance at the first selection.
                                while (_sceneryStack.Count > 0)
                                {
                                    foreach (var componentInstance in _assemblyNodes[_grabbedInstance])
                                    {
                                        SetHighlightState(componentInstance, false);
                                    }

                                    _grabbedInstance = _sceneryStack.Pop();
                                    SetHighlightState(_grabbedInstance, false);
                                }

                                _assemblyNodes.Clear();
                                _grabbedInstance = null;
                            }

                            var groupedComponent = _focusedObject.GetComponentInParent<GroupedComponent>();
                            if (groupedComponent != null)
                            {
                                GroupingManager.Instance.SetGroupingVisibility(groupedComponent.GroupedIndex, false);
                            }

                            _focusedObject = null;
                            focussedGameObject = null;
                        }

                        // continue in a do-while jumps to the _hasEvents condition, so disabling
                        // grab during navigation still ends the loop.
                        yield return new WaitWhile(() => _gestureManager.IsNavigating);
                        continue;
                    }

                    // Get the focused object by the gaze direction.
                    focussedGameObject = _attachedControllerHandler.GazeRayHandler.FocusedObject;

                    // Remove highlights first.
                    if (focussedGameObject != _focusedObject && _grabbedInstance != null)
                    {
                        // A change of focus drops the grip state and every scenery-level highlight
                        // before the new target is resolved.
                        canGrip = false;
                        DisableAllHighlights();
                    }

                    // Pointing at UI counts as pointing at nothing, so the current target is
                    // unhighlighted and released.
                    if (focussedGameObject != null && !_gazeRayHandler.IsOnUI)
                    {
                        if (focussedGameObject != _focusedObject)
                        {
                            _grabbedRoot = null;

                            // Outside component manipulation analysis mode the target is chosen in
                            // order: enclosing scenery assembly, split assembly, then nearest
                            // ComponentInstance. In that mode only analysis targets marked
                            // CanBeGrabbed resolve.
                            if (!(ComponentManipulationAnalysisManager.Instance != null && ComponentManipulationAnalysisManager.Instance.InCMAMode))
                            {
                                // A component already moved out of a scenery assembly keeps a
                                // helper that points back to its original root, so it still
                                // resolves to that assembly.
                                var sceneryAssemblyMemoryHelper = focussedGameObject.GetComponentInParent<SceneryAssemblyMemoryHelper>();
                                if (sceneryAssemblyMemoryHelper != null)
                                {
                                    _topObject = sceneryAssemblyMemoryHelper.OriginalSceneryAssemblyRoot;
                                }
                                else
                                {
                                    _topObject = focussedGameObject.GetComponentInParent<SceneryAssembly>();
                                }

                                // A scenery target grabs a ComponentInstance for the focused
                                // object relative to the assembly root, starts a fresh hierarchy
                                // stack and marks the frame as scenery.
                                if (_topObject != null && !grabOverride) //Only allow converting into a scenery grab when grab override is disabled
                                {
                                    isScenery = true;
                                    _sceneryStack.Clear();
                                    _grabbedRoot = _topObject.gameObject;
                                    _grabbedInstance = BaseComponentInstance.EnsureComponentInstance(focussedGameObject, _topObject.transform);
                                }
                                else if (ProductionLayoutManager.Instance.CanSplitComponents && !grabOverride)
                                {
                                    // Walks up to the scene root. firstNonAssemblyParent keeps the
                                    // lowest ancestor with a ComponentInstance and _grabbedRoot
                                    // ends at the highest one.
                                    var current = focussedGameObject.transform;
                                    Transform firstNonAssemblyParent = null;

                                    while (current != null)
                                    {
                                        if (current.GetComponent<ComponentInstance>() != null)
                                        {
                                            if (firstNonAssemblyParent == null)
                                            {
                                                firstNonAssemblyParent = current;
                                            }
                                            _grabbedRoot = current.gameObject;
                                        }
                                        current = current.parent;
                                    }

                                    if (_grabbedRoot != null)
                                    {
                                        // Counts CAD-layer mesh renderers under the lowest
                                        // component. One renderer, or two when double-sided
                                        // rendering is on, counts as a single model and is grabbed
                                        // whole; more renderers grab a split instance under the
                                        // root.
                                        var cadModelLayer = LayerMask.NameToLayer("CADModel");

                                        var cadModelLayerCount = 0;
                                        foreach (var curr in firstNonAssemblyParent.GetComponentsInChildren<MeshRenderer>())
                                        {
                                            if (curr.gameObject.layer == cadModelLayer)
                                            {
                                                cadModelLayerCount++;
                                            }
                                        }

                                        // Example: a part drawn double-sided has one mesh per side
                                        // and counts 2, so it is still treated as one model.
                                        if (cadModelLayerCount == 1 || (cadModelLayerCount == 2 && ApplicationManager.Instance.IsDoubleSided))
                                        {
                                            //We know that if it only has one mesh for the model, then this is the object we want to grab
                                            _grabbedInstance = firstNonAssemblyParent.GetComponent<ComponentInstance>();
                                        }
                                        else
                                        {
                                            //If there's multiple meshes, we use assembly splitting
                                            _grabbedInstance = BaseComponentInstance.EnsureComponentInstance(focussedGameObject, _grabbedRoot.transform);
                                        }

                                        isScenery = true;
                                        _sceneryStack.Clear();
                                    }
                                    else
                                    {
                                        isScenery = false;
                                        _grabbedInstance = null;
                                    }
                                }
                                else
                                {
                                    isScenery = false;
                                    if (!grabOverride)
                                    {
                                        _grabbedInstance = focussedGameObject.GetComponentInParent<ComponentInstance>();
                                    }

                                    if (_grabbedInstance != null)
                                    {
                                        var groupedComponent = _grabbedInstance.GetComponentInParent<GroupedComponent>();
                                        if (groupedComponent != null)
                                        {
                                            GroupingManager.Instance.SetGroupingVisibility(groupedComponent.GroupedIndex, true);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // A focused object without a grabbable analysis target clears the
                                // target but leaves isScenery as it was.
                                var analysisTargetComponent = focussedGameObject.GetComponentInParent<AnalysisTargetComponent>();
                                if (analysisTargetComponent != null && analysisTargetComponent.CanBeGrabbed)
                                {
                                    isScenery = false;
                                    _grabbedInstance = focussedGameObject.GetComponentInParent<ComponentInstance>();
                                }
                                else
                                {
                                    _grabbedInstance = null;
                                }
                            }

                            // No highlight or grip is offered while the overlay menu is open.
                            if (_grabbedInstance != null && !OverlayMenuManager.Instance.MenuActive)
                            {
                                // A locked result shows a tooltip with the CAD file name and
                                // layout type and leaves canGrip false, so only a movable result
                                // arms the grip.
                                if (LayoutHelpers.DetermineComponentLockedStatus(_grabbedInstance, BaseComponentManagerBase.Instance, out _layoutData))
                                {
                                    GazeManager.Instance.GetCorrectGazeRayTooltipHandler(_gazeRayHandler).ShowTooltip(GazeRayTooltipHandler.GazeRayTooltipType.Close,
                                        _grabbedInstance.CadFile.Name + " - " + _layoutData.Type, true);
                                    if (!isScenery)
                                    {
                                        SetHighlightState(_grabbedInstance, true, boxLockedMaterial);
                                    }
                                }
                                else
                                {
                                    if (!isScenery)
                                    {
                                        SetHighlightState(_grabbedInstance, true, boxMoveMaterial);
                                    }
                                    else if (!ApplicationManager.Instance.IsHideSceneryBounds)
                                    {
                                        SetHighlightState(_grabbedInstance, true, boxHierarchyMaterial);
                                    }

                                    canGrip = true;
                                }
                            }
                        }
                    }
                    else
                    {
                        isScenery = false;
                        if (_grabbedInstance != null)
                        {
                            SetHighlightState(_grabbedInstance, false);
                            _grabbedInstance = null;
                        }

                        focussedGameObject = null;
                        canGrip = false;
                    }

                    // When focus moves to an object in a different group, or to one with no group,
                    // the previous group's outline is hidden.
                    if (focussedGameObject != _focusedObject)
                    {
                        if (_focusedObject != null)
                        {
                            var previousGroup = _focusedObject.GetComponentInParent<GroupedComponent>();
                            GroupedComponent newFocusedGroup = null;
                            var newFocusedObject = focussedGameObject;
                            if (newFocusedObject != null)
                            {
                                newFocusedGroup = newFocusedObject.GetComponentInParent<GroupedComponent>();
                            }
                            if (previousGroup != null && previousGroup != newFocusedGroup)
                            {
                                // Reached only when the two group components differ; comparing
                                // GroupedIndex keeps the outline when both objects belong to the
                                // same group index.
                                if ((newFocusedGroup != null && previousGroup.GroupedIndex != newFocusedGroup.GroupedIndex) || newFocusedGroup == null)
                                {
                                    GroupingManager.Instance.SetGroupingVisibility(previousGroup.GroupedIndex, false);
                                }
                            }
                        }

                        _focusedObject = focussedGameObject;
                    }

                    // Refreshed every frame so the overlay shows whether the grip can be used on
                    // the current target.
                    _overlayVM.SetGripState(canGrip);

                    var gestureHandler = _attachedControllerHandler.GestureHandler;

                    // On entering scenery mode, navigation is disabled and the touchpad is
                    // rerouted to multi-select or hierarchy stepping. The primary controller uses
                    // plain subscription; the secondary uses ReplaceTouchPressed so
                    // RestoreTouchPressed can put its previous handler back.
                    if (isScenery && !_isSceneryAssy)
                    {
                        _isSceneryAssy = true;
                        _gestureManager.SetNavigationEnabled(false);
                        if (_isMultiSelect)
                        {
                            _overlayVM.SetOverlayDataSet("SceneryGrabMulti", true);
                            if (_attachedControllerHandler.ControllerPriority == ControllerPriority.Primary)
                            {
                                gestureHandler.TouchPressed += SelectMulti;
                            }
                            else
                            {
                                gestureHandler.ReplaceTouchPressed(SelectMulti);
                            }

                            _overlayVM.SetLowerState(false);
                        }
                        else
                        {
                            _overlayVM.SetOverlayDataSet("SceneryGrab", true);
                            if (_attachedControllerHandler.ControllerPriority == ControllerPriority.Primary)
                            {
                                gestureHandler.TouchPressed += SelectHierarchy;
                            }
                            else
                            {
                                gestureHandler.ReplaceTouchPressed(SelectHierarchy);
                            }

                            ControllerTooltipsManager.Instance.SetControllerTooltipMessage(_attachedControllerHandler.Handedness, ControllerTooltipsManager.ControllerTooltipType.DirectionalInput,
                                _sceneryHierarchyTooltipMessage, false);
                        }

                        _overlayVM.SetUpperState(true);
                    }
                    else if (!isScenery && _isSceneryAssy)
                    {
                        // Leaving scenery mode unwires whichever of SelectMulti and
                        // SelectHierarchy the current _isMultiSelect selects, restores the
                        // directional tooltip and overlay states, and turns navigation back on.
                        _isSceneryAssy = false;
                        if (_isMultiSelect)
                        {
                            _overlayVM.SetOverlayDataSet("SceneryGrabMulti", false);
                            if (_attachedControllerHandler.ControllerPriority == ControllerPriority.Primary)
                            {
                                gestureHandler.TouchPressed -= SelectMulti;
                            }
                            else
                            {
                                gestureHandler.RestoreTouchPressed(SelectMulti);
                            }
                        }
                        else
                        {
                            _overlayVM.SetOverlayDataSet("SceneryGrab", false);
                            if (_attachedControllerHandler.ControllerPriority == ControllerPriority.Primary)
                            {
                                gestureHandler.TouchPressed -= SelectHierarchy;
                            }
                            else
                            {
                                gestureHandler.RestoreTouchPressed(SelectHierarchy);
                            }
                        }

                        ControllerTooltipsManager.Instance.RestoreDefaultControllerTooltipMessage(_attachedControllerHandler.Handedness, ControllerTooltipsManager.ControllerTooltipType.DirectionalInput);
                        _overlayVM.SetUpperState(false);
                        _overlayVM.SetLowerState(false);
                        _gestureManager.SetNavigationEnabled(true);
                    }
                }

                // Yields one frame per iteration, so focus is evaluated at most once per frame.
                yield return null;
            } while (_hasEvents);

            //This Coroutine is disabled, but a grab is still in place, so wait until the hold button is released to continue the coroutine
            while (_monitorHoldCoroutineRunning)
            {
                yield return null;
            }

            // After grab mode ends and any hold has finished, the remaining highlights are removed
            // and the hover state is cleared for the next EnabledGrab.
            if (_grabbedInstance != null)
            {
                DisableAllHighlights();
            }

            _focusedObject = null;
            _grabbedInstance = null;
        }

        #region Helper Functions

        /// <summary>
        /// Proximity focus draws an outline tinted with the material's _Color, or with no explicit
        /// colour when the material is null; laser focus shows or hides the component's bounding
        /// box with the material itself.
        /// </summary>
        private void SetHighlightState(ComponentInstance componentInstance, bool highlight, Material highlightMaterial = null)
        {
            if (_gazeRayHandler.CurrentFocusedSourceType == GazeManager.FocusedObjectSource.ProximitySourced)
            {
                if (highlight)
                {
                    ActiveOutlineEffects.Add(componentInstance.MeshNodeVM, false, highlightMaterial != null ? highlightMaterial.GetColor("_Color") : (Color?)null);
                }
                else
                {
                    ActiveOutlineEffects.Remove(componentInstance.MeshNodeVM);
                }
            }
            else
            {
                if (highlight)
                {
                    componentInstance.ShowBoundingBox(highlightMaterial);
                }
                else
                {
                    componentInstance.HideBoundingBox();
                }
            }
        }

        /// <summary>
        /// Removes highlights from the given instances and from every instance recorded in
        /// _assemblyNodes and _sceneryStack, using the same outline or bounding-box choice as
        /// SetHighlightState. The collections themselves are left unchanged.
        /// </summary>
        private void HideBoundingBoxes(List<ComponentInstance> componentInstances)
        {
            if (_gazeRayHandler.CurrentFocusedSourceType == GazeManager.FocusedObjectSource.ProximitySourced)
            {
                foreach (var componentInstance in componentInstances)
                {
                    ActiveOutlineEffects.Remove(componentInstance.MeshNodeVM);
                }

                foreach (var key in _assemblyNodes.Keys)
                {
                    ActiveOutlineEffects.Remove(key.MeshNodeVM);
                }

                foreach (var assemblyNode in _assemblyNodes.Values)
                {
                    foreach (var key in assemblyNode)
                    {
                        ActiveOutlineEffects.Remove(key.MeshNodeVM);
                    }
                }

                foreach (var node in _sceneryStack)
                {
                    ActiveOutlineEffects.Remove(node.MeshNodeVM);
                }
            }
            else
            {
                foreach (var componentInstance in componentInstances)
                {
                    componentInstance.HideBoundingBox();
                }

                foreach (var key in _assemblyNodes.Keys)
                {
                    key.HideBoundingBox();
                }

                foreach (var assemblyNode in _assemblyNodes.Values)
                {
                    foreach (var key in assemblyNode)
                    {
                        key.HideBoundingBox();
                    }
                }

                foreach (var node in _sceneryStack)
                {
                    node.HideBoundingBox();
                }
            }
        }

        private void SetCollidersEnabledState(List<Collider> colliders, bool enabled)
        {
            // Do not disable any collider interactions as this will improve the layout handling project interaction
        }

        /// <summary>
        /// Turns tracking on or off for each instance, with this behaviour as owner. Ghosts start
        /// only when tracking begins, snapping is on and the instance has no GroupedComponent.
        /// </summary>
        private void SetComponentTrackingState(List<ComponentInstance> componentInstances, bool tracking)
        {
            foreach (var componentInstance in componentInstances)
            {
                componentInstance.SetTracking(tracking, this);

                if (tracking && IsGrabSnapToggleOn && !componentInstance.GetComponent<GroupedComponent>())
                {
                    componentInstance.StartGhostsOnGrab();
                }
            }
        }

        /// <summary>
        /// The second argument to SetColliderState is always false here. Both hold coroutines call
        /// this only in transition mode, where quadTrees has been filled.
        /// </summary>
        private void SetQuadTreeEnabledState(List<QuadTree.QuadTree> quadTrees, bool enabled)
        {
            foreach (var quadTree in quadTrees)
            {
                quadTree.SetColliderState(enabled, false);
            }
        }

        #endregion

        #region Input Coroutines

        /// <summary>
        /// Primary hold. It gathers the instance or its group, parents them under a holder at the
        /// group's bounds centre, records the start pose for undo, then moves the holder each frame
        /// by the tracking point's offset, applying push, 90° turns, incremental grid and floor
        /// snapping. On release it aligns to the floor, restores parents and layers, and pushes
        /// undo.
        /// </summary>
        private IEnumerator MonitorPrimaryGrab()
        {
            _monitorHoldCoroutineRunning = true;

            // A component inside a scenery assembly gets a helper that remembers the original
            // assembly, so hover can still find that assembly after the component has been moved
            // elsewhere.
            var componentSceneryAssembly = _grabbedInstance.GetComponentInParent<SceneryAssembly>();
            if (componentSceneryAssembly != null)
            {
                var sceneryAssemblyMemoryHelper = _grabbedInstance.GetComponent<SceneryAssemblyMemoryHelper>();
                if (sceneryAssemblyMemoryHelper == null)
                {
                    sceneryAssemblyMemoryHelper = _grabbedInstance.gameObject.AddComponent<SceneryAssemblyMemoryHelper>();
                    sceneryAssemblyMemoryHelper.Initialise(componentSceneryAssembly);
                }
            }

            var componentInstances = new List<ComponentInstance>();

            // A group of one is treated as a single component, so it gets a single-model undo
            // action and keeps its own rotation on the holder.
            var grpComp = _grabbedInstance.GetComponent<GroupedComponent>();
            if (grpComp)
            {
                var groupedCollection = GroupingManager.Instance.GetGroupedCollection(grpComp.GroupedIndex);
                if (groupedCollection != null && groupedCollection.Count > 1)
                {
                    foreach (var groupedComponent in groupedCollection)
                    {
                        componentInstances.Add(groupedComponent.GetComponent<ComponentInstance>());
                    }
                }
                else
                {
                    // No need to group this component anymore
                    grpComp = null;
                }
            }

            if (grpComp == null)
            {
                componentInstances.Add(_grabbedInstance);
            }

            // For one component, its world bounds become the box size used for the lower-centre
            // calculation; for a group, the collective bounds' size is used.
            var boundsOfGrabbedComponents = Vector3.one;
            var componentBounds = GroupingManager.Instance.CalculateCollectiveBounds(componentInstances);
            if (componentInstances.Count == 1)
            {
                boundsOfGrabbedComponents = componentInstances[0].GetWorldBounds();
            }
            else
            {
                boundsOfGrabbedComponents = componentBounds.size;
            }

            // Only a single component copies its rotation to the holder, so 90° turns and floor
            // alignment work in the component's own frame; a group's holder starts unrotated.
            var grabbedComponentHolder = new GameObject("GrabbedComponentHolder");
            _grabbedComponentHolderTransform = grabbedComponentHolder.transform;
            _grabbedComponentHolderTransform.position = componentBounds.center;
            if (componentInstances.Count == 1)
            {
                _grabbedComponentHolderTransform.rotation = componentInstances[0].transform.rotation;
            }

            // If another controller already holds this instance, its undo action is cloned so the
            // recorded start pose is the one from the first grab. Otherwise the action type
            // follows the count: several components, scenery, or one model.
            var otherGrabBehaviour = _grabbedInstance.GetOtherActiveGrabBehaviour(this);
            BaseMoveAction undoAction;
            UndoActionType undoActionType;
            if (otherGrabBehaviour != null)
            {
                undoAction = otherGrabBehaviour.CurrentUndoRedoMoveAction.Clone();
                undoActionType = otherGrabBehaviour.CurrentUndoRedoActionType;
            }
            else if (componentInstances.Count > 1)
            {
                // Each entry keeps the start local pose now and gets one-element redo arrays that
                // are filled on release. The original model's instance id is used when an
                // alternative model stands in.
                var undoRedoPairs = new UndoRedoModelStruct[componentInstances.Count];
                for (var i = 0; i < componentInstances.Count; ++i)
                {
                    var undoRedoPair = new UndoRedoModelStruct();
                    undoRedoPair._instanceID = (componentInstances[i].AlternativeComponentModel == null) ? componentInstances[i].InstanceId :
                        componentInstances[i].AlternativeComponentModel.OriginalComponentModel.ComponentInstance.InstanceId;
                    undoRedoPair._undoPositions = new[]
                    {
                        componentInstances[i].transform.localPosition
                    };

                    undoRedoPair._undoRotations = new[]
                    {
                        componentInstances[i].transform.localRotation
                    };

                    undoRedoPair._redoPositions = new Vector3[1];
                    undoRedoPair._redoRotations = new Quaternion[1];
                    undoRedoPairs[i] = undoRedoPair;
                }
                undoAction = new MultiModelMoveAction(undoRedoPairs);
                undoActionType = UndoActionType.MultiModelMove;
            }
            else if (_isSceneryAssy)
            {
                undoAction = new MoveSceneryAction(componentInstances[0].FullPath, componentInstances[0].transform.localPosition, componentInstances[0].transform.localRotation);
                undoActionType = UndoActionType.MoveScenery;
            }
            else
            {
                var instanceID = (componentInstances[0].AlternativeComponentModel == null) ? componentInstances[0].InstanceId :
                    componentInstances[0].AlternativeComponentModel.OriginalComponentModel.ComponentInstance.InstanceId;

                undoAction = new MoveAction(instanceID, componentInstances[0].transform.localPosition,
                    componentInstances[0].transform.localRotation);
                undoActionType = UndoActionType.Move;
            }

            _currentUndoRedoMoveAction = undoAction;
            _currentUndoRedoActionType = undoActionType;

            // Placed under the component manager's transform with its world pose kept, so the
            // holder shares a parent space with the layout.
            _grabbedComponentHolderTransform.SetParent(BaseComponentManagerBase.Instance.transform, true);
            // An instance that is already held becomes a two-handed grab with the first holder's
            // behaviour. Otherwise its current parent is stored in GrabManager's pairing so
            // release can put it back. Every instance lists this behaviour as an active grab.
            foreach (var componentInstance in componentInstances)
            {
                if (componentInstance.HasActiveGrabs)
                {
                    var activeGrabBehaviour = componentInstance.ActiveGrabBehaviours[0];
                    TwoHandedGrabManager.Instance.StartTwoHandedGrabbing(activeGrabBehaviour.GazeRayHandler, _gazeRayHandler, activeGrabBehaviour, componentInstance, true);
                }
                else
                {
                    GrabManager.Instance.PreviousComponentInstancePairing.Add(componentInstance, componentInstance.transform.parent);
                    componentInstance.transform.SetParent(_grabbedComponentHolderTransform, true);
                }

                componentInstance.ActiveGrabBehaviours.Add(this);
            }

            // Movement is relative: each frame the holder goes to startPosition plus the tracking
            // point's displacement from trackStart, so the object does not jump to the controller.
            var startPosition = _grabbedComponentHolderTransform.position;

            // Only the x component of the layout scale is read. All distances below multiply by
            // it, so at a scale of 0.1 the unsnap distance becomes 0.05.
            var viewScale = BaseComponentManagerBase.Instance.transform.localScale.x;

            var startRotation = Quaternion.identity;
            var endRotation = Quaternion.identity;
            var timeValue = 0f;

            var snapPosition = startPosition;
            var isRotating = false;
            var isOnFloor = false;
            var isSnapFloor = false;
            List<QuadTree.QuadTree> quadTrees = null;

            var floorIndicator = GrabManager.Instance.FloorIndicator;

            if (_currentFocusSource == GazeManager.FocusedObjectSource.LaserSourced)
            {
                if (_gazeRayHandler.Hit.transform != null)
                {
                    _grabDistanceFromLaserSource = Vector3.Magnitude(_gazeRayHandler.Hit.transform.position - _gazeRayHandler.RayOriginPosition);
                }
                else
                {
                    _grabDistanceFromLaserSource = 0.0f;
                }
            }

            _isGripping = true;
            _gazeRayHandler.SetGazeVisualsState(false);

            var gestureHandler = _attachedControllerHandler.GestureHandler;
            // During the hold the touchpad drives rotation and push, so the hierarchy-stepping
            // handler is removed first.
            if (_isSceneryAssy)
            {
                gestureHandler.TouchPressed -= SelectHierarchy;
            }

            // Only laser holds get touchpad rotate and push, and they also suspend navigation;
            // proximity holds move with the hand alone.
            if (_gazeRayHandler.CurrentFocusedSourceType == GazeManager.FocusedObjectSource.LaserSourced)
            {
                _gestureManager.SetNavigationEnabled(false);
                gestureHandler.TouchPressed += TouchDownHandler;
                gestureHandler.TouchValueChanged += TouchHandler;
            }

            ControllerTooltipsManager.Instance.SetControllerTooltipMessage(_attachedControllerHandler.Handedness, ControllerTooltipsManager.ControllerTooltipType.DirectionalInput,
                _rotatePushPullTooltipMessage, false);

            // The tracking point is moved to the ray's current point so displacement starts at
            // zero, and the pointer is drawn to that length.
            _trackingPoint.position = _gazeRayHandler.Position;
            var trackStart = _trackingPoint.position;

            SetComponentTrackingState(componentInstances, true);
            _gazeRayHandler.SetPointerLength((_trackingPoint.position - _gazeRayHandler.Origin).magnitude);

            HideBoundingBoxes(componentInstances);

            //Really quickly and dirty, get a generic list of cad model colliders so me can move them to an empty layer temporarily.  We don't want to alter layer
            //masks or anything else as this greatly complicates things.  Rather, let's just move the transforms temporarily for this object.  It's a hack and I don't like it
            //but it's just for a temporary proof of concept.
            var foundColliders = new List<GameObject>();
            // Only colliders whose GameObject is on the CAD model layer are collected, and the
            // same list is moved back after release, so objects on other layers are never touched.
            foreach (var componentInstance in componentInstances)
            {
                var prevColliders = new List<Collider>(componentInstance.GetComponentsInChildren<Collider>());
                foreach (var t in prevColliders)
                {
                    var col = t.gameObject;
                    if (col.layer == _cadModelLayerValue)
                    {
                        foundColliders.Add(col);
                    }
                }
            }

            //Move the colliders temporarily
            UnityHelpers.SetObjectsToLayer(foundColliders, _ignoreTransitioningLayerValue);


            // In transition mode every quad-tree item, box container and tree under each component
            // is reset, and all trees are gathered into one list so they can be disabled now and
            // enabled again after release.
            if (ApplicationManager.Instance.IsTransitionMode)
            {
                foreach (var componentInstance in componentInstances)
                {
                    foreach (var quadTreeItem in new List<QuadTreeItem>(componentInstance.gameObject.GetComponentsInChildren<QuadTreeItem>()))
                    {
                        quadTreeItem.ForceReset();
                    }

                    foreach (var quadTreeBoxContainer in new List<QuadTreeBoxContainer>(componentInstance.gameObject.GetComponentsInChildren<QuadTreeBoxContainer>()))
                    {
                        quadTreeBoxContainer.ForceReset();
                    }

                    var newQuadTrees = new List<QuadTree.QuadTree>(componentInstance.gameObject.GetComponentsInChildren<QuadTree.QuadTree>());
                    foreach (var quadTree in newQuadTrees)
                    {
                        quadTree.ForceReset();
                    }

                    if (quadTrees == null)
                    {
                        quadTrees = newQuadTrees;
                    }
                    else
                    {
                        quadTrees.AddRange(newQuadTrees);
                    }
                }

                SetQuadTreeEnabledState(quadTrees, false); // Disable any quad trees so that the geometry can be moved
            }

            var verticalTolerance = surfaceCheckTolerance * viewScale;
            var offset = smallPositionOffset * viewScale;
            var geometrySize = componentBounds.size;
            // Example: bounds of size (2, 1, 3) have a diagonal of about 3.74, a quarter is 0.94,
            // which lies inside 0.2–2; a diagonal of 0.4 gives 0.1 and is clamped up to 0.2.
            var snapDistance = Mathf.Clamp(geometrySize.magnitude * SnapPercent, MinSnapDistance, MaxSnapDistance);

            // A group uses the box-based GetLowerCentre on the holder; a single component uses its
            // own lower centre.
            var lowerCentre = Vector3.zero;
            if (componentInstances.Count > 1)
            {
                lowerCentre = GetLowerCentre(_grabbedComponentHolderTransform, boundsOfGrabbedComponents);
            }
            else
            {
                lowerCentre = componentInstances[0].GetLowerCentre();
            }

            // Raising the start point by the tolerance lets the short ray below start above a
            // surface the object is resting on.
            lowerCentre.y += verticalTolerance;

            //Incremental Move
            var incrementValue = 0f;

            //LayoutBehaviour can be null
            _incrementMove = LayoutBehaviour.Instance != null && LayoutBehaviour.Instance.IncrementMove;
            if (_incrementMove)
            {
                incrementValue = MenuRowLayoutManipulate.Instance.IncrementalMoveValue;
            }


            // Resting on the floor means a hit within twice the tolerance whose normal is exactly
            // up. Example at scale 1: a hit 0.007 below the raised point lowers snapPosition.y by
            // 0.002, and that height is held while the object stays on the floor.
            if (Physics.Raycast(lowerCentre, Vector3.down, out var hit, verticalTolerance * 2, layerMask.value))
            {
                // If we are on the floor already then don't calculate a snap offset
                if (hit.normal == Vector3.up)
                {
                    isOnFloor = true;
                    snapPosition.y -= hit.distance - verticalTolerance;
                }
            }

            // The floor indicator is scaled in x and z to the bounds diagonal so it covers the
            // footprint at any rotation.
            var floorSize = geometrySize.magnitude;
            var scale = new Vector3(floorSize, 1, floorSize);
            GrabManager.Instance.FloorIndicator.transform.localScale = scale;

            // The trigger press is routed to an empty handler during the hold, and undo is paused
            // so a hold cannot be undone while it is in progress.
            _attachedControllerHandler.GestureHandler.ReplaceTriggerPressed(DummyHandler);
            UndoManager.Instance.SetState(false);
            _overlayVM.SetOverlayDataSet("ComponentGrab", true);
            _overlayVM.SetTouchpadState(true);
            _overlayVM.SetGripState(false);

            do
            {
                // Push moves the tracking point along the gaze, which changes the holder's
                // displacement, and the drawn pointer length is updated to match.
                if (_pushAmount != 0)
                {
                    _trackingPoint.position += (_gazeRayHandler.GazeDirection * (_pushAmount * pushSensitivity * Time.deltaTime));
                    _gazeRayHandler.SetPointerLength((_trackingPoint.position - _gazeRayHandler.Origin).magnitude);
                    _pushAmount = 0f;
                }

                // Recomputed from the start every frame rather than added to, so offsets do not
                // accumulate.
                _grabbedComponentHolderTransform.position = startPosition + _trackingPoint.position - trackStart;

                componentBounds.center = _grabbedComponentHolderTransform.position;

                // Each time we get a rotate command, update the rotation for both the start and the end positions
                if ((_rotateAmount != 0))
                {
                    // Only rotate if not in a scenery assembly
                    if (!_isSceneryAssy || _topObject == null)
                    {
                        // A new turn starts only after the previous one finishes; presses during a
                        // turn are discarded because _rotateAmount is reset below. A group turns
                        // about the holder's up axis, a single component about its ModelUp.
                        if (!isRotating)
                        {
                            if (componentInstances.Count > 1)
                            {
                                startRotation = _grabbedComponentHolderTransform.rotation;
                                timeValue = 0.0f;
                                isRotating = true;
                                var axisOfRotation = _grabbedComponentHolderTransform.up;
                                endRotation = Quaternion.AngleAxis(_rotateAmount, axisOfRotation) * startRotation;
                            }
                            else
                            {
                                startRotation = _grabbedInstance.transform.rotation;
                                timeValue = 0.0f;
                                isRotating = true;
                                var axisOfRotation = _grabbedInstance.ModelUp;
                                endRotation = Quaternion.AngleAxis(_rotateAmount, axisOfRotation) * startRotation;
                            }
                        }
                    }

                    // Reset the rotate amount
                    _rotateAmount = 0;
                }

                // Quaternion.Lerp clamps its parameter, so the rotation ends exactly at
                // endRotation once timeValue reaches 1.
                if (isRotating)
                {
                    timeValue += Time.deltaTime * rotateSpeed;
                    _grabbedComponentHolderTransform.rotation = Quaternion.Lerp(startRotation, endRotation, timeValue);

                    if (timeValue >= 1)
                    {
                        isRotating = false;
                    }
                }

                // If the object is on the floor, then keep track of when the user is trying to raise it off the floor
                if (isOnFloor)
                {
                    // Only the tracking point's height counts. Example at scale 1: raising the
                    // hand 0.6 above where the hold started releases the fixed height; horizontal
                    // movement alone never does.
                    if (_trackingPoint.position.y - trackStart.y > surfaceUnsnapDistance * viewScale)
                    {
                        isOnFloor = false;
                    }
                }

                var newPosition = _grabbedComponentHolderTransform.position;

                // While on the floor, height is pinned to the snapped y, and in incremental mode
                // only x and z are rounded to the grid.
                if (isOnFloor)
                {
                    newPosition.y = snapPosition.y;

                    if (_incrementMove)
                    {
                        // Example with increment 0.25: x = 1.37 gives 1.37 / 0.25 = 5.48, which
                        // rounds to 5, so x becomes 1.25.
                        newPosition.x = Mathf.RoundToInt(newPosition.x / incrementValue) * incrementValue;
                        newPosition.z = Mathf.RoundToInt(newPosition.z / incrementValue) * incrementValue;
                    }

                    _grabbedComponentHolderTransform.position = newPosition;
                }
                else
                {
                    // The lower centre is taken after this frame's move and rotation, so the snap
                    // tests use the object's current bottom.
                    if (componentInstances.Count > 1)
                    {
                        lowerCentre = GetLowerCentre(_grabbedComponentHolderTransform, boundsOfGrabbedComponents);
                    }
                    else
                    {
                        lowerCentre = componentInstances[0].GetLowerCentre();
                    }

                    if (_incrementMove)
                    {
                        var yPlane = 0f;
                        if (Physics.Raycast(lowerCentre, Vector3.down, out var incrHit, 100f, layerMask.value))
                        {
                            yPlane = incrHit.point.y;
                        }

                        // Height snaps relative to the floor under the object, or to y = 0 when
                        // nothing lies within 100 units. Example: floor 0, lower centre 0.62,
                        // increment 0.25 gives 2.48, which rounds to 2, a target of 0.5, so the
                        // holder drops by 0.12.
                        var yTarget = yPlane + (Mathf.RoundToInt((lowerCentre.y - yPlane) / incrementValue) * incrementValue);
                        newPosition.y -= lowerCentre.y - yTarget;
                        newPosition.x = Mathf.RoundToInt(newPosition.x / incrementValue) * incrementValue;
                        newPosition.z = Mathf.RoundToInt(newPosition.z / incrementValue) * incrementValue;
                        _grabbedComponentHolderTransform.position = newPosition;
                    }
                    else
                    {
                        // Check if we are close to the floor to snap the model on the floor
                        if (Physics.Raycast(lowerCentre, Vector3.down, out hit, snapDistance * viewScale, layerMask.value))
                        {
                            // Only the floor indicator moves to the hit point here; the holder
                            // keeps following the hand until release, when the drop uses
                            // _dropToFloorPoint.
                            newPosition = hit.point;
                            newPosition.y += offset;

                            floorIndicator.transform.position = newPosition;
                            floorIndicator.transform.rotation = Quaternion.LookRotation(_grabbedComponentHolderTransform.forward, hit.normal);
                            // Surfaces with this tag keep the indicator level whatever the hit
                            // normal, and that levelled up vector is also what release aligns to.
                            if (hit.transform.CompareTag("Cintoo"))
                            {
                                floorIndicator.transform.up = Vector3.up;
                            }
                            else
                            {
                                floorIndicator.transform.up = hit.normal;
                            }

                            isSnapFloor = true;
                            floorIndicator.SetActive(true);
                            _dropToFloorPoint = hit.point;
                        }
                        else
                        {
                            isSnapFloor = false;
                            floorIndicator.SetActive(false);
                        }
                    }
                }

                yield return null;
            } while (_isGripping);

            // Ghost snapping on release happens only when this is the last behaviour holding the
            // instance, so a two-handed hold does not snap while the other hand still holds it.
            if (IsGrabSnapToggleOn && _grabbedInstance.ActiveGrabBehaviours.Count == 1)
            {
                if (_grabbedInstance.GhostCreated)
                {
                    if(_grabbedInstance.IsComponentInSnappingRange())
                        _grabbedInstance.ResetToGhost();
                }

                _grabbedInstance.StopGhosts();
            }

            _gazeRayHandler.SetGazeVisualsState(true);
            _gazeRayHandler.SetPointerLength(0);

            // If the overlay menu opened and ended the hold, the touchpad handlers stay attached
            // until the menu closes.
            yield return new WaitWhile(() => _overlayMenuActive);
            if (_gazeRayHandler.CurrentFocusedSourceType == GazeManager.FocusedObjectSource.LaserSourced)
            {
                _attachedControllerHandler.GestureHandler.TouchPressed -= TouchDownHandler;
                _attachedControllerHandler.GestureHandler.TouchValueChanged -= TouchHandler;
            }

            _overlayVM.SetTouchpadState(false);

            ControllerTooltipsManager.Instance.RestoreDefaultControllerTooltipMessage(_attachedControllerHandler.Handedness, ControllerTooltipsManager.ControllerTooltipType.DirectionalInput);

            // A turn still in progress at release is completed at once so the saved pose is the
            // full 90°.
            if (isRotating)
            {
                _grabbedComponentHolderTransform.rotation = endRotation;
                isRotating = false;
            }

            // Floor alignment: the holder axis most parallel to the floor normal, by absolute dot
            // product, is rotated to match the normal, or its negative is used when it points
            // away. The holder is then shifted so its new lower centre sits on the snap point.
            if (isSnapFloor)
            {
                floorIndicator.SetActive(false);

                var newGrabHolderTransformPosition = _grabbedComponentHolderTransform.position;
                var floorNormal = floorIndicator.transform.up;
                var bestProjection = -1;
                float maxProjectionValue = 0;
                // Example: dots of 0.9 for up, 0.3 for right and 0.2 for forward pick up (case 0).
                // If up then points away from the normal, −up is rotated onto it by the angle
                // between them, about their cross product.
                var projectionValue = Mathf.Abs(Vector3.Dot(_grabbedComponentHolderTransform.up, floorNormal));

                if (projectionValue > maxProjectionValue)
                {
                    maxProjectionValue = projectionValue;
                    bestProjection = 0;
                }

                projectionValue = Mathf.Abs(Vector3.Dot(_grabbedComponentHolderTransform.right, floorNormal));
                if (projectionValue > maxProjectionValue)
                {
                    maxProjectionValue = projectionValue;
                    bestProjection = 1;
                }

                projectionValue = Mathf.Abs(Vector3.Dot(_grabbedComponentHolderTransform.forward, floorNormal));
                if (projectionValue > maxProjectionValue)
                {
                    bestProjection = 2;
                }

                var additionalRotationAmount = 0.0f;
                var axisOfRotation = Vector3.up;
                switch (bestProjection)
                {
                    case 0:
                        projectionValue = Vector3.Dot(_grabbedComponentHolderTransform.up, floorNormal);

                        if (projectionValue > 0)
                        {
                            additionalRotationAmount = Vector3.Angle(_grabbedComponentHolderTransform.up, floorNormal);
                            axisOfRotation = Vector3.Cross(_grabbedComponentHolderTransform.up, floorNormal);
                        }
                        else
                        {
                            additionalRotationAmount = Vector3.Angle(-_grabbedComponentHolderTransform.up, floorNormal);
                            axisOfRotation = Vector3.Cross(-_grabbedComponentHolderTransform.up, floorNormal);
                        }
                        break;
                    case 1:
                        projectionValue = Vector3.Dot(_grabbedComponentHolderTransform.right, floorNormal);

                        if (projectionValue > 0)
                        {
                            additionalRotationAmount = Vector3.Angle(_grabbedComponentHolderTransform.right, floorNormal);
                            axisOfRotation = Vector3.Cross(_grabbedComponentHolderTransform.right, floorNormal);
                        }
                        else
                        {
                            additionalRotationAmount = Vector3.Angle(-_grabbedComponentHolderTransform.right, floorNormal);
                            axisOfRotation = Vector3.Cross(-_grabbedComponentHolderTransform.right, floorNormal);
                        }
                        break;
                    case 2:
                        projectionValue = Vector3.Dot(_grabbedComponentHolderTransform.forward, floorNormal);

                        if (projectionValue > 0)
                        {
                            additionalRotationAmount = Vector3.Angle(_grabbedComponentHolderTransform.forward, floorNormal);
                            axisOfRotation = Vector3.Cross(_grabbedComponentHolderTransform.forward, floorNormal);
                        }
                        else
                        {
                            additionalRotationAmount = Vector3.Angle(-_grabbedComponentHolderTransform.forward, floorNormal);
                            axisOfRotation = Vector3.Cross(-_grabbedComponentHolderTransform.forward, floorNormal);
                        }
                        break;
                    default:
                        break;
                }
                _grabbedComponentHolderTransform.Rotate(axisOfRotation.normalized, additionalRotationAmount, Space.World);

                if (componentInstances.Count > 1)
                {
                    lowerCentre = GetLowerCentre(_grabbedComponentHolderTransform, boundsOfGrabbedComponents);
                }
                else
                {
                    lowerCentre = componentInstances[0].GetLowerCentre();
                }

                // The holder moves by the full difference between the snap point and its lower
                // centre, which lands the bottom on the surface rather than the pivot.
                var lowerCentreDifference = _dropToFloorPoint - lowerCentre;

                // Find where the pivot point and lower centre of the geometry differ
                newGrabHolderTransformPosition += lowerCentreDifference;
                _grabbedComponentHolderTransform.position = newGrabHolderTransformPosition;
            }

            // Tracking ends and the colliders return to the CAD layer before parents are restored.
            SetComponentTrackingState(componentInstances, false);

            //After dropping the item, move the colliders back.
            UnityHelpers.SetObjectsToLayer(foundColliders, _cadModelLayerValue);

            // Every recorded pairing is checked, not only this hold's instances. Those no longer
            // held by anyone go back to their stored parent and leave the pairing; those still
            // held by the other hand end the two-handed grab instead.
            var grabbedInstancesToRemove = new List<ComponentInstance>();
            foreach (var kvp in GrabManager.Instance.PreviousComponentInstancePairing)
            {
                var componentInstance = kvp.Key;
                if (componentInstance.ActiveGrabBehaviours.Contains(this))
                {
                    componentInstance.ActiveGrabBehaviours.Remove(this);
                    if (!componentInstance.HasActiveGrabs)
                    {
                        componentInstance.transform.SetParent(kvp.Value, true);
                        grabbedInstancesToRemove.Add(componentInstance);
                    }
                    else
                    {
                        TwoHandedGrabManager.Instance.StopTwoHandedGrabbing();
                    }
                }
            }

            foreach (var componentInstance in grabbedInstancesToRemove)
            {
                GrabManager.Instance.PreviousComponentInstancePairing.Remove(componentInstance);
            }

            _overlayVM.SetOverlayDataSet("ComponentGrab", false);

            // Undo is recorded only when no behaviour still holds the grabbed instance, so a
            // two-handed hold adds one entry, from the last hand to let go. The redo pose is the
            // final local pose of each component.
            if (_grabbedInstance.ActiveGrabBehaviours.Count < 1)
            {
                switch (undoActionType)
                {
                    case UndoActionType.MultiModelMove:
                        var undoRedoPairs = new UndoRedoModelStruct[componentInstances.Count];
                        for (var i = 0; i < componentInstances.Count; ++i)
                        {
                            var undoRedoPair = new UndoRedoModelStruct();
                            undoRedoPair._instanceID = (componentInstances[i].AlternativeComponentModel == null) ? componentInstances[i].InstanceId :
                                componentInstances[i].AlternativeComponentModel.OriginalComponentModel.ComponentInstance.InstanceId;
                            undoRedoPair._redoPositions = new[]
                            {
                                componentInstances[i].transform.localPosition
                            };

                            undoRedoPair._redoRotations = new[]
                            {
                                componentInstances[i].transform.localRotation
                            };
                            undoRedoPairs[i] = undoRedoPair;
                        }
                        (undoAction as MultiModelMoveAction).SetRedoPosition(undoRedoPairs);
                        break;
                    case UndoActionType.Move:
                        (undoAction as MoveAction).SetRedoPosition(componentInstances[0].transform.localPosition, componentInstances[0].transform.localRotation);
                        break;
                    case UndoActionType.MoveScenery:
                        (undoAction as MoveSceneryAction).SetRedoPosition(componentInstances[0].transform.localPosition, componentInstances[0].transform.localRotation);
                        break;
                }

                // The action is sent to the undo listener, when one exists, before it is added to
                // the local undo stack.
                if (ApplicationManager.Instance.UndoActionListener != null)
                {
                    undoAction.NetworkUndoAction(ApplicationManager.Instance.UndoActionListener);
                }

                UndoManager.Instance.Add(undoAction);
            }

            // Releases the empty trigger handler and lets undo run again, matching the pair set
            // when the hold began.
            _attachedControllerHandler.GestureHandler.RestoreTriggerPressed(DummyHandler);
            UndoManager.Instance.SetState(true);

            //After dropping the non-scenery assembly object, restore the quad trees
            if (ApplicationManager.Instance.IsTransitionMode)
            {
                SetQuadTreeEnabledState(quadTrees, true); // Re-enable the quad trees
            }

            _gestureManager.SetNavigationEnabled(true);
            _grabbedInstance = null;
            _focusedObject = null;

            MinimapManager.Instance.UpdateMapRender();

            _currentUndoRedoMoveAction = null;
            _currentUndoRedoActionType = UndoActionType.None;

            // Clearing this last lets the hover loop and the shutdown wait continue only after all
            // release steps are done.
            _monitorHoldCoroutineRunning = false;
        }

        /// <summary>
        /// Secondary hold. The holder is parented under the tracking point, so the components
        /// follow the controller's full position and orientation until the grip is released. There
        /// is no floor snapping or touchpad control; on release it restores parents, records undo,
        /// removes the holder when no child is still held, and highlights the result again.
        /// </summary>
        private IEnumerator MonitorSecondaryGrab()
        {
            _monitorHoldCoroutineRunning = true;

            var componentSceneryAssembly = _grabbedInstance.GetComponentInParent<SceneryAssembly>();
            if (componentSceneryAssembly != null)
            {
                var sceneryAssemblyMemoryHelper = _grabbedInstance.GetComponent<SceneryAssemblyMemoryHelper>();
                if (sceneryAssemblyMemoryHelper == null)
                {
                    sceneryAssemblyMemoryHelper = _grabbedInstance.gameObject.AddComponent<SceneryAssemblyMemoryHelper>();
                    sceneryAssemblyMemoryHelper.Initialise(componentSceneryAssembly);
                }
            }

            var componentInstances = new List<ComponentInstance>();

            // Unlike the primary hold, every member of the group is taken, including a group of
            // one.
            var grpComp = _grabbedInstance.GetComponent<GroupedComponent>();
            if (grpComp)
            {
                var multipleInstances = GroupingManager.Instance.GetGroupedCollection(grpComp.GroupedIndex);

                foreach (var groupedComponent in multipleInstances)
                {
                    componentInstances.Add(groupedComponent.GetComponent<ComponentInstance>());
                }
            }
            else
            {
                componentInstances.Add(_grabbedInstance);

                // A single scenery component gets an instance id before the undo action is built.
                if (_isSceneryAssy)
                {
                    _grabbedInstance.AssignInstanceId();
                }
            }

            var bounds = GroupingManager.Instance.CalculateCollectiveBounds(componentInstances);
            var grabbedComponentHolder = new GameObject("GrabbedComponentHolder");
            _grabbedComponentHolderTransform = grabbedComponentHolder.transform;
            _grabbedComponentHolderTransform.position = bounds.center;
            var otherGrabBehaviour = _grabbedInstance.GetOtherActiveGrabBehaviour(this);
            BaseMoveAction undoAction;
            UndoActionType undoActionType;
            if (otherGrabBehaviour != null)
            {
                undoAction = otherGrabBehaviour.CurrentUndoRedoMoveAction.Clone();
                undoActionType = otherGrabBehaviour.CurrentUndoRedoActionType;
            }
            else if (componentInstances.Count > 1)
            {
                var undoRedoPairs = new UndoRedoModelStruct[componentInstances.Count];
                for (var i = 0; i < componentInstances.Count; ++i)
                {
                    var undoRedoPair = new UndoRedoModelStruct();
                    undoRedoPair._instanceID = (componentInstances[i].AlternativeComponentModel == null) ? componentInstances[i].InstanceId :
                        componentInstances[i].AlternativeComponentModel.OriginalComponentModel.ComponentInstance.InstanceId;
                    undoRedoPair._undoPositions = new[]
                    {
                        componentInstances[i].transform.localPosition
                    };

                    undoRedoPair._undoRotations = new[]
                    {
                        componentInstances[i].transform.localRotation
                    };

                    undoRedoPair._redoPositions = new Vector3[1];
                    undoRedoPair._redoRotations = new Quaternion[1];
                    undoRedoPairs[i] = undoRedoPair;
                }
                undoAction = new MultiModelMoveAction(undoRedoPairs);
                undoActionType = UndoActionType.MultiModelMove;
            }
            else if (_isSceneryAssy)
            {
                undoAction = new MoveSceneryAction(_grabbedInstance.FullPath, componentInstances[0].transform.localPosition, componentInstances[0].transform.localRotation);
                undoActionType = UndoActionType.MoveScenery;
            }
            else
            {
                var instanceID = (componentInstances[0].AlternativeComponentModel == null) ? componentInstances[0].InstanceId :
                    componentInstances[0].AlternativeComponentModel.OriginalComponentModel.ComponentInstance.InstanceId;

                undoAction = new MoveAction(instanceID, componentInstances[0].transform.localPosition,
                    componentInstances[0].transform.localRotation);
                undoActionType = UndoActionType.Move;
            }

            _currentUndoRedoMoveAction = undoAction;
            _currentUndoRedoActionType = undoActionType;

            foreach (var componentInstance in componentInstances)
            {
                if (componentInstance.HasActiveGrabs)
                {
                    var activeGrabBehaviour = componentInstance.ActiveGrabBehaviours[0];
                    TwoHandedGrabManager.Instance.StartTwoHandedGrabbing(activeGrabBehaviour.GazeRayHandler, _gazeRayHandler, activeGrabBehaviour, componentInstance, true);
                }
                else
                {
                    GrabManager.Instance.PreviousComponentInstancePairing.Add(componentInstance, componentInstance.transform.parent);
                    componentInstance.transform.SetParent(_grabbedComponentHolderTransform, true);
                }

                componentInstance.ActiveGrabBehaviours.Add(this);
            }

            // Zeroing the tracking point's local pose puts it at the controller's origin; because
            // the holder keeps its world pose when parented, the object keeps its current offset
            // from the controller.
            _trackingPoint.localPosition = Vector3.zero;
            _trackingPoint.localRotation = Quaternion.identity;
            _grabbedComponentHolderTransform.SetParent(_trackingPoint, true);


            // Work out the distance from the laser source to the pivot point for the grabbed object.
            if (_currentFocusSource == GazeManager.FocusedObjectSource.LaserSourced)
            {
                if (_gazeRayHandler.Hit.transform != null) //Use the hit point of the ray as the existing point can be null for small floating bits
                {
                    _grabDistanceFromLaserSource = Vector3.Magnitude(_gazeRayHandler.Hit.transform.position - _gazeRayHandler.RayOriginPosition);
                }
                else
                {
                    _grabDistanceFromLaserSource = 0.0f;
                }
            }

            _isGrabbing = true;

            _gazeRayHandler.SetGazeVisualsState(false);
            SetComponentTrackingState(componentInstances, true);
            HideBoundingBoxes(componentInstances);

            // The same transition-mode quad-tree reset and disable as the primary hold, so the
            // geometry can move while it is held.
            List<QuadTree.QuadTree> quadTrees = null;
            if (ApplicationManager.Instance.IsTransitionMode)
            {
                foreach (var componentInstance in componentInstances)
                {
                    foreach (var quadTreeItem in new List<QuadTreeItem>(componentInstance.gameObject.GetComponentsInChildren<QuadTreeItem>()))
                    {
                        quadTreeItem.ForceReset();
                    }

                    foreach (var quadTreeBoxContainer in new List<QuadTreeBoxContainer>(componentInstance.gameObject.GetComponentsInChildren<QuadTreeBoxContainer>()))
                    {
                        quadTreeBoxContainer.ForceReset();
                    }

                    var newQuadTrees = new List<QuadTree.QuadTree>(componentInstance.gameObject.GetComponentsInChildren<QuadTree.QuadTree>());
                    foreach (var quadTree in newQuadTrees)
                    {
                        quadTree.ForceReset();
                    }

                    if (quadTrees == null)
                    {
                        quadTrees = newQuadTrees;
                    }
                    else
                    {
                        quadTrees.AddRange(newQuadTrees);
                    }
                }

                SetQuadTreeEnabledState(quadTrees, false); // Disable any quad trees so that the geometry can be moved
            }

            _attachedControllerHandler.GestureHandler.ReplaceTriggerPressed(DummyHandler);
            UndoManager.Instance.SetState(false);

            // Everything follows the controller through parenting, so the loop only waits for
            // StopGrabbing.
            while (_isGrabbing)
            {
                yield return null;
            }

            _gazeRayHandler.SetGazeVisualsState(true);
            _attachedControllerHandler.GestureHandler.RestoreTriggerPressed(DummyHandler);
            UndoManager.Instance.SetState(true);

            SetComponentTrackingState(componentInstances, false);
            var grabbedInstancesToRemove = new List<ComponentInstance>();
            foreach (var kvp in GrabManager.Instance.PreviousComponentInstancePairing)
            {
                var componentInstance = kvp.Key;
                if (componentInstance.ActiveGrabBehaviours.Contains(this))
                {
                    componentInstance.ActiveGrabBehaviours.Remove(this);
                    if (!componentInstance.HasActiveGrabs)
                    {
                        componentInstance.transform.SetParent(kvp.Value, true);
                        grabbedInstancesToRemove.Add(componentInstance);
                    }
                    else
                    {
                        TwoHandedGrabManager.Instance.StopTwoHandedGrabbing();
                    }
                }
            }

            foreach (var componentInstance in grabbedInstancesToRemove)
            {
                GrabManager.Instance.PreviousComponentInstancePairing.Remove(componentInstance);
            }

            // Undo is recorded only when no behaviour still holds the grabbed instance. The
            // branches compute redo poses from the final local transforms, matching the start
            // poses taken when the hold began.
            if (_grabbedInstance.ActiveGrabBehaviours.Count < 1)
            {
                switch (undoActionType)
                {
                    case UndoActionType.MoveMulti:
                        var localPositions = new[]
                        {
                            _grabbedInstance.transform.localPosition
                        };
                        var localRotations = new[]
                        {
                            _grabbedInstance.transform.localRotation
                        };
                        (undoAction as MoveMultiAction).SetRedoPosition(localPositions, localRotations);
                        break;
                    case UndoActionType.MultiModelMove:
                        var undoRedoPairs = new UndoRedoModelStruct[componentInstances.Count];
                        for (var i = 0; i < componentInstances.Count; ++i)
                        {
                            var undoRedoPair = new UndoRedoModelStruct();
                            undoRedoPair._instanceID = (componentInstances[i].AlternativeComponentModel == null) ? componentInstances[i].InstanceId :
                                componentInstances[i].AlternativeComponentModel.OriginalComponentModel.ComponentInstance.InstanceId;
                            undoRedoPair._redoPositions = new[]
                            {
                                componentInstances[i].transform.localPosition
                            };

                            undoRedoPair._redoRotations = new[]
                            {
                                componentInstances[i].transform.localRotation
                            };
                            undoRedoPairs[i] = undoRedoPair;
                        }
                        (undoAction as MultiModelMoveAction).SetRedoPosition(undoRedoPairs);
                        break;
                    case UndoActionType.Move:
                        (undoAction as MoveAction).SetRedoPosition(componentInstances[0].transform.localPosition, componentInstances[0].transform.localRotation);
                        break;
                    case UndoActionType.MoveScenery:
                        (undoAction as MoveSceneryAction).SetRedoPosition(componentInstances[0].transform.localPosition, componentInstances[0].transform.localRotation);
                        break;
                }

                if (ApplicationManager.Instance.UndoActionListener != null)
                {
                    undoAction.NetworkUndoAction(ApplicationManager.Instance.UndoActionListener);
                }

                UndoManager.Instance.Add(undoAction);
            }

            //After dropping the non-scenery assembly object, restore the quad trees
            if (ApplicationManager.Instance.IsTransitionMode)
            {
                SetQuadTreeEnabledState(quadTrees, true); // Re-enable the quad trees
            }

            // The holder is destroyed only when none of its remaining children is still held; an
            // instance held by the other hand stays under it.
            var hasActiveGrabs = false;
            foreach (var componentInstance in grabbedComponentHolder.GetComponentsInChildren<ComponentInstance>())
            {
                if (componentInstance.HasActiveGrabs)
                {
                    hasActiveGrabs = true;
                }
            }

            if (!hasActiveGrabs)
            {
                Destroy(grabbedComponentHolder);
            }

            // After a scenery move, NavigationManager is passed the scenery root and the moved
            // instance, when a navigation manager exists.
            if (_isSceneryAssy)
            {
                if (NavigationManager.Instance != null)
                {
                    NavigationManager.Instance.ModifyMeshes(_grabbedRoot.transform, _grabbedInstance.transform);
                }
            }

            // Components are highlighted again after release because hover evaluation was paused
            // during the hold, so the target still shows as selected.
            for (var i = 0; i < componentInstances.Count; i++)
            {
                SetHighlightState(componentInstances[i], true, _isSceneryAssy ? boxHierarchyMaterial : boxMoveMaterial);
            }

            // Snap to ghost if within range on behaviour exiting and this is last behaviour property
            if (IsGrabSnapToggleOn && !_grabbedInstance.HasActiveGrabs)
            {
                if (_grabbedInstance.GhostCreated)
                {
                    if(_grabbedInstance.IsComponentInSnappingRange())
                    {
                        if (_grabbedInstance.GetComponentInParent<SceneryAssembly>() != null || _grabbedInstance.CadFile == null)
                            _grabbedInstance.ResetSceneryToGhost();
                        else
                            _grabbedInstance.ResetToGhost();
                    }
                }

                _grabbedInstance.StopGhosts();
            }

            MinimapManager.Instance.UpdateMapRender();

            _currentUndoRedoMoveAction = null;
            _currentUndoRedoActionType = UndoActionType.None;

            _monitorHoldCoroutineRunning = false;
        }

        /// <summary>
        /// Returns the lowest face centre of an oriented box. A temporary object takes the given
        /// transform's position and rotation, with the box size as its scale; the six points at
        /// ±0.5 on each local axis are the face centres in world space, and the one with the
        /// smallest y wins.
        /// </summary>
        public Vector3 GetLowerCentre(Transform transform, Vector3 boundsOfGrabbedComponents)
        {
            var lowerBoundsCentreGO = new GameObject("CalculateLowerBoundsGO");
            lowerBoundsCentreGO.transform.rotation = transform.rotation;
            lowerBoundsCentreGO.transform.position = transform.position;
            // Example: an unrotated box of size (2, 1, 4) centred at (0, 3, 0) has face centres at
            // y 3, 3.5, 3, 3, 2.5 and 3, so (0, 2.5, 0) is picked and returned at y 2.501.
            lowerBoundsCentreGO.transform.localScale = boundsOfGrabbedComponents;
            var axisPoints = new Vector3[]
            {
                lowerBoundsCentreGO.transform.TransformPoint(new Vector3(0.5f, 0.0f, 0.0f)),
                lowerBoundsCentreGO.transform.TransformPoint(new Vector3(0.0f, 0.5f, 0.0f)),
                lowerBoundsCentreGO.transform.TransformPoint(new Vector3(0.0f, 0.0f, 0.5f)),

                lowerBoundsCentreGO.transform.TransformPoint(new Vector3(-0.5f, 0.0f, 0.0f)),
                lowerBoundsCentreGO.transform.TransformPoint(new Vector3(0.0f, -0.5f, 0.0f)),
                lowerBoundsCentreGO.transform.TransformPoint(new Vector3(0.0f, 0.0f, -0.5f))

            };

            // The points are computed before this line, so the temporary object is not needed
            // after it.
            Destroy(lowerBoundsCentreGO);
            var lowestPointIndex = 0;
            for (var i = 1; i < axisPoints.Length; ++i)
            {
                if (axisPoints[i].y < axisPoints[lowestPointIndex].y)
                {
                    lowestPointIndex = i;
                }
            }

            axisPoints[lowestPointIndex].y += smallPositionOffset;
            return axisPoints[lowestPointIndex];
        }

        #endregion

        #region Touchpad Handlers

        /// <summary>
        /// Touchpad handler for scenery mode. Pressing the upper half climbs one level toward
        /// _grabbedRoot, highlighting the next ancestor and its CAD children; pressing the lower
        /// half returns to the previous level. It does nothing while a hold is in progress or the
        /// target is held by another hand.
        /// </summary>
        private void SelectHierarchy()
        {
            if (_isGrabbing || _isGripping || _grabbedInstance.HasActiveGrabs)
            {
                return;
            }

            var padValue = _attachedControllerHandler.GestureHandler.TouchPadValue;

            // Touching upper part of touchpad.
            if (padValue.y > 0.1f)
            {
                // Bounds objects for selection indicators.
                if (_grabbedInstance.gameObject != _grabbedRoot)
                {
                    var components = new List<ComponentInstance>();
                    var parent = _grabbedInstance.transform;

                    // Starting from the immediate parent, climbs until a level has at least one
                    // CAD-layer renderer with a ComponentInstance. It stops without change when
                    // the scenery root itself is reached, or when the level's parent is the root
                    // carrying the SceneryAssembly.
                    do
                    {
                        parent = parent.parent;
                        if (parent.parent.gameObject.GetComponent<SceneryAssembly>() && parent.parent.gameObject == _grabbedRoot)
                        {
                            //If the parent is the holder, we can assume this is a single node and has already been checked
                            break;
                        }
                        if (parent.gameObject == _grabbedRoot)
                        {
                            _overlayVM.SetUpperState(false);
                            return;
                        }

                        // Renderers named "<BoundingBox>" are skipped so highlight boxes do not
                        // count as model geometry. Duplicates are filtered so each child is
                        // highlighted once.
                        var cadModelLayer = LayerMask.NameToLayer("CADModel");
                        var meshRenderer = parent.GetComponentsInChildren<Renderer>();
                        for (var cur = 0; cur < meshRenderer.Length; cur++)
                        {
                            if (meshRenderer[cur].gameObject.layer != cadModelLayer || meshRenderer[cur].name == "<BoundingBox>") continue;
                            var componentInstance = BaseComponentInstance.EnsureComponentInstance(meshRenderer[cur].gameObject, _grabbedRoot.transform);
                            if (componentInstance != null && !components.Contains(componentInstance))
                            {
                                SetHighlightState(componentInstance, true, boxHierarchyMaterial);
                                components.Add(componentInstance);
                            }
                        }

                        // Keep going up in the hierarchy until we find a component
                    } while (components.Count == 0);

                    // The previous selection is pushed so the lower half can return to it, and the
                    // children are recorded under the new level so they can be unhighlighted
                    // later.
                    _sceneryStack.Push(_grabbedInstance);
                    _grabbedInstance = BaseComponentInstance.EnsureComponentInstance(parent.gameObject, _grabbedRoot.transform);
                    SetHighlightState(_grabbedInstance, true, boxHierarchyMaterial);
                    _assemblyNodes.Add(_grabbedInstance, components.ToArray());
                    _overlayVM.SetLowerState(true);
                }
            }
            // Touching lower part of touchpad.
            else if (padValue.y < 0.1f)
            {
                // Stepping down removes the current level's child highlights and the level's own
                // highlight before restoring and highlighting the previous selection.
                if (_sceneryStack.Count > 0)
                {
                    var components = _assemblyNodes[_grabbedInstance];
                    foreach (var componentInstance in components)
                    {
                        SetHighlightState(componentInstance, false);
                    }

                    SetHighlightState(_grabbedInstance, false);
                    _assemblyNodes.Remove(_grabbedInstance);
                    _grabbedInstance = _sceneryStack.Pop();

                    SetHighlightState(_grabbedInstance, true, boxHierarchyMaterial);
                    _overlayVM.SetUpperState(true);
                }

                // With the stack empty there is no lower level, so the step-down option is hidden.
                if (_sceneryStack.Count == 0)
                {
                    _overlayVM.SetLowerState(false);
                }
            }
        }

        /// <summary>
        /// Touchpad handler for scenery multi-select. The upper half toggles the hovered instance
        /// in or out of the selection set; the lower half clears the whole set and every highlight
        /// in it.
        /// </summary>
        private void SelectMulti()
        {
            // Do not try and perform a multi select if holding the grip button down (which might start an assembly splitter)
            if (_attachedControllerHandler.GestureHandler.GripHeld)
            {
                return;
            }

            var padValue = _attachedControllerHandler.GestureHandler.TouchPadValue;

            // Touching upper part of touchpad.
            if (padValue.y > 0.1f)
            {
                if (_grabbedInstance != null)
                {
                    // A deselected instance loses its highlight only when its bounding box is
                    // showing.
                    if (_selectedInstances.Contains(_grabbedInstance))
                    {
                        _selectedInstances.Remove(_grabbedInstance);
                        if (_grabbedInstance.IsBoundingBoxShowing)
                        {
                            SetHighlightState(_grabbedInstance, false);
                        }
                        //Clean up for odd behaviour
                        if (_selectedInstances.Count == 0)
                        {
                            _overlayVM.SetLowerState(false);
                        }
                    }
                    else
                    {
                        SetHighlightState(_grabbedInstance, true, boxHierarchyMaterial);
                        _selectedInstances.Add(_grabbedInstance);
                        _overlayVM.SetLowerState(true);
                    }
                }
            }
            // Touching lower part of touchpad.
            else if (padValue.y < 0.1f)
            {
                // Every selected instance is unhighlighted before the set is emptied, so none
                // keeps a leftover highlight.
                foreach (var componentInstance in _selectedInstances)
                {
                    SetHighlightState(componentInstance, false);
                }

                _selectedInstances.Clear();
                _overlayVM.SetLowerState(false);
            }
        }

        #endregion

        #region GestureHandler Events

        /// <summary>
        /// Handles the grab event of the VR controller.  It tests for various criteria to determine if the object is grabbable or not
        /// </summary>
        private void StartGrabbing()
        {
            // The grip button starts the free-rotate secondary hold. ActivateGrab makes the final
            // lock and state checks.
            if (_isActive)
            {
                if (_grabbedInstance)
                {
                    ActivateGrab(true);
                }
            }
        }

        /// <summary>
        /// The trigger starts the primary hold. In scenery mode it is allowed only for a split
        /// assembly (a root with no SceneryAssembly), and then the root's ComponentInstance is
        /// grabbed instead of the hovered child.
        /// </summary>
        private void StartGripping()
        {
            if (_isActive)
            {
                if (!_isSceneryAssy || (_topObject == null && _grabbedRoot != null))
                {
                    if (_topObject == null && _grabbedRoot != null)
                    {
                        _grabbedInstance = _grabbedRoot.GetComponent<ComponentInstance>();
                    }
                    ActivateGrab(false);
                }
            }
        }

        /// <summary>
        /// Ends both holds, and on layout exit also disables grab mode. Both touchpad selection
        /// handlers are removed whichever mode was active, and navigation is re-enabled.
        /// </summary>
        public void ForceTerminateGrabs(bool isLayoutExit)
        {
            Debug.Log(name + " - Grabs Terminate requested");
            StopGrabbing();
            StopGripping();
            if (isLayoutExit)
            {
                DisableGrab();
            }
            if (_attachedControllerHandler.ControllerPriority == ControllerPriority.Primary)
            {
                _attachedControllerHandler.GestureHandler.TouchPressed -= SelectMulti;
                _attachedControllerHandler.GestureHandler.TouchPressed -= SelectHierarchy;
            }
            else
            {
                _attachedControllerHandler.GestureHandler.RestoreTouchPressed(SelectMulti);
                _attachedControllerHandler.GestureHandler.RestoreTouchPressed(SelectHierarchy);
            }
            _gestureManager.SetNavigationEnabled(true);
        }

        /// <summary>
        /// Only ends the secondary loop when it is running. The trigger block set by ActivateGrab
        /// is lifted on every call.
        /// </summary>
        private void StopGrabbing()
        {
            if (_isGrabbing)
            {
                _isGrabbing = false;
                MinimapManager.Instance.UpdateMapRender();
            }

            _attachedControllerHandler.GestureHandler.BlockTrigger = false;
        }

        /// <summary>
        /// Clears the flag that the primary loop tests; release work happens in that coroutine on
        /// its next frame, and the minimap refresh here runs before that work.
        /// </summary>
        private void StopGripping()
        {
            if (_isGripping)
            {
                _isGripping = false;
                MinimapManager.Instance.UpdateMapRender();
            }
        }

        /// <summary>
        /// A press counts as right or left only when |x| exceeds 0.1 plus |y|, so diagonal presses
        /// are ignored. Example: (0.8, 0.3) gives 0.8 &gt; 0.4, a −90° turn; (0.3, 0.5) does
        /// nothing.
        /// </summary>
        private void TouchDownHandler()
        {
            var padValue = _attachedControllerHandler.GestureHandler.TouchPadValue;
            // Touching horizontal right part of touchpad.
            if (padValue.x > 0.1f && padValue.x > 0.1f + Mathf.Abs(padValue.y))
            {
                _rotateAmount = -90;
            }
            // Touching horizontal left part of touchpad.
            else if (padValue.x < -0.1f && padValue.x < -0.1f - Mathf.Abs(padValue.y))
            {
                _rotateAmount = 90;
            }
        }

        /// <summary>
        /// Vertical touch sets the push speed, with the 0.1 dead zone removed and quadrupled while
        /// the touchpad is held. Example: y = 0.6, x = 0.05 passes 0.6 &gt; 0.15 and gives 0.5, or
        /// 2.0 when held; a negative y pulls toward the controller.
        /// </summary>
        private void TouchHandler(Vector2 padValue)
        {
            // Touching upper part of touchpad.
            if (padValue.y > 0.1f && padValue.y > 0.1f + Mathf.Abs(padValue.x))
            {
                _pushAmount = padValue.y - 0.1f;
                if (_attachedControllerHandler.GestureHandler.IsTouchpadHeld)
                {
                    _pushAmount *= rotateSpeed;
                }
            }
            // Touching lower part of touchpad.
            else if (padValue.y < -0.1f && padValue.y < -0.1f - Mathf.Abs(padValue.x))
            {
                _pushAmount = padValue.y + 0.1f;
                if (_attachedControllerHandler.GestureHandler.IsTouchpadHeld)
                {
                    _pushAmount *= rotateSpeed;
                }
            }
        }

        #endregion

        #region OverlayMenuManager Events

        /// <summary>
        /// Opening the overlay menu ends any hold. The stored flag also pauses the primary hold's
        /// release until the menu closes and keeps hover from highlighting while the menu is open.
        /// </summary>
        private void OnOverlayMenuActiveStateChanged(bool overlayMenuActive)
        {
            _overlayMenuActive = overlayMenuActive;

            if (overlayMenuActive)
            {
                if (_isGripping)
                {
                    StopGripping();
                }

                if (_isGrabbing)
                {
                    StopGrabbing();
                }
            }
        }

        #endregion

        #region Set Helpers

        /// <summary>
        /// Shows the controller model and its overlay when active, or hides the overlay and shows
        /// the hand visual otherwise. Handedness picks the right-hand pointer controller or the
        /// left-hand other controller.
        /// </summary>
        private void SetControllerVisualState(bool active, ControllerHandedness controllerHandedness)
        {
            if (controllerHandedness == ControllerHandedness.Right)
            {
                ControllerOverlayManager.PointerController.SetOverlayVisibilityState(active);
                _controllerManager.SetControllerVisualDisplayMode(ControllerHandedness.Right, active ? HandVisualsDisplay.Controller : HandVisualsDisplay.Hand);
            }
            else if (controllerHandedness == ControllerHandedness.Left)
            {
                ControllerOverlayManager.OtherController.SetOverlayVisibilityState(active);
                _controllerManager.SetControllerVisualDisplayMode(ControllerHandedness.Left, active ? HandVisualsDisplay.Controller : HandVisualsDisplay.Hand);
            }
        }

        /// <summary>
        /// Remove highlights of components in the scenery assembly stack.
        /// </summary>
        private void DisableAllHighlights()
        {
            // With a scenery stack, each pass clears the current level's child highlights, when
            // that level has recorded children, and pops one level until the first selection is
            // reached. The map is then emptied and focus reset so the next hover frame evaluates
            // the target again.
            if (_grabbedInstance != null)
            {
                if (!_selectedInstances.Contains(_grabbedInstance))
                {
                    SetHighlightState(_grabbedInstance, false);
                }

                while (_sceneryStack.Count > 0)
                {
                    if (_assemblyNodes.ContainsKey(_grabbedInstance))
                    {
                        foreach (var componentInstance in _assemblyNodes[_grabbedInstance])
                        {
                            SetHighlightState(componentInstance, false);
                        }
                    }

                    _grabbedInstance = _sceneryStack.Pop();
                    SetHighlightState(_grabbedInstance, false);
                }

                _assemblyNodes.Clear();
                _focusedObject = null;
            }
        }

        #endregion

        #region Undo Redo Events

        /// <summary>
        /// Run after each undo or redo. Resetting the focused object outside a hold makes hover
        /// evaluate the target again, since undo may have moved it.
        /// </summary>
        private void UndoManagerReset()
        {
            if (!_isGripping && !_isGrabbing)
            {
                _focusedObject = null;
            }
        }

        #endregion
        /// <summary>
        /// Removes the input and undo subscriptions only if grab mode was on, always leaves the
        /// overlay-menu event, and destroys the tracking point, which lives under the controller
        /// rather than under this object.
        /// </summary>
        private void OnDestroy()
        {
            if (_hasEvents)
            {
                var gestureHandler = _attachedControllerHandler.GestureHandler;
                gestureHandler.TriggerPressed -= StartGripping;
                gestureHandler.TriggerReleased -= StopGripping;
                gestureHandler.GripPressed -= StartGrabbing;
                gestureHandler.GripReleased -= StopGrabbing;

                var undoSystem = UndoManager.Instance;
                if (undoSystem != null)
                {
                    undoSystem.AdditionalUndoHandlingActions -= UndoManagerReset;
                    undoSystem.AdditionalRedoHandlingActions -= UndoManagerReset;
                }
            }

            OverlayMenuManager.Instance.OverlayMenuActiveStateChanged -= OnOverlayMenuActiveStateChanged;

            if (_trackingPoint != null)
            {
                Destroy(_trackingPoint.gameObject);
            }
        }


        #region Unity Events

        /// <summary>
        /// Monobehaviour Start
        /// </summary>
        private void Start()
        {
            _gazeManager = GazeManager.Instance;
            _gestureManager = GestureManager.Instance;
            // The tracking point is a child of the gesture handler's transform with a zero local
            // pose, so it follows the controller.
            _trackingPoint = new GameObject("GrabTrackingPoint").transform;
            _trackingPoint.SetParent(_attachedControllerHandler.GestureHandler.transform, false);

            _controllerManager = SolreliaControllerManager.Instance;
            _gazeRayHandler = _attachedControllerHandler.GazeRayHandler;

            // Mathf.Log returns a float, and the cast truncates it to an integer layer index.
            _cadModelLayerValue = (int)Mathf.Log(_cadModelLayer.value, 2);
            _ignoreTransitioningLayerValue = (int)Mathf.Log(_ignoreTransitioningLayer.value, 2);

            // Runs last so the start-inactive setting applies after the singletons and the
            // tracking point exist.
            SetActiveState(_grabBehaviourStartsActive);

            IsGrabSnapToggleOn = false;
        }

        #endregion
    }
}
