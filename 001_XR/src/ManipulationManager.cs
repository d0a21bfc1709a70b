/*
 * Tracks which CAD component the controller pointer is over, highlights it with bounding boxes,
 * and on a trigger press wraps it (or its whole group) in a manipulation box built by
 * ManipulationHandler. In component mode a per-frame coroutine, MonitorSelection, picks the
 * candidate and attaches the trigger and touchpad handlers. In root mode the layout's root model
 * is boxed at once. When this user is the presenter, box changes are sent out through the
 * manipulation action listener. The Networked methods replay them on other clients, queuing
 * requests in dictionaries that the ProcessRequests coroutine drains once late-join loading
 * allows. Undo/redo and layout-unload subscriptions are guarded by a flag, so attaching and
 * removing can be repeated safely, provided the box mode has not changed in between.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Tallafen.Guides;
using Solrelia.OpenXR;
using UnityEngine;
using Solrelia.ModelManipulation;
using Solrelia.SwapComponent;
using XR.External;
using XR.MultiUserClient;
using XR.ProductionLayout;
using XR.ProductionLayout.ComponentManipulationAnalysis;
using XR.ProductStructure;
using XR.SwapMaterial;
using XR.UndoRedo;

/// <summary>
/// Instance is assigned in Awake, so if several of these exist the one whose Awake ran last is the
/// one Instance refers to.
/// </summary>
public class ManipulationManager : MonoBehaviour, IManipulationActionHandler
{
	/// <summary>
	/// ComponentManipulation polls the pointer and lets the user pick parts. RootManipulation boxes
	/// the layout's root model straight away and does no picking.
	/// </summary>
	public enum ManipulationBoxMode
	{
		ComponentManipulation = 0,
		RootManipulation = 1,
	}

    /// <summary>
    /// Assigned in Awake and not cleared in OnDestroy.
    /// </summary>
    public static ManipulationManager Instance { get; private set; }

    /// <summary>
    /// Builds and disables the actual box. This class only decides what goes into it and when.
    /// </summary>
    [SerializeField] private ManipulationHandler _manipulationHandler;
    [SerializeField] private SectionBoxUpdater _sectionBoxUpdater;
    /// <summary>
    /// Passed to DisableManipulationBox on most resets. The handler's transform is also re-parented
    /// here when presenter rights are lost.
    /// </summary>
    [SerializeField] private Transform _defaultParentTransform;

    [Header("Controller Tooltip Messages")]
    [SerializeField] ControllerTooltipMessage _manipulationBoxTriggerTooltipLayouts;
    /// <summary>
    /// Shown on the right trigger when the whole model is boxed through
    /// ToggleManipulationVisibility on the presenting side.
    /// </summary>
    [SerializeField] ControllerTooltipMessage _manipulationBoxTriggerTooltipSingleModel;
    /// <summary>
    /// Shown on the directional input only when SetOverlayState reports that rotation is available.
    /// </summary>
    [SerializeField] ControllerTooltipMessage _manipulationBoxDirectionalInputTooltip;

    [Header("Bounding Box Materials")]
    [SerializeField] private Material _boxHierarchyMaterial;
    /// <summary>
    /// Used for a non-scenery candidate whose layout data marks it as locked.
    /// </summary>
    [SerializeField] private Material _boxLockedMaterial;
    /// <summary>
    /// Used for a free, non-scenery candidate that is not already in the box.
    /// </summary>
    [SerializeField] private Material _boxMoveMaterial;

    public SectionBoxUpdater SectionBoxUpdater
    {
        get => _sectionBoxUpdater;
    }

    public ManipulationHandler ManipulationHandler { get => _manipulationHandler; }

    private GestureManager _gestureManager;
    private ComponentManager _compManager;

    /// <summary>
    /// Handle of the running MonitorSelection, kept so a restart can stop the old loop first and
    /// only one loop polls at a time.
    /// </summary>
    private Coroutine _monitorSelectionCoroutine;
    /// <summary>
    /// Instances left behind while climbing the hierarchy with the touchpad. Popping walks back
    /// down to the part that was first hovered.
    /// </summary>
    private readonly Stack<ComponentInstance> _sceneryStack = new Stack<ComponentInstance>();
    /// <summary>
    /// For each climbed hierarchy level, the child instances whose boxes were shown on the climb,
    /// so they can be hidden again on descent or when focus moves.
    /// </summary>
    private readonly Dictionary<ComponentInstance, ComponentInstance[]> _assemblyNodes = new Dictionary<ComponentInstance, ComponentInstance[]>();
    /// <summary>
    /// Multi-selected instances. Their boxes stay visible when the pointer moves away.
    /// </summary>
    private readonly HashSet<ComponentInstance> _selectedInstances = new HashSet<ComponentInstance>();
    /// <summary>
    /// Game object of the last boxed instance. UndoManagerRestore falls back to it when no
    /// candidate is hovered.
    /// </summary>
    private GameObject _selectedObject;
    /// <summary>
    /// Current box contents. ManipulateSpecifiedModel compares against it to ignore repeat
    /// requests. EndEncapsulateModel nulls it.
    /// </summary>
    private IManipulatable[] _selectedManipulatables;
    /// <summary>
    /// Object under the pointer on the previous MonitorSelection frame. When it changes, highlights
    /// and grouping visibility are updated.
    /// </summary>
    private GameObject _focusedObject;
    /// <summary>
    /// True while the whole-model box from ToggleManipulationVisibility is on. While it is false,
    /// sectioning-plane moves are queued.
    /// </summary>
    private bool _active;
    /// <summary>
    /// Loop condition of MonitorSelection. Clearing it ends the loop on the coroutine's next pass.
    /// </summary>
    private bool _isMonitoring;
    private bool _manipulationOn;
    /// <summary>
    /// The setter raises OnManipulationStateChange on every assignment, even when the value does
    /// not change.
    /// </summary>
    public bool ManipulationOn
    {
        get => _manipulationOn;
        set
        {
            _manipulationOn = value;
            OnManipulationStateChange?.Invoke(_manipulationOn);
        }
    }

    public Action<bool> OnManipulationStateChange;

    NetworkClientMain _networkClientMain;

    /// <summary>
    /// Recomputed only in ToggleManipulation(true) and only when a ProductionLayoutManager exists.
    /// Otherwise it keeps its previous value.
    /// </summary>
    bool _canSplitComponents;
    /// <summary>
    /// The candidate under the pointer, or the hierarchy level reached by climbing. It is null when
    /// nothing grabbable is hovered.
    /// </summary>
    ComponentInstance _grabbedInstance;
    /// <summary>
    /// Upper bound for hierarchy climbing: the SceneryAssembly, or in split mode the outermost
    /// ComponentInstance above the hit object.
    /// </summary>
    GameObject _grabbedRoot = null;
    SceneryAssembly _topObject;
    /// <summary>
    /// Filled by the lock check in MonitorSelection. A non-null value makes PresenterStateChanged
    /// re-parent the handler.
    /// </summary>
    LayoutComponent _layoutData;
    /// <summary>
    /// True while PointerTriggerPressedHandler is attached to TriggerPressed. It prevents double
    /// subscription and tells the cleanup paths whether to detach.
    /// </summary>
    bool _hasEvents;
    /// <summary>
    /// Makes AttachActionSubscriptions and RemoveActionSubscriptions idempotent.
    /// </summary>
    bool _hasActionSubscriptions;
    /// <summary>
    /// Selects whether the touchpad goes to SelectMulti or SelectHierarchy. The same value must
    /// hold when detaching, or the handler that was attached stays attached.
    /// </summary>
    bool _isMultiSelect;
    /// <summary>
    /// True while a touch handler is attached and locomotion is switched off for hierarchy or multi
    /// selection.
    /// </summary>
    bool _isSceneryAssy;
    ControllerOverlayViewModel _pointerOverlayVM;
    GazeRayHandler _pointerRayHandler;
    bool _isPresenter;

    private const string CONTROLLER_OVERLAY_KEY = "ComponentManipulationBoxGrab";

    /// <summary>
    /// Set only while active. When it is null, nothing is broadcast to other clients.
    /// </summary>
    IManipulationActionListener _manipulationActionListener;
    bool _isActive;

    /// <summary>
    /// Pending remote box requests. The key is an instance id or group index, with -1 meaning the
    /// whole model. The value is true for a group. The dictionary is cleared before each add, so it
    /// normally holds one entry.
    /// </summary>
    Dictionary<int, bool> _delayedEncapsulateRequest = new Dictionary<int, bool>();
    /// <summary>
    /// Latest pending position per sectioning-plane index. A newer move of the same plane
    /// overwrites the older one.
    /// </summary>
    Dictionary<int, Vector3> _delayedSectioningRequests = new Dictionary<int, Vector3>();
    /// <summary>
    /// Ensures only one ProcessRequests coroutine drains the queues at a time.
    /// </summary>
    bool _isProcessingRequests = false;
    /// <summary>
    /// Set by NetworkedClearManipulationBox to stop the drain loops early. Reset when a new
    /// encapsulate request arrives.
    /// </summary>
    bool _clearRequests = false;
    /// <summary>
    /// Last remote box transform received while a box request is pending. It is applied to the next
    /// queued box that succeeds and then dropped.
    /// </summary>
    Vector3[] _networkedManipulationBoxVectors;

    ManipulationBoxMode _currentManipulationBoxMode;
    /// <summary>
    /// Mirrors whether a box is currently built. UndoManagerReset uses it to decide whether
    /// sectioning needs refreshing.
    /// </summary>
    bool _isManipulationBoxActive;

    public void SetActiveState(bool isActive)
    {
        _isActive = isActive;

        // The listener is fetched before the reset below. On deactivation it is already null, so
        // the reset sends no clear to other clients.
        if (_isActive)
            _manipulationActionListener = ApplicationManager.Instance.ManipulationActionListener;
        else
            _manipulationActionListener = null;

        // Drops any current box and focus whenever the active state changes.
        ManipulationManagerReset();
    }

    // Networked Functions

    public void NetworkedClearManipulationBox()
    {
        // Clears the local box. The broadcast inside the reset fires only for a presenter.
        ManipulationManagerReset();

        // Makes a running ProcessRequests leave its wait and drain loops instead of applying stale
        // requests.
        _clearRequests = true;

        _delayedEncapsulateRequest.Clear();
        _delayedSectioningRequests.Clear();
        _networkedManipulationBoxVectors = null;
    }

    /// <summary>
    /// Handles a remote box request. A newer request replaces all pending box and sectioning
    /// requests, so only the latest state is rebuilt.
    /// </summary>
    public void NetworkedEncapsulateModels(int index, bool grouped)
    {
        // Because both queues are emptied here, the single Add in each branch below can never hit
        // an existing key.
        if (_delayedEncapsulateRequest.Count != 0)
            _delayedEncapsulateRequest.Clear();

        if (_delayedSectioningRequests.Count != 0)
            _delayedSectioningRequests.Clear();

        _clearRequests = false;

        if (grouped)
        {
            // A grouped request waits while layout requests are unprocessed or late-join material
            // or component swaps are pending. A missing LayoutBehaviour or SwapComponentManager
            // counts as ready.
            if ((LayoutBehaviour.Instance != null && LayoutBehaviour.Instance.UnprocessedRequests) || !BaseSwapMaterialManager.Instance.NetworkedLateJoinProcessed ||
                (SwapComponentManager.Instance != null && !SwapComponentManager.Instance.NetworkedLateJoinProcessed))
            {
                _delayedEncapsulateRequest.Add(index, true);
                if (!_isProcessingRequests) StartCoroutine(ProcessRequests());
            }
            else
            {
                // The group may not exist yet on a late joiner. In that case the request is queued
                // and retried.
                IManipulatable[] collection = null;
                var grouping = GroupingManager.Instance.GetGroupedCollection(index);
                if (grouping != null)
                {
                    collection = new IManipulatable[grouping.Count];
                    for (int i = 0; i < grouping.Count; i++)
                    {
                        collection[i] = grouping[i].GetComponent<ComponentInstance>();
                    }

                    // Recalculates the size, disallows drop-to-floor and builds it as a client
                    // representation, so nothing is re-broadcast.
                    BeginEncapsulateModel(true, collection, false, true);
                    // Any transform cached for an earlier pending request no longer applies once
                    // the box is built directly.
                    _networkedManipulationBoxVectors = null;
                }
                else
                {
                    _delayedEncapsulateRequest.Add(index, true);
                    if (!_isProcessingRequests) StartCoroutine(ProcessRequests());
                    return;
                }                
            }
        }
        else
        {
            // With a layout loaded, the index is an instance id that must resolve to a component.
            // Unlike the grouped branch, a missing SwapComponentManager here also sends the
            // request to the queue.
            if (LayoutBehaviour.Instance != null)
            {
                var comp = BaseComponentManagerBase.Instance.GetComponentForInstance(index);

                if (comp != null && BaseSwapMaterialManager.Instance.NetworkedLateJoinProcessed && SwapComponentManager.Instance != null &&
                SwapComponentManager.Instance.NetworkedLateJoinProcessed)
                {
                    BeginEncapsulateModel(true, new IManipulatable[] { comp }, false, true);
                    _networkedManipulationBoxVectors = null;
                }                
                else
                {
                    _delayedEncapsulateRequest.Add(index, false);
                    if (!_isProcessingRequests) StartCoroutine(ProcessRequests());
                }
            }
            else if (MultiUserManager.Instance.IsLoading || !BaseSwapMaterialManager.Instance.NetworkedLateJoinProcessed)
            {
                // Without a layout the index is not used to find a component. The whole model is
                // boxed, and this only waits while the multi-user load or material late-join is
                // unfinished.
                Debug.LogError("Late Manip Box Request - Stored");

                _delayedEncapsulateRequest.Add(index, false);
                if (!_isProcessingRequests) StartCoroutine(ProcessRequests());
            }
            else
            {
                // Client-representation whole-model box: it skips broadcasting and tooltips, but
                // still refreshes the undo and unload subscriptions.
                ToggleManipulationVisibility(true, true);
                Debug.LogError("Late Manip Box Request - Processed");
            }
        }
    }

    /// <summary>
    /// Applies a remote sectioning-plane move, or queues it if the box it belongs to may not exist
    /// yet.
    /// </summary>
    public void NetworkedPositionSectioningPlane(int planeIndex, Vector3 position)
    {
        // Queued while a box request is pending, a drain is running, the whole-model box is off,
        // or the handler is mid-encapsulate. For example, plane 2 moved to A and then to B while
        // waiting ends up applying only B.
        if (_delayedEncapsulateRequest.Count != 0 || _isProcessingRequests || !_active || _manipulationHandler.ProcessingEncapsulate)
        {
            if (_delayedSectioningRequests.ContainsKey(planeIndex))
                _delayedSectioningRequests[planeIndex] = position;
            else
                _delayedSectioningRequests.Add(planeIndex, position);

            if (!_isProcessingRequests) StartCoroutine(ProcessRequests());
        }
        else
        {
            _manipulationHandler.NetworkedSectioningPlaneMovement(planeIndex, position);
        }
    }

    /// <summary>
    /// Caches a remote box transform only while a box request is still pending, so the queued
    /// rebuild can use it.
    /// </summary>
    public void NetworkedManipulationBoxTransform(Vector3[] transformVectors)
    {
        if (_delayedEncapsulateRequest.Count != 0)
        {
            // The buffer is allocated with the length of the first message and then reused for
            // later ones.
            if (_networkedManipulationBoxVectors == null)
                _networkedManipulationBoxVectors = new Vector3[transformVectors.Length];

            for (int i = 0; i < transformVectors.Length; i++)
            {
                _networkedManipulationBoxVectors[i] = transformVectors[i];
            }
        }

        // Sectioning is refreshed whether or not the transform was cached.
        _sectionBoxUpdater.UpdateSectioning();
    }

    /// <summary>
    /// Turns the whole-model box on or off. Null manipulatables leave the choice of contents to
    /// ManipulationHandler.
    /// </summary>
    public void ToggleManipulationVisibility(bool isActive, bool clientRepresentation = false)
    {
        if (isActive)
        {
            ManipulationOn = true;

            // Remote replays take this path, so they neither broadcast nor change the local
            // tooltip.
            if (clientRepresentation)
            {
                BeginEncapsulateModel(true, null, false, true);
            }
            else
            {
                // A locally requested whole-model box allows drop-to-floor.
                BeginEncapsulateModel(true, null, true);

                // -1 with grouped false tells other clients to box the whole model.
                if (_manipulationActionListener != null && BaseNetworkClientMain.Instance.IsPresenter)
                    _manipulationActionListener.EncapsulateModels(-1, false);

                ControllerTooltipsManager.Instance.SetControllerTooltipMessage(ControllerHandedness.Right,
                ControllerTooltipsManager.ControllerTooltipType.Trigger, _manipulationBoxTriggerTooltipSingleModel, false);
            }

            // Removing before attaching re-registers the handlers under the current mode.
            RemoveActionSubscriptions();
            AttachActionSubscriptions();
        }
        else
        {
            // Called without a parent, so the handler's own default parenting applies.
            EndEncapsulateModel();

            RemoveActionSubscriptions();
            
            _selectedObject = null;

            // Only the presenter tells other clients to clear.
            if (_manipulationActionListener != null && BaseNetworkClientMain.Instance.IsPresenter)
                _manipulationActionListener.ClearManipulationBox();

            ControllerTooltipsManager.Instance.RestoreDefaultControllerTooltipMessage(ControllerHandedness.Right,
                ControllerTooltipsManager.ControllerTooltipType.Trigger);
        }

        // Set after the box work, so _active still holds the previous state during it.
        _active = isActive;
    }

    /// <summary>
    /// Starts or stops the component or root manipulation flow. Stopping relies on MonitorSelection
    /// seeing _isMonitoring false and doing its own highlight cleanup on its next pass.
    /// </summary>
    public void ToggleManipulation(bool isActive)
    {
        // Setting this false ends the MonitorSelection do-while after its current frame.
        _isMonitoring = isActive;

        if (!_isMonitoring)
        {
            ManipulationOn = false;
        }

        if (isActive)
        {
            _pointerOverlayVM.SetOverlayDataSet(CONTROLLER_OVERLAY_KEY, false, false);

            ControllerTooltipsManager.Instance.SetControllerTooltipMessage(ControllerHandedness.Right,
                ControllerTooltipsManager.ControllerTooltipType.Trigger, _manipulationBoxTriggerTooltipLayouts, false);
        }
        
        // The stop path: drop the box, the subscriptions, the trigger handler and any grouping
        // highlight of the focused object, then clear other clients.
        if (!_isMonitoring)
        {
            EndEncapsulateModel(_defaultParentTransform);

            RemoveActionSubscriptions();

            if (_hasEvents)
            {
                _gestureManager.PrimaryControllerGestureHandler.TriggerPressed -= PointerTriggerPressedHandler;
                _hasEvents = false;
            }

            // The grouping shown on hover is hidden here, because the monitor loop's exit cleanup
            // does not touch grouping visibility.
            if (_focusedObject != null)
            {
                var gCom = _focusedObject.GetComponentInParent<GroupedComponent>();
                if (gCom != null)
                {
                    GroupingManager.Instance.SetGroupingVisibility(gCom.GroupedIndex, false);
                }
            }

            _selectedObject = null;

            if (_manipulationActionListener != null && BaseNetworkClientMain.Instance.IsPresenter)
                _manipulationActionListener.ClearManipulationBox();

            return;
        }

        if (ProductionLayoutManager.Instance != null)
        {
            // Splitting into sub-parts is allowed only while authoring and when the user
            // preference does not prevent it.
            _canSplitComponents = ProductionLayoutManager.Instance.IsAuthoring && !PreferenceManager.Instance.PreventComponentSplit;
        }
        if (_compManager == null)
        {
            _compManager = BaseComponentManagerBase.Instance;
        }

        RemoveActionSubscriptions();
        AttachActionSubscriptions();

        // Component mode restarts the selection loop. Root mode boxes the root model immediately.
        switch (_currentManipulationBoxMode)
        {
            case ManipulationBoxMode.ComponentManipulation:
                if (_monitorSelectionCoroutine != null) StopCoroutine(_monitorSelectionCoroutine);
                _monitorSelectionCoroutine = StartCoroutine(MonitorSelection());
                break;
            case ManipulationBoxMode.RootManipulation:
                EncapsulateDesignReview();
                break;
        }
    }

    /// <summary>
    /// Boxes a given manipulatable on request. A repeat of an item already in the box returns with
    /// a null failure message. A refusal from TryEncapsulateModel, such as a locked component,
    /// comes back in failureReasonMessage.
    /// </summary>
    public void ManipulateSpecifiedModel(IManipulatable manipulatable, IConstrainable constrainable, out Tuple<string, string> failureReasonMessage, bool dropToFloorAvailable = false)
    {
        if (_compManager == null)
        {
            _compManager = BaseComponentManagerBase.Instance;
        }

        // The comparison is on the interface type, so it matches by reference.
        if (_selectedManipulatables != null)
        {
            for (int i = 0; i < _selectedManipulatables.Length; i++)
            {
                if (_selectedManipulatables[i] == manipulatable)
                {
                    failureReasonMessage = null;
                    return; // manipulatable is already focused ignore request
                }
            }
        }

        // The value is always passed as a plain bool, so the scenery-based drop-to-floor default
        // in TryEncapsulateModel never applies here. The default is false.
        if (!TryEncapsulateModel(manipulatable, out failureReasonMessage, constrainable, dropToFloorAvailable))
            return;

        AttachActionSubscriptions();
    }

    public void ForceManipulationReset()
    {
        this.ManipulationManagerReset();
    }

    /// <summary>
    /// Shows rotate hints when available. Passing false updates only the overlay and leaves the
    /// touchpad state and tooltip as they were.
    /// </summary>
    public void SetOverlayState(bool rotateAvailable)
    {
        _pointerOverlayVM.SetOverlayDataSet(CONTROLLER_OVERLAY_KEY, rotateAvailable, false);

        if (rotateAvailable)
        {
            _pointerOverlayVM.SetTouchpadState(true);

            ControllerTooltipsManager.Instance.SetControllerTooltipMessage(ControllerHandedness.Right,
                ControllerTooltipsManager.ControllerTooltipType.DirectionalInput, _manipulationBoxDirectionalInputTooltip, false);
        }
    }

    // Preset Functions

    public void EncapsulateDesignReview()
    {
        // Switches to root mode and stops hover monitoring. The running loop exits on its next
        // pass.
        _currentManipulationBoxMode = ManipulationBoxMode.RootManipulation;
        _isMonitoring = false;

        // The root model is expected to have a SceneryAssembly at or above it. Its transform
        // becomes the parent argument of EnsureComponentInstance.
        var model = ProductionLayoutManager.Instance.RootModel;
        var assembly = model.GetComponentInParent<SceneryAssembly>().transform;
        Transform go = null;
        go = model;

        _grabbedInstance = go.GetComponent<ComponentInstance>();

        // A ComponentInstance created here for the root always gets instance id 0.
        if (!_grabbedInstance)
        {
            _grabbedInstance = BaseComponentInstance.EnsureComponentInstance(go.gameObject, assembly);
            _grabbedInstance.AssignInstanceId(0);
        }

        // Drop-to-floor is not offered for the root model.
        IManipulatable[] collection = new IManipulatable[] { _grabbedInstance };
        BeginEncapsulateModel(true, collection, false);

        _selectedObject = _grabbedInstance.gameObject;
        _selectedManipulatables = collection;

        // The root instance id is sent as a non-grouped request, so other clients look it up by
        // id.
        if (_manipulationActionListener != null && BaseNetworkClientMain.Instance.IsPresenter)
            _manipulationActionListener.EncapsulateModels(_grabbedInstance.InstanceId, false);

        // A root box needs no picking, so the trigger handler is removed.
        if (_hasEvents)
        {
            _gestureManager.PrimaryControllerGestureHandler.TriggerPressed -= PointerTriggerPressedHandler;
            _hasEvents = false;
        }
    }

    public void IfManipulatingDisableManipulation(IManipulatable manipulatable)
    {
        // Ends the box only when the handler reports this manipulatable as its active object.
        // Otherwise the call does nothing.
        if (_manipulationHandler.DetermineActiveObject(manipulatable))
        {
            EndEncapsulateModel(_defaultParentTransform);

            if (_manipulationActionListener != null && BaseNetworkClientMain.Instance.IsPresenter)
                _manipulationActionListener.ClearManipulationBox();
        }
    }

    public void ChangeManipulationBoxMode(ManipulationBoxMode manipulationMode, bool activateManipulationLogic = true)
    {
        // Clears the current box and focus before leaving the old mode.
        ManipulationManagerReset();
        // Leaving component mode stops the monitor loop. Root mode has no loop to stop.
        switch (_currentManipulationBoxMode)
        {
            case ManipulationBoxMode.ComponentManipulation:
                _isMonitoring = false;
                break;
            case ManipulationBoxMode.RootManipulation:
                break;
        }

        // Subscriptions are removed before the mode changes, because the mode decides which undo
        // handlers are removed. Switching first would leave the undo/redo reset handlers attached.
        RemoveActionSubscriptions();

        _currentManipulationBoxMode = manipulationMode;
        switch (_currentManipulationBoxMode)
        {
            case ManipulationBoxMode.ComponentManipulation:
                if (activateManipulationLogic)
                    ToggleManipulation(true);
                break;
            case ManipulationBoxMode.RootManipulation:
                if (activateManipulationLogic)
                    EncapsulateDesignReview();
                break;
        }

        // ToggleManipulation has usually attached already. The flag makes this call a no-op in
        // that case.
        if(activateManipulationLogic)
            AttachActionSubscriptions();
    }

    /// <summary>
    /// Clears both overlay hints and gives the touchpad back to locomotion.
    /// </summary>
    public void EnableNavigation()
    {
        _pointerOverlayVM.SetUpperState(false);
        _pointerOverlayVM.SetLowerState(false);
        _gestureManager.SetNavigationEnabled(true);
    }

    // Utility Functions

    private void PresenterStateChanged(bool value)
    {
        // Any box is dropped on every presenter change, whether it is gained or lost.
        EndEncapsulateModel();

        if (_active || _isMonitoring)
        {
            if (!value)
            {
                if (_isMonitoring) // = moderator take away perms during monitor 
                {
                    RemoveActionSubscriptions();
                    _isMonitoring = false;
                }

                // Re-parented only if a lock check has run, since _layoutData is filled there.
                if (_layoutData != null)
                    _manipulationHandler.transform.SetParent(_defaultParentTransform, false);

                if (_hasEvents)
                {
                    _gestureManager.PrimaryControllerGestureHandler.TriggerPressed -= PointerTriggerPressedHandler;
                    _hasEvents = false;
                }
            }
        }

        // Gaining presenter rights only records the flag. Monitoring is not restarted here.
        _isPresenter = value;
    }

    /// <summary>
    /// Per-frame selection loop. It finds the CAD object under the pointer, picks the component
    /// that would be grabbed, shows its box and attaches the trigger and touch handlers. It hides
    /// everything again when focus moves or monitoring ends.
    /// </summary>
    private IEnumerator MonitorSelection()
    {
        bool isScenery = false;

        // Only objects on this layer can become candidates.
        int cadLayer = LayerMask.NameToLayer("CADModel");

        // A do-while, so the loop makes one pass even if monitoring was already stopped when the
        // coroutine started.
        do
        {
            GameObject newObject = null;

            // While the trigger is held, a guide exists or the handler has locomotion disabled, no
            // pass runs and the current selection stays frozen.
            if (!_gestureManager.PrimaryControllerGestureHandler.TriggerHeld &&
                GuidesManager.Instance == null && !_manipulationHandler.NavigationDisabled)
            {
                // A pointer over UI counts as hovering nothing.
                if (_pointerRayHandler.IsOnUI)
                {
                    newObject = null;
                }
                else
                {
                    newObject = _pointerRayHandler.FocusedObject;
                }

                if (newObject != null && newObject.layer != cadLayer)
                    newObject = null;

                // On a focus change, the previous candidate's box is hidden unless it is
                // multi-selected, and any climbed hierarchy is unwound.
                if (newObject != _focusedObject && _grabbedInstance != null)
                {
                    if (!_selectedInstances.Contains(_grabbedInstance))
                        _grabbedInstance.HideBoundingBox();

                    // Each pass hides the children shown for the current level, then pops one
                    // level and hides it. The loop ends back at the part that was first hovered.
                    while (_sceneryStack.Count > 0)
                    {
                        if (_assemblyNodes.ContainsKey(_grabbedInstance))
                        {
                            foreach (var item in _assemblyNodes[_grabbedInstance])
                            {
                                item.HideBoundingBox();
                            }
                        }

                        _grabbedInstance = _sceneryStack.Pop();
                        _grabbedInstance.HideBoundingBox();
                    }

                    // Also clears entries for levels that were not unwound, so stale child lists
                    // cannot survive.
                    _assemblyNodes.Clear();
                }

                if (newObject != null)
                {
                    // Candidate selection runs only when focus changes. isScenery is declared
                    // outside the loop so its value carries over while the pointer stays on the
                    // same object.
                    if (newObject != _focusedObject)
                    {
                        _grabbedRoot = null;

                        if (!(ComponentManipulationAnalysisManager.Instance != null && ComponentManipulationAnalysisManager.Instance.InCMAMode)) // Normal SOP mode
                        {
                            // Inside a scenery assembly, the hit object itself becomes the
                            // candidate and the assembly becomes the upper bound for climbing.
                            _topObject = newObject.GetComponentInParent<SceneryAssembly>();

                            if (_topObject != null)
                            {
                                isScenery = true;
                                _sceneryStack.Clear();

                                _grabbedRoot = _topObject.gameObject;
                                _grabbedInstance = BaseComponentInstance.EnsureComponentInstance(newObject, _topObject.transform);
                            }
                            else if (_canSplitComponents)
                            {
                                // Split mode walks every ancestor. firstInstance ends at the
                                // nearest ComponentInstance and _grabbedRoot at the outermost one.
                                Transform t = newObject.transform;
                                Transform firstInstance = null;
                                while (t != null)
                                {
                                    if (t.GetComponent<ComponentInstance>() != null)
                                    {
                                        if (firstInstance == null)
                                        {
                                            firstInstance = t;
                                        }
                                        _grabbedRoot = t.gameObject;
                                    }

                                    t = t.parent;
                                }

                                // Without any ComponentInstance above the hit object, nothing is
                                // grabbable.
                                if (_grabbedRoot != null)
                                {
                                    // Counts CAD-layer MeshRenderers under the nearest instance.
                                    // For example, a count of 1 grabs that instance whole, while a
                                    // count of 3 creates an instance on the hit mesh alone.
                                    int meshCount = 0;
                                    foreach (var meshRenderer in firstInstance.GetComponentsInChildren<MeshRenderer>())
                                    {
                                        if (meshRenderer.gameObject.layer == cadLayer)
                                            meshCount += 1;
                                    }
                                    if (meshCount == 1)
                                    {
                                        _grabbedInstance = firstInstance.GetComponent<ComponentInstance>();
                                    }
                                    else
                                    {
                                        _grabbedInstance = BaseComponentInstance.EnsureComponentInstance(newObject, _grabbedRoot.transform);
                                    }

                                    // Split candidates are treated like scenery, so the touchpad
                                    // can climb towards _grabbedRoot.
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
                                // Default mode grabs the nearest ComponentInstance and shows its
                                // group's grouping while it is hovered.
                                isScenery = false;
                                _grabbedInstance = newObject.GetComponentInParent<ComponentInstance>();

                                if (_grabbedInstance != null)
                                {
                                    var gCom = _grabbedInstance.GetComponentInParent<GroupedComponent>();
                                    if (gCom != null)
                                    {
                                        GroupingManager.Instance.SetGroupingVisibility(gCom.GroupedIndex, true);
                                    }
                                }
                            }
                        }
                        else // prevent logic from continuing, skip to component manipulation analysis manager
                        {
                            // In analysis mode, only analysis targets marked grabbable can be
                            // picked, and hierarchy climbing is off.
                            var analysisTarget = newObject.GetComponentInParent<AnalysisTargetComponent>();
                            if (analysisTarget != null && analysisTarget.CanBeGrabbed)
                            {
                                isScenery = false;
                                _grabbedInstance = newObject.GetComponentInParent<ComponentInstance>();
                            }
                            else
                            {
                                _grabbedInstance = null;
                            }
                        }

                        if (_grabbedInstance != null)
                        {
                            // A locked candidate gets a tooltip naming its layout type. Only
                            // non-scenery candidates also get the locked box.
                            if (LayoutHelpers.DetermineComponentLockedStatus(_grabbedInstance, BaseComponentManagerBase.Instance, out _layoutData))
                            {
                                ApplicationManager.Instance.PointerTooltip.ShowTooltip(GazeRayTooltipHandler.GazeRayTooltipType.Close, _layoutData.Type.ToString(), true);
                                if (!isScenery)
                                    _grabbedInstance.ShowBoundingBox(_boxLockedMaterial);
                            }
                            else
                            {
                                // A candidate already in the box gets no hover box. Scenery hover
                                // boxes can be hidden by an application setting.
                                if (!_manipulationHandler.DetermineActiveObject(_grabbedInstance))
                                {
                                    if (!isScenery)
                                        _grabbedInstance.ShowBoundingBox(_boxMoveMaterial);
                                    else if (!ApplicationManager.Instance.IsHideSceneryBounds)
                                        _grabbedInstance.ShowBoundingBox(_boxHierarchyMaterial);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // With nothing under the pointer, the scenery touch handling is released
                    // further down.
                    isScenery = false;
                    _grabbedInstance = null;
                }

                // The trigger handler is attached only for a candidate not already in the box, and
                // removed when there is no candidate. A locked candidate still gets it, and
                // TryEncapsulateModel rejects it on press.
                if (_grabbedInstance != null)
                {
                    if (!_hasEvents)
                    {
                        if (!_manipulationHandler.DetermineActiveObject(_grabbedInstance))
                        {
                            _gestureManager.PrimaryControllerGestureHandler.TriggerPressed += PointerTriggerPressedHandler;
                            _hasEvents = true;
                        }
                    }
                }
                else
                {
                    if (_hasEvents)
                    {
                        _gestureManager.PrimaryControllerGestureHandler.TriggerPressed -= PointerTriggerPressedHandler;
                        _hasEvents = false;
                    }
                }

                // The old object's grouping is hidden only when the new object lies outside that
                // group.
                if (newObject != _focusedObject)
                {
                    if (_focusedObject != null)
                    {
                        var gCom = _focusedObject.GetComponentInParent<GroupedComponent>();
                        var newGCom = null as GroupedComponent;
                        if (newObject != null)
                        {
                            newGCom = newObject.GetComponentInParent<GroupedComponent>();
                        }
                        if (gCom != null && (gCom != newGCom))
                        {
                            // Parsed as (new group present and index differs) or no new group. For
                            // example, two GroupedComponents sharing index 4 keep the grouping
                            // visible.
                            if (newGCom != null && gCom.GroupedIndex != newGCom.GroupedIndex || newGCom == null)
                            {
                                GroupingManager.Instance.SetGroupingVisibility(gCom.GroupedIndex, false);
                            }
                        }
                    }
                    _focusedObject = newObject;
                }

                // Entering scenery hands the touchpad from locomotion to hierarchy or multi
                // selection and shows the upper hint.
                if (isScenery && !_isSceneryAssy)
                {
                    _isSceneryAssy = true;
                    _gestureManager.SetNavigationEnabled(false);

                    // The handler chosen here must match the one removed later, because both read
                    // the same flag.
                    if (_isMultiSelect)
                        _gestureManager.PrimaryControllerGestureHandler.TouchPressed += SelectMulti;
                    else
                        _gestureManager.PrimaryControllerGestureHandler.TouchPressed += SelectHierarchy;

                    _pointerOverlayVM.SetUpperState(true);
                }
                else if (!isScenery && _isSceneryAssy)
                {
                    // Leaving scenery detaches the touch handler and restores locomotion.
                    _isSceneryAssy = false;

                    if (_isMultiSelect)
                        _gestureManager.PrimaryControllerGestureHandler.TouchPressed -= SelectMulti;
                    else
                        _gestureManager.PrimaryControllerGestureHandler.TouchPressed -= SelectHierarchy;

                    EnableNavigation();
                }
            }

            // Waits one frame per pass.
            yield return null;

        } while (_isMonitoring);

        // Exit cleanup mirrors the focus-change unwinding, so no hover or hierarchy boxes stay
        // visible after monitoring stops.
        if( _focusedObject != null)
        {
            if (_grabbedInstance != null )
            {
                if (!_selectedInstances.Contains(_grabbedInstance))
                    _grabbedInstance.HideBoundingBox();

                while (_sceneryStack.Count > 0)
                {
                    if (_assemblyNodes.ContainsKey(_grabbedInstance))
                    {
                        foreach (var item in _assemblyNodes[_grabbedInstance])
                        {
                            item.HideBoundingBox();
                        }
                    }

                    _grabbedInstance = _sceneryStack.Pop();
                    _grabbedInstance.HideBoundingBox();
                }

                _assemblyNodes.Clear();
            }

            _focusedObject = null;
        }

        // Handlers attached during monitoring are released so presses no longer reach this class.
        if (_hasEvents)
        {
            _gestureManager.PrimaryControllerGestureHandler.TriggerPressed -= PointerTriggerPressedHandler;
            _hasEvents = false;
        }
        if (_isSceneryAssy)
        {
            _isSceneryAssy = false;

            if (_isMultiSelect)
                _gestureManager.PrimaryControllerGestureHandler.TouchPressed -= SelectMulti;
            else
                _gestureManager.PrimaryControllerGestureHandler.TouchPressed -= SelectHierarchy;
        }
        // Runs even when no scenery handler was attached, so locomotion always ends up enabled.
        EnableNavigation();
    }

    private void PointerTriggerPressedHandler()
    {
        // A press while pointing at UI is ignored.
        if (_pointerRayHandler.IsOnUI)
            return;
        
        // On failure the handler stays attached, so a later press can retry once the component is
        // unlocked.
        if (!TryEncapsulateModel(_grabbedInstance, out _))
            return;

        // After a successful box, further presses are ignored until MonitorSelection re-attaches
        // for a candidate that is not boxed.
        _gestureManager.PrimaryControllerGestureHandler.TriggerPressed -= PointerTriggerPressedHandler;
        _hasEvents = false;
    }

    /// <summary>
    /// Boxes a component, or its whole group, unless something is locked. Returns false with a
    /// title and message pair on refusal, and true after building the box and broadcasting it.
    /// </summary>
    private bool TryEncapsulateModel(IManipulatable manipulatable, out Tuple<string, string> failureReasonMessage, IConstrainable constrainable = null, bool? dropToFloorAvailable = null)
    {
        failureReasonMessage = null;

        // The manipulatable is expected to be a ComponentInstance, because it is dereferenced
        // without a check.
        ComponentInstance grabbedInstance = manipulatable as ComponentInstance;
        bool sceneryAssy = grabbedInstance.GetComponentInParent<SceneryAssembly>() != null;

        IManipulatable[] collection = null;

        // Grouped parts are boxed together, so one locked member refuses the whole group.
        var grouping = grabbedInstance.GetComponentInParent<GroupedComponent>();
        if (grouping != null)
        {
            List<GroupedComponent> groups = GroupingManager.Instance.GetGroupedCollection(grouping.GroupedIndex);

            foreach (var component in groups)
            {
                // When the preference is set, the unlock prompt is offered for the grabbed
                // instance rather than for the locked member.
                if (_compManager.GetLayoutData(component.gameObject).Type == ComponentType.Locked)
                {
                    if (PreferenceManager.Instance.UnlockComponentQuestionPrompt)
                    {
                        BaseUnlockPromptQuestionManager.Instance.ShowPrompt(grabbedInstance);
                    }
                    failureReasonMessage = new Tuple<string, string>("Manipulation Error", "Selected Component is part of a locked grouping");
                    return false;
                }
            }

            // Group members keep their existing ids. Only the ungrouped path assigns one.
            collection = new IManipulatable[groups.Count];

            for (int i = 0; i < groups.Count; i++)
            {
                collection[i] = groups[i].GetComponent<ComponentInstance>();
            }
        }
        else
        {
            // For an ungrouped part the locked check uses the layout data of this part.
            var layoutData = _compManager.GetLayoutData(grabbedInstance.gameObject);
            if (layoutData != null && layoutData.Type == ComponentType.Locked)
            {
                if (PreferenceManager.Instance.UnlockComponentQuestionPrompt)
                {
                    BaseUnlockPromptQuestionManager.Instance.ShowPrompt(grabbedInstance);
                }
                failureReasonMessage = new Tuple<string, string>("Manipulation Error", "Selected Component is locked");
                return false;
            }

            // The id is assigned before broadcasting, so other clients receive a resolvable id.
            grabbedInstance.AssignInstanceId();
            collection = new IManipulatable[] { grabbedInstance };
        }

        // Without an explicit value, drop-to-floor is allowed only outside scenery assemblies. For
        // example, a part under a SceneryAssembly with a null argument gives false.
        BeginEncapsulateModel(true, collection, dropToFloorAvailable.HasValue ? dropToFloorAvailable.Value : !sceneryAssy, false, null, constrainable);

        _selectedObject = grabbedInstance.gameObject;
        _selectedManipulatables = collection;

        // Groups are sent by group index with grouped true, and single parts by instance id.
        if (_manipulationActionListener != null && BaseNetworkClientMain.Instance.IsPresenter)
        {
            if (grouping != null)
                _manipulationActionListener.EncapsulateModels(grouping.GroupedIndex, true);
            else
                _manipulationActionListener.EncapsulateModels(grabbedInstance.InstanceId, false);
        }

        return true;
    }

    private void UndoManagerReset()
    {
        // Component mode drops the box on undo or redo. Root mode rebuilds the root box only if
        // the handler reports a change.
        if(_currentManipulationBoxMode != ManipulationBoxMode.RootManipulation)
            ManipulationManagerReset();
        else if (_manipulationHandler.HasRootManipulationBoxChanged())
            EncapsulateDesignReview();

        // After a component-mode reset the box is inactive, so only a rebuilt root box refreshes
        // sectioning here.
        if (_isManipulationBoxActive)
            _sectionBoxUpdater.UpdateSectioning();
    }

    private void UndoManagerRestore()
    {
        // Root mode: a possible rebuild, then ToggleManipulation(true), which calls
        // EncapsulateDesignReview again.
        if (_currentManipulationBoxMode == ManipulationBoxMode.RootManipulation)
        {
            UndoManagerReset();

            ToggleManipulation(true); // Current ManipulationBoxMode is RootMode
            return;
        }

        // With a layout, the hovered candidate takes priority over the last boxed object. The
        // result of the attempt is discarded.
        if (ProductionLayoutManager.Instance != null)
        {
            // Falls back to the selected object when hovering has cleared _grabbedInstance;
            // nothing is restored when neither is set.
            if (_grabbedInstance == null && _selectedObject == null)
                return;

            var comp = _grabbedInstance != null ? _grabbedInstance : _selectedObject.GetComponent<ComponentInstance>();

            TryEncapsulateModel(comp, out _);
        }
        else
        {
            // Without a layout the handler re-encapsulates on its own, with no manipulatables and
            // drop-to-floor allowed.
            _manipulationHandler.EncapsulateModel(false, null, true);
        }
    }

    private void ManipulationManagerReset()
    {
        // Nulling focus and candidate below makes the next MonitorSelection pass treat the pointer
        // target as new.
        EndEncapsulateModel(_defaultParentTransform);

        _focusedObject = null;
        _grabbedInstance = null;
        _grabbedRoot = null;

        // SetManipulationBoxActiveState has already set this to false, so listeners receive false
        // twice.
        ManipulationOn = false;

        // Only the presenter tells other clients to clear.
        if (_manipulationActionListener != null && BaseNetworkClientMain.Instance.IsPresenter)
            _manipulationActionListener.ClearManipulationBox();
    }

    private void ManipulationManagerEnd()
    {
        // Runs on layout unload: stops monitoring, then clears all box state.
        ToggleManipulation(false);
        ManipulationManagerReset();
    }

    private void SelectHierarchy()
    {
        // Ignored while the grip is held or a guide exists.
        if (_gestureManager.PrimaryControllerGestureHandler.GripHeld || GuidesManager.Instance != null)
            return;

        Vector2 touchpadValue = _gestureManager.PrimaryControllerGestureHandler.TouchPadValue;

        // y above 0.1 climbs and y below 0.1 descends. For example, 0.05 descends and exactly 0.1
        // does nothing.
        if (touchpadValue.y > 0.1f)
        {
            // No climbing is possible once the candidate is the root.
            if (_grabbedInstance.gameObject != _grabbedRoot)
            {
                List<ComponentInstance> children = new List<ComponentInstance>();
                Transform t = _grabbedInstance.transform;

                // Climbs one ancestor at a time until a level adds at least one newly highlighted
                // CAD renderer.
                do
                {
                    t = t.parent;

                    // The level directly under the scenery root is taken as the top level, even if
                    // it adds no children.
                    if ((t.parent.gameObject.GetComponent<SceneryAssembly>() && t.parent.gameObject == _grabbedRoot))
                    {
                        break;
                    }

                    // Reaching the split-mode root means no higher level exists, so the upper hint
                    // is turned off and nothing changes.
                    if (t.gameObject == _grabbedRoot)
                    {
                        _pointerOverlayVM.SetUpperState(false);
                        return;
                    }

                    int cadLayer = LayerMask.NameToLayer("CADModel");

                    var childrenToAdd = t.GetComponentsInChildren<Renderer>();

                    for (int i = 0; i < childrenToAdd.Length; i++)
                    {
                        // Bounding-box helper renderers are skipped so they do not count as parts.
                        if (childrenToAdd[i].gameObject.layer == cadLayer && childrenToAdd[i].name != "<BoundingBox>")
                        {
                            var comp = BaseComponentInstance.EnsureComponentInstance(childrenToAdd[i].gameObject, _grabbedRoot.transform);

                            // Renderers whose boxes are already showing do not count. For example,
                            // a parent whose only CAD mesh is the current part adds nothing, and
                            // climbing continues.
                            if (comp != null && !comp.IsBoundingBoxShowing)
                            {
                                comp.ShowBoundingBox(_boxHierarchyMaterial);
                                children.Add(comp);
                            }
                        }
                    }
                } while (children.Count == 0);

                // The current level is saved so descending can return to it.
                _sceneryStack.Push(_grabbedInstance);
                _grabbedInstance = BaseComponentInstance.EnsureComponentInstance(t.gameObject, _grabbedRoot.transform);
                _grabbedInstance.ShowBoundingBox(_boxHierarchyMaterial);

                // The children highlighted for this level are recorded so descent and focus change
                // can hide them.
                _assemblyNodes.Add(_grabbedInstance, children.ToArray());

                _pointerOverlayVM.SetLowerState(true);
            }
        }
        else if (touchpadValue.y < 0.1f)
        {
            // Descent hides the current level and its children and returns to the saved level. It
            // is only possible while the stack is non-empty.
            if (_sceneryStack.Count > 0)
            {
                foreach (var nodeComp in _assemblyNodes[_grabbedInstance])
                {
                    nodeComp.HideBoundingBox();
                }
                _grabbedInstance.HideBoundingBox();
                _assemblyNodes.Remove(_grabbedInstance);

                _grabbedInstance = _sceneryStack.Pop();
                _pointerOverlayVM.SetUpperState(true);
            }

            // The lower hint is shown only while a descent is possible.
            if (_sceneryStack.Count == 0)
            {
                _pointerOverlayVM.SetLowerState(false);
            }
        }
    }

    private void SelectMulti()
    {
        // Ignored while the grip is held.
        if (_gestureManager.PrimaryControllerGestureHandler.GripHeld)
            return;

        Vector2 touchpadValue = _gestureManager.PrimaryControllerGestureHandler.TouchPadValue;

        // Up toggles the hovered candidate in or out of the multi-selection.
        if (touchpadValue.y > 0.1f)
        {
            if (_grabbedInstance != null)
            {
                if (_selectedInstances.Contains(_grabbedInstance))
                {
                    _selectedInstances.Remove(_grabbedInstance);
                    if (_grabbedInstance.IsBoundingBoxShowing)
                    {
                        _grabbedInstance.HideBoundingBox();
                    }

                    // The lower hint stays on only while something is selected.
                    if (_selectedInstances.Count == 0)
                    {
                        _pointerOverlayVM.SetLowerState(false);
                    }
                }
                else
                {
                    if (!_grabbedInstance.IsBoundingBoxShowing)
                    {
                        _grabbedInstance.ShowBoundingBox(_boxHierarchyMaterial);
                    }

                    _selectedInstances.Add(_grabbedInstance);

                    _pointerOverlayVM.SetLowerState(true);
                }
            }
        }
        else if (touchpadValue.y < 0.1f)
        {
            // Down clears the whole multi-selection and hides every selected box.
            foreach (var item in _selectedInstances)
            {
                item.HideBoundingBox();
            }

            _selectedInstances.Clear();

            _pointerOverlayVM.SetLowerState(false);
        }
    }

    private void BeginEncapsulateModel(bool recalculateSize = false, IManipulatable[] manipulatables = null, bool dropToFloorAvailable = true,
        bool clientRepresentation = false, Vector3[] transformData = null, IConstrainable constrainable = null)
    {
        // The parameters go straight to the handler. This method adds only the state update below.
        _manipulationHandler.EncapsulateModel(recalculateSize, manipulatables, dropToFloorAvailable, clientRepresentation, transformData, constrainable);

        // Marks the box active, which also raises OnManipulationStateChange with true.
        SetManipulationBoxActiveState(true);
    }

    private void EndEncapsulateModel(Transform defaultParentTransform = null)
    {
        // A null parent leaves the parenting choice to DisableManipulationBox.
        _manipulationHandler.DisableManipulationBox(defaultParentTransform);

        // Cleared so ManipulateSpecifiedModel no longer treats earlier items as already boxed.
        _selectedManipulatables = null;

        SetManipulationBoxActiveState(false);
    }

    private void SetManipulationBoxActiveState(bool state)
    {
        // Keeps ManipulationOn and _isManipulationBoxActive in step.
        this.ManipulationOn = state;

        _isManipulationBoxActive = state;
    }

    /// <summary>
    /// Drains the queued remote box and sectioning requests every 0.5 seconds of real time until
    /// they succeed, time out or are cleared.
    /// </summary>
    IEnumerator ProcessRequests()
    {
        // A second start exits at once, so only one drain runs.
        if (_isProcessingRequests)
            yield break;
        else
            _isProcessingRequests = true;

        // The lists collect keys to remove after each pass, because a Dictionary cannot be changed
        // while foreach is enumerating it.
        List<int> processedEncapsulate = new List<int>();
        Dictionary<int, int> failedEncapsulateCounts = new Dictionary<int, int>();

        List<int> processedSectioning = new List<int>();
        Dictionary<int, int> failedSectioningCounts = new Dictionary<int, int>();

        // Parsed as (late-join work pending and not cleared and not active) or handler busy. A
        // busy handler keeps this waiting even after a clear.
        while (((LayoutBehaviour.Instance != null && LayoutBehaviour.Instance.UnprocessedRequests) || !BaseSwapMaterialManager.Instance.NetworkedLateJoinProcessed ||
            (SwapComponentManager.Instance != null && !SwapComponentManager.Instance.NetworkedLateJoinProcessed)) && !_clearRequests && !_active || _manipulationHandler.ProcessingEncapsulate)
        {
            yield return new WaitForSecondsRealtime(0.5f);
        }

        // Each pass retries every pending request. A clear ends the loop.
        while ((_delayedEncapsulateRequest.Count > 0 || _delayedSectioningRequests.Count > 0) && !_clearRequests)
        {
            yield return new WaitForSecondsRealtime(0.5f);

            if (_delayedEncapsulateRequest.Count > 0)
            {
                foreach (var request in _delayedEncapsulateRequest)
                {
                    bool failed = false;

                    // Grouped requests need the group to exist. The first successful box uses the
                    // cached transform and then drops it.
                    if (request.Value)
                    {
                        IManipulatable[] collection = null;
                        var grouping = GroupingManager.Instance.GetGroupedCollection(request.Key);
                        if (grouping != null)
                        {
                            collection = new IManipulatable[grouping.Count];
                            for (int i = 0; i < grouping.Count; i++)
                            {
                                collection[i] = grouping[i].GetComponent<ComponentInstance>();
                            }

                            BeginEncapsulateModel(true, collection, false, true, _networkedManipulationBoxVectors);
                            _networkedManipulationBoxVectors = null;
                            processedEncapsulate.Add(request.Key);
                        }
                        else
                        {
                            failed = true;
                        }
                    }
                    else if (request.Key >= 0)
                    {
                        // Non-negative non-grouped keys are instance ids that must resolve to a
                        // component.
                        var comp = BaseComponentManagerBase.Instance.GetComponentForInstance(request.Key);

                        if (comp != null)
                        {
                            BeginEncapsulateModel(true, new IManipulatable[] { comp }, false, true, _networkedManipulationBoxVectors);
                            _networkedManipulationBoxVectors = null;
                            processedEncapsulate.Add(request.Key);
                        }
                        else
                        {
                            failed = true;
                        }
                    }
                    else
                    {
                        // A negative key means the whole model, which waits while the multi-user
                        // load is still running.
                        if (MultiUserManager.Instance.IsLoading)
                        {
                            failed = true;
                        }
                        else
                        {
                            ToggleManipulationVisibility(true, true);
                            processedEncapsulate.Add(request.Key);

                            Debug.LogError("Late Manip Box Request - Processed");
                        }
                    }

                    // Failures are counted per key across passes.
                    if (failed)
                    {
                        if (failedEncapsulateCounts.ContainsKey(request.Key))
                            failedEncapsulateCounts[request.Key]++;
                        else
                            failedEncapsulateCounts.Add(request.Key, 1);
                    }
                }
            }

            // Sectioning is applied only once no box request is pending and the handler reports
            // setup complete. All queued planes are then applied together.
            if (_delayedEncapsulateRequest.Count == 0 && _delayedSectioningRequests.Count > 0 && _manipulationHandler.SetupComplete)
            {
                foreach (var request in _delayedSectioningRequests)
                {
                    _manipulationHandler.NetworkedSectioningPlaneMovement(request.Key, request.Value);
                    processedSectioning.Add(request.Key);
                }
            }

            // More than 120 failures drops the request. At 0.5 seconds per pass that is about a
            // minute.
            foreach (int index in failedEncapsulateCounts.Keys)
            {
                if (failedEncapsulateCounts[index] > 120)
                {
                    processedEncapsulate.Add(index);
                }
            }

            // processedEncapsulate is never emptied, but removing a key that is already gone does
            // nothing.
            foreach (var index in processedEncapsulate)
            {
                _delayedEncapsulateRequest.Remove(index);

                if (failedEncapsulateCounts.ContainsKey(index))
                    failedEncapsulateCounts.Remove(index);
            }

            foreach (int index in failedSectioningCounts.Keys)
            {
                if (failedSectioningCounts[index] > 120)
                {
                    processedSectioning.Add(index);
                }
            }

            foreach (var index in processedSectioning)
            {
                _delayedSectioningRequests.Remove(index);

                if (failedSectioningCounts.ContainsKey(index))
                    failedSectioningCounts.Remove(index);
            }
        }

        // Released so later requests can start a new drain.
        _isProcessingRequests = false;
    }

    // Action Subscriptions

    private void AttachActionSubscriptions()
    {
        // The undo/redo reset is attached only in component mode. The completion restore is
        // attached in every mode, and layout unload ends manipulation.
        if (!_hasActionSubscriptions)
        {
            UndoManager undoManager = UndoManager.Instance;
            if (undoManager != null)
            {
                if (_currentManipulationBoxMode == ManipulationBoxMode.ComponentManipulation)
                {
                    undoManager.AdditionalUndoHandlingActions += UndoManagerReset;
                    undoManager.AdditionalRedoHandlingActions += UndoManagerReset;
                }
                undoManager.OnCompleteHandlingActions += UndoManagerRestore;
            }

            if (ProductionLayoutManager.Instance != null)
            {
                ProductionLayoutManager.Instance.LayoutUnloadAction += ManipulationManagerEnd;
            }

            // Set even when neither manager exists, so handlers for a manager created later are
            // not attached until a remove and re-attach.
            _hasActionSubscriptions = true;
        }
    }

    private void RemoveActionSubscriptions()
    {
        // The mode must be the same as when attaching, because it decides whether the undo/redo
        // handlers are detached.
        if (_hasActionSubscriptions)
        {
            UndoManager undoManager = UndoManager.Instance;
            if (undoManager != null)
            {
                if (_currentManipulationBoxMode == ManipulationBoxMode.ComponentManipulation)
                {
                    undoManager.AdditionalUndoHandlingActions -= UndoManagerReset;
                    undoManager.AdditionalRedoHandlingActions -= UndoManagerReset;
                }
                undoManager.OnCompleteHandlingActions -= UndoManagerRestore;
            }

            if (ProductionLayoutManager.Instance != null)
            {
                ProductionLayoutManager.Instance.LayoutUnloadAction -= ManipulationManagerEnd;
            }

            _hasActionSubscriptions = false;
        }
    }

    private void Awake()
    {
        // Singleton assignment. Managers are cached here, so they must already exist when this
        // Awake runs.
        Instance = this;

        _gestureManager = GestureManager.Instance;

        _networkClientMain = BaseNetworkClientMain.Instance;
        // Presenter changes are followed only when a network client exists.
        if (_networkClientMain != null)
        {
            _networkClientMain.OnPresenterStateChange += PresenterStateChanged;
        }

        _pointerOverlayVM = ControllerOverlayManager.PointerController;
        _pointerRayHandler = GazeManager.Instance.PointerRay;

        // Starts with the box off, raising the state event once.
        ManipulationOn = false;

        // Registers with the outline effects so they follow manipulation state changes.
        ActiveOutlineEffects.MonitorManipulationChanges(true, this);
    }

    private void OnDestroy()
    {
        // Detaches the presenter handler and outline monitoring registered in Awake.
        if (_networkClientMain != null)
        {
            _networkClientMain.OnPresenterStateChange -= PresenterStateChanged;
        }

        ActiveOutlineEffects.MonitorManipulationChanges(false, this);
    }
}
