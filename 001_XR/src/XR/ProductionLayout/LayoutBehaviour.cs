/*
 * Drives layout mode: it takes layout actions that arrive from the network through
 * ILayoutActionHandler, and actions that the local user makes through menus and controller
 * gestures. Network requests (adding, locking, moving or removing components, grouping, poses,
 * point clouds, sealer lines) are applied to the scene straight away. Such a request for an
 * instance that is not loaded yet is parked in a per-instance, per-mode dictionary and replayed by
 * the ProcessActions coroutine once the component exists. Local actions are applied locally,
 * recorded on UndoManager, and forwarded to the layout action listener and the undo action
 * listener. At most one InteractionMode is active at a time; SetInteractionMode tears down the old
 * mode, including its controller tooltips, before it sets up the new one. Awake registers this
 * object with the listener, Start caches the shared managers and subscribes to menu and gesture
 * events, and OnDestroy undoes both.
 */
using MeshLineRenderer;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DalriRa;
using Solrelia.Alignment;
using Solrelia.Checklists;
using Solrelia.InteractionMenu;
using Solrelia.Minimap;
using Solrelia.ModelManipulation;
using Solrelia.OpenXR;
using Solrelia.PathAnalysis;
using Solrelia.PathAnalysis.OrthogonalAnimation;
using Solrelia.Panels;
using Solrelia.PointClouds;
using Solrelia.SwapComponent;
using UnityEngine;
using UnityEngine.UI;
using XR;
using XR.Animation;
using XR.Assembly;
using XR.CharactersPosed;
using XR.Comments;
using XR.External;
using XR.Measurement;
using XR.MultiUserClient;
using XR.ProductionLayout.ComponentManipulationAnalysis;
using XR.ProductStructure;
using XR.RoomTransition;
using XR.SwapMaterial;
using XR.UI;
using XR.UndoRedo;
using XR.Visibility;
using XRServer;
using CadFileExperience = XR.External.Experience;
using ComponentInstance = XR.ProductionLayout.ComponentInstance;
using TS_Ungroup;
using SELVOTIA;
using Tallafen.Guides;

namespace XR.ProductionLayout
{
    /// <summary>
    /// Implements ILayoutActionHandler so that the listener taken from ApplicationManager in Awake
    /// can call back into it. Instance is assigned in Awake and cleared in OnDestroy, so other code
    /// reaches the live layout through the static property rather than holding a reference.
    /// </summary>
    public class LayoutBehaviour : MonoBehaviour, ILayoutActionHandler
    {
        #region Interaction Settings

        /// <summary>
        /// Only one value is active at a time, and None means no mode. Four values (ComponentLock,
        /// ComponentGrab, ComponentGrouping, PoseChange) also serve as keys in the pending-action
        /// queue, so each instance holds at most one pending action of each of those kinds.
        /// </summary>
        public enum InteractionMode
        {
            None,
            ComponentGrab,
            ComponentDelete,
            ComponentLock,
            SceneryPosition,
            Reorient,
            Ungroup,
            ManipulationBox,
            ToolEquipped,
            ComponentGrouping,
            CopyPaste,
            ChecklistPin,
            ChecklistPartNodeSelect,
            PoseChange,
            CMASelectPart,
            OrthogAnimSelectPart
        }

        #endregion Interaction Settings

        #region Private Variables

        [Header("Behaviours")]
        [SerializeField] private PositionBehaviour positionBehaviour;
        [SerializeField] private SelectionBehaviour selectionBehaviour;
        [SerializeField] private UngroupManager ungroupManager;
        [SerializeField] private GroupingBehaviour groupBehaviour;

        [Header("Managers")]
        [SerializeField] private PathAnalysisManager _pathAnalysisManager;
        [SerializeField] private ComponentManipulationAnalysisManager _cmaManager;
        [SerializeField] private OrthogonalAnimationManager _orthogAnimManager;
        [SerializeField] private GrabManager _grabManager;

        [Header("Two Handed Grab")]
        [SerializeField] private Transform _twoHandedGrabAnchor;
        /// <summary>
        /// Shows the two-handed sprite for the current selection source. ChangeGrabSelectionMode
        /// and Start set it, passing true for twoHanded to GetGrabMode.
        /// </summary>
        [SerializeField] private Image _twoHandedGrabToggleImage;

        [Header("Bounding Box Materials")]
        [SerializeField] private Material boxLockedMaterial;
        [SerializeField] private Material boxHighlightMaterial;

        [Header("UI Elements")]
        [SerializeField] private InteractionMenuToggle _grabToggle;
        [SerializeField] private Toggle _grabModeLaserManipulationToggle;
        [SerializeField] private Toggle _grabModeProximityManipulationToggle;
        [SerializeField] private Toggle _grabModeTwoHandedToggle;
        [SerializeField] private InteractionMenuLayoutManager _layoutMenuManager;
        [SerializeField] private InteractionMenuToggle _manipulationBoxToggle;

        [Header("Grab Sprites")]
        [SerializeField] private Sprite _laserSingleSprite;
        [SerializeField] private Sprite _laserDoubleSprite;
        [SerializeField] private Sprite _proximitySingleSprite;
        [SerializeField] private Sprite _proximityDoubleSprite;

        [Header("Controller Tooltip Messages")]
        [SerializeField] private ControllerTooltipMessage _grabModeTriggerTooltipMessage;
        [SerializeField] private ControllerTooltipMessage _grabModeGripTooltipMessage;
        [SerializeField] private ControllerTooltipMessage _groupingTooltipMessage;
        [SerializeField] private ControllerTooltipMessage _copyPasteTriggerTooltipMessage;
        [SerializeField] private ControllerTooltipMessage _copyPasteGripTooltipMessage;
        [SerializeField] private ControllerTooltipMessage _resetOrientationTooltipMessage;
        [SerializeField] private ControllerTooltipMessage _lockModeTooltipMessage;
        [SerializeField] private ControllerTooltipMessage _deleteModeTooltipMessage;
        [SerializeField] private ControllerTooltipMessage _loadDetailUngroupModeTooltipMessage;
        [SerializeField] private ControllerTooltipMessage _checklistPinModeTooltipMessage;
        /// <summary>
        /// Put on the left controller's directional input whenever undo and redo are available: in
        /// Start for presenters, in SetActiveState(true), and in UndoRedo(true) while active.
        /// </summary>
        [SerializeField, Space] private ControllerTooltipMessage _undoRedoTooltipMessage;

        /// <summary>
        /// Taken from ApplicationManager.LayoutActionListener in Awake. It can be null, so every
        /// forward to it in this class is guarded by a null check.
        /// </summary>
        private ILayoutActionListener _actionListener;
        /// <summary>
        /// Outer key is the instance id and inner key is the kind of action. A later request of the
        /// same kind for the same instance overwrites the earlier one. Example: two
        /// ComponentTransform calls for id 7 arrive before it loads, and only the second position
        /// is applied once it exists.
        /// </summary>
        private readonly Dictionary<int, Dictionary<InteractionMode, Action>> _actions = new Dictionary<int, Dictionary<InteractionMode, Action>>();

        /// <summary>
        /// Serialized so that it shows in the inspector, but it changes only through
        /// SetInteractionMode, which keeps teardown and setup paired.
        /// </summary>
        [SerializeField] private InteractionMode _activeInteraction;
        /// <summary>
        /// Cached from BaseComponentManagerBase.Instance in Start and used for every lookup from
        /// instance id to component, scenery or layout data.
        /// </summary>
        private ComponentManager _compManager;
        /// <summary>
        /// Starts true and is changed by SetActiveState. Undo, Redo, UndoAll and the overlay
        /// tooltip in UndoRedo all check it, and measurement deletion checks it too.
        /// </summary>
        private bool _isActive = true;
        /// <summary>
        /// True from the moment a queued action starts ProcessActions until the queue drains. It
        /// stops a second coroutine from starting, and it makes ComponentTransform queue instead of
        /// applying, so a move cannot overtake a queued action for the same instance.
        /// </summary>
        private bool _isProcessingActions;
        private bool _isTableMode;
        private MeasurementBehaviour _measurementBehaviour;
        private GazeRayHandler _pointerRayHandler;
        private ManipulationManager _manipulationManager;
        private ChecklistsManager _checklistsManager;
        private ToolManager _toolManager;
        private CopyPasteManager _copyPasteManager;
        private SectionBoxUpdater _sectionBoxUpdater;
        private ControllerTooltipsManager _controllerTooltipsManager;

        /// <summary>
        /// Written only by DisplayLockedComponents and read through LockedComponentBoundsVisibile.
        /// </summary>
        private bool _lockedComponentsVisible;
        /// <summary>
        /// Tracks whether the undo and redo gesture handlers are subscribed. UndoRedo flips it,
        /// SetActiveState uses it to decide on the multi-user overlay, and OnDestroy uses it to
        /// choose its cleanup path.
        /// </summary>
        private bool _undoActive = true;

        #endregion Private Variables

        #region Public Methods

        public static LayoutBehaviour Instance { get; private set; }

        public bool InteractionActive => _activeInteraction != InteractionMode.None;

        public InteractionMode CurrentInteractionMode => _activeInteraction;

        /// <summary>
        /// True while any instance still has parked actions or while the listener reports that it
        /// is in its processing state.
        /// </summary>
        public bool UnprocessedRequests => (_actions.Count > 0 || _actionListener.IsProcessingState);

        public bool IsActive => _isActive;
        public bool IsTableTop => _isTableMode;
        /// <summary>
        /// Set only by IncrementMode; other code reads it to decide whether moves snap in
        /// increments.
        /// </summary>
        public bool IncrementMove { get; private set; }

        public Material LockedComponentMaterial => boxLockedMaterial;

        public bool LockedComponentBoundsVisibile => _lockedComponentsVisible;

        public InteractionMenuToggle GrabModeToggle => _grabToggle;

        public Toggle GrabModeLaserManipulationToggle => _grabModeLaserManipulationToggle;

        public Toggle GrabModeProximityManipulationToggle => _grabModeProximityManipulationToggle;

        public Toggle GrabModeTwoHandedToggle => _grabModeTwoHandedToggle;

        public InteractionMenuToggle ManipulationBoxModeToggle => _manipulationBoxToggle;

        public ManipulationManager ManipulationManager => _manipulationManager;

        public Transform TwoHandedGrabAnchor => _twoHandedGrabAnchor;

        public ControllerTooltipMessage GrabModeGripTooltipMessage => _grabModeGripTooltipMessage;

        #region ILayoutActionHandler

        /// <summary>
        /// Awaits the file lookup by model id. On success it loads the model with a callback that
        /// registers the resulting transform with UndoManager under the instance id, so later undo
        /// actions can address it, and returns true. On failure it builds a placeholder CADFile
        /// whose name is the id text, loads it as a missing model through MainThreadDispatcher, and
        /// returns false.
        /// </summary>
        public async Task<bool> ComponentAdd(int instanceId, Guid modelId, bool isComponent, List<Guid> additiveExperiences)
        {
            // find file based on model id
            var file = await BaseLibraryManager.Instance.GetCADFileFromGUIDAsync(modelId);
            if (file != null)
            {
                Action<Transform> actionCallback = (trans) =>
                {
                    // The load callback may hand back a null transform; in that case nothing is
                    // registered with UndoManager.
                    if (trans != null)
                    {
                        UndoManager.Instance.SetTransform(instanceId, trans);
                    }
                };

                ProductionLayoutManager.Instance.LoadModel(file, instanceId, isComponent, false, actionCallback, additiveExperiences);
                return true;
            }
            else
            {
                Debug.LogError("Failed to find file, model ID=" + modelId);

                file = new CADFile();
                file.Id = modelId;
                file.Name = modelId.ToString();
                MainThreadDispatcher.Instance.Call(() =>
                {
                    ProductionLayoutManager.Instance.LoadMissingModel(file, instanceId, isComponent, false, null);
                });

                return false;
            }
        }

        /// <summary>
        /// When the component already exists it is locked at once. Otherwise the lock is parked
        /// under the ComponentLock key and runs when ProcessActions sees the instance appear.
        /// </summary>
        public void ComponentLock(int instanceId)
        {
            // check to see if the component exists already (this may be the normal behaviour)
            if (_compManager.GetComponentForInstance(instanceId) != null)
            {
                LockComponent(instanceId);
            }
            else
            {
                // otherwise record the action here until asynchronous Add completes
                if (_actions.ContainsKey(instanceId))
                {
                    if (_actions[instanceId].ContainsKey(InteractionMode.ComponentLock))
                    {
                        // Overwrites an earlier pending lock, so a repeated lock request still
                        // locks only once.
                        _actions[instanceId][InteractionMode.ComponentLock] = () => { LockComponent(instanceId); };
                    }
                    else
                    {
                        _actions[instanceId].Add(InteractionMode.ComponentLock, () => { LockComponent(instanceId); });
                    }
                }
                else
                {
                    _actions.Add(instanceId, new Dictionary<InteractionMode, Action>());
                    _actions[instanceId].Add(InteractionMode.ComponentLock, () => { LockComponent(instanceId); });
                }

                // Only the first parked request starts the coroutine; later ones join the same
                // queue because the flag stays true until the queue is empty.
                if (!_isProcessingActions)
                {
                    // run separate task to awaits the Component list to be updated then resolves any remaining pending requests
                    _isProcessingActions = true;
                    StartCoroutine(ProcessActions());
                }
            }
        }

        /// <summary>
        /// Synchronous removal; ComponentRemoveAsync below awaits the asynchronous removal of the
        /// component manager instead.
        /// </summary>
        public void ComponentRemove(int instanceId, bool isComponent)
        {
            RemoveComponent(instanceId, isComponent);
        }

        public async Task ComponentRemoveAsync(int instanceId, bool isComponent)
        {
            await RemoveComponentAsync(instanceId, isComponent);
        }

        /// <summary>
        /// A move is applied directly only when the instance exists, no queue is draining, and the
        /// listener is not in its processing state. In every other case it is parked under the
        /// ComponentGrab key, so it runs after any earlier parked action for that instance has been
        /// replayed.
        /// </summary>
        public void ComponentTransform(int instanceId, Vector3 position, Vector3 rotation, bool isAnimating = true)
        {
            ComponentInstance componentInstance = _compManager.GetComponentForInstance(instanceId);

            if (componentInstance != null &&
                !_isProcessingActions &&
                (_actionListener == null || !_actionListener.IsProcessingState))
            {
                // Only this direct path honours isAnimating; the parked versions below always pass
                // true.
                componentInstance.SetTransform(position, rotation, isAnimating);
            }
            else
            {
                if (_actions.ContainsKey(instanceId))
                {
                    if (_actions[instanceId].ContainsKey(InteractionMode.ComponentGrab))
                    {
                        _actions[instanceId][InteractionMode.ComponentGrab] = () =>
                        {
                            // The instance is looked up again at replay time. ProcessActions runs
                            // this lambda only after HasComponentInstance has confirmed the id.
                            _compManager.GetComponentForInstance(instanceId).SetTransform(position, rotation, true);
                        };
                    }
                    else
                    {
                        _actions[instanceId].Add(InteractionMode.ComponentGrab, () =>
                        {
                            _compManager.GetComponentForInstance(instanceId).SetTransform(position, rotation, true);
                        });
                    }
                }
                else
                {
                    _actions.Add(instanceId, new Dictionary<InteractionMode, Action>());
                    _actions[instanceId].Add(InteractionMode.ComponentGrab, () =>
                    {
                        _compManager.GetComponentForInstance(instanceId).SetTransform(position, rotation, true);
                    });
                }

                // Starts the drain coroutine if none is running; a move parked behind a draining
                // queue joins it instead.
                if (!_isProcessingActions)
                {
                    // run separate task to await the Component list to be updated then resolves any remaining pending requests
                    _isProcessingActions = true;
                    StartCoroutine(ProcessActions());
                }
            }
        }

        /// <summary>
        /// If the component exists it is unlocked straight away. If not, no unlock is queued; any
        /// parked lock for it is dropped instead, because the lock was never applied. A lock
        /// followed by an unlock before load therefore leaves the component movable.
        /// </summary>
        public void ComponentUnlock(int instanceId)
        {
            // check to see if the component exists already (this may be the normal behaviour)
            if (_compManager.GetComponentForInstance(instanceId) != null)
            {
                UnlockComponent(instanceId);
            }
            else
            {
                // otherwise remove the locking action here
                if (_actions.ContainsKey(instanceId))
                {
                    if (_actions[instanceId].ContainsKey(InteractionMode.ComponentLock))
                    {
                        // Other parked actions for the instance, such as a move, stay in the
                        // queue.
                        _actions[instanceId].Remove(InteractionMode.ComponentLock);
                    }
                }
            }
        }

        /// <summary>
        /// Applies a table mode change that arrived from the network. It calls SetTableView
        /// directly, not TableView, so the change is not sent back to the listener.
        /// </summary>
        public void HandleActionTableMode(bool isOn)
        {
            SetTableView(isOn);
        }

        public void SealerGunLine(int instanceId, Vector3[] points)
        {
            // Points are handed over as a segment keyed by the sender's instance id;
            // DrawMeshLineManager assembles the segments into lines.
            DrawMeshLineManager.Instance.ReceiveSegment(instanceId, points);
        }

        public void EraseSealerLines()
        {
            DrawMeshLineManager.Instance.EraseLines();
        }

        public void EraseSealerLine(int instanceId)
        {
            if (instanceId >= 0)
            {
                DrawMeshLineManager.Instance.EraseClientLine(instanceId);
            }
            else
            {
                // negative id is a results of server losing client's line
                DrawMeshLineManager.Instance.RemoveAndForgetLine(-instanceId);
            }
        }

        public void SceneryComponentAdd(int sceneryInstance, int componentInstance, string meshName)
        {
            // Runs the addition as a coroutine that first waits for ProductionLayoutManager to
            // finish loading, so the scenery exists before its mesh is looked up.
            StartCoroutine(SceneryComponentAddAsync(sceneryInstance, componentInstance, meshName));
        }

        public IEnumerator MonitorSceneryComponentAdd(int sceneryInstance, int componentInstance, string meshName)
        {
            // Lets a caller yield until the addition completes. It passes false for
            // awaitProdLayout, so the loading wait is skipped.
            yield return StartCoroutine(SceneryComponentAddAsync(sceneryInstance, componentInstance, meshName, false));
        }

        #region Scenery - Component disassembling 

        private IEnumerator SceneryComponentAddAsync(int sceneryInstance, int componentInstance, string meshName, bool awaitProdLayout = true)
        {
            var _prodLayoutManager = ProductionLayoutManager.Instance;
            // With awaitProdLayout false neither the warning nor the wait runs, even while models
            // are still loading.
            if (_prodLayoutManager.IsLoading && awaitProdLayout)
            {
                Debug.LogWarning("SceneryComponentAdd request came in while ProductionLayoutManager is still processing Model loads");

                // Yields one frame at a time until IsLoading clears.
                while (_prodLayoutManager.IsLoading && awaitProdLayout)
                {
                    yield return null;
                }
            }

            Debug.LogFormat("LayoutBehaviour.SceneryComponentAdd({0}, {1}, {2})", sceneryInstance, componentInstance, meshName);
            var componentAssy = _compManager.GetSceneryForInstance(sceneryInstance);

            if (componentAssy != null)
            {
                // The mesh name is split on '|' before the lookup. Example: "Frame|Bracket|Bolt"
                // becomes the array {"Frame","Bracket","Bolt"} passed to GetMeshByName.
                Transform meshTrans = componentAssy.GetMeshByName(meshName.Split('|'));
                if (meshTrans != null)
                {
                    // Turns the scenery mesh into a ComponentInstance under the assembly
                    // transform. It then gives it the network instance id with an empty model Guid
                    // and records it as disassembled scenery of that assembly.
                    var instance = ComponentInstance.EnsureComponentInstance(meshTrans.gameObject, componentAssy.transform);
                    instance.SetReferences(componentInstance, Guid.Empty, null);
                    BaseComponentManagerBase.Instance.AddDisassembledScenery(sceneryInstance, instance);

                    // Registers under the mesh name string rather than an instance id, so undo
                    // entries for disassembled scenery meshes are keyed by name.
                    UndoManager.Instance.SetTransform(meshName, meshTrans);
                }
                else
                {
                    Debug.LogWarningFormat("Failed to find mesh ({0}) in scenery {1}", meshName, componentAssy.name);
                }
            }
            else
            {
                Debug.LogWarningFormat("Failed to find scenery ({0}:{1})", sceneryInstance, meshName);
            }
        }

        #endregion Scenery - Component disassembling 

        /// <summary>
        /// Stores the flag, then updates everything that depends on it. The menu switches between
        /// the locked and unlocked host layouts inside a collaboration and uses the single-user
        /// layout outside one. Grab state is pushed only to controllers whose pointer is active,
        /// then selection and undo state follow, and finally the undo tooltip and overlay.
        /// </summary>
        public void SetActiveState(bool isActive)
        {
            _isActive = isActive;

            // temporary auto hide if inside a collaboration
            if (ApplicationManager.Instance.IsInCollaboration)
            {
                // Inside a collaboration the menu reflects whether this user may edit:
                // MultiUserHostLayouts when active, MultiUserHostLayoutsLocked when not.
                InteractionMenuManager.Instance.SetInteractionMenuMode(isActive ? InteractionMenuMode.MultiUserHostLayouts : InteractionMenuMode.MultiUserHostLayoutsLocked);
            }
            else
            {
                InteractionMenuManager.Instance.SetInteractionMenuMode(InteractionMenuMode.SingleUserLayouts);
            }

            //Also update lasers here to make sure they are listening for the correct mode
            if (SolreliaControllerManager.Instance.RightController.SmoothPointerHandler.PointerActive)
                SolreliaControllerManager.Instance.RightController.GrabBehaviour.SetActiveState(isActive);

            // Controllers whose pointer is inactive are left alone, so they do not get a grab
            // state while their laser is off.
            if (SolreliaControllerManager.Instance.LeftController.SmoothPointerHandler.PointerActive)
                SolreliaControllerManager.Instance.LeftController.GrabBehaviour.SetActiveState(isActive);

            // Selection follows the same flag, so an inactive layout also stops any
            // selection-based mode from acting.
            selectionBehaviour.SetActiveState(isActive);

            // undo - draw over when not active
            UndoManager.Instance.SetState(isActive, true);

            // undo - Top tooltips for controller
            if (isActive)
            {
                // Active Actions on the Left Controller
                _controllerTooltipsManager.SetControllerTooltipMessage(ControllerHandedness.Left, ControllerTooltipsManager.ControllerTooltipType.DirectionalInput, _undoRedoTooltipMessage, false);
            }
            else
            {
                // Disable Top Actions on Left Controller
                _controllerTooltipsManager.RestoreDefaultControllerTooltipMessage(ControllerHandedness.Left, ControllerTooltipsManager.ControllerTooltipType.DirectionalInput);
                // Both the directional and grip defaults on the left controller are restored when
                // inactive, while activation sets only the directional message.
                _controllerTooltipsManager.RestoreDefaultControllerTooltipMessage(ControllerHandedness.Left, ControllerTooltipsManager.ControllerTooltipType.Grip);
            }

            // _undoActive is false while hide/show owns the gestures (see HideShow). In that state
            // the multi-user overlay is told about the new active state directly.
            if (!_undoActive && MultiUserManager.Instance != null)
            {
                MultiUserManager.Instance.SetHideOverlayDisplay(isActive, true);
            }
        }

        /// <summary>
        /// Gives a mesh inside a loaded component its own network instance id, so later messages
        /// can address it. Unlike the scenery version it does not wait for loading, does not
        /// register as disassembled scenery, and registers nothing with UndoManager; a missing
        /// component or mesh only logs a warning.
        /// </summary>
        public void SubComponentAdd(int rootInstance, int componentInstance, string meshName)
        {
            Debug.LogFormat("LayoutBehaviour.SubComponentAdd({0}, {1}, {2})", rootInstance, componentInstance, meshName);
            var componentAssy = _compManager.GetComponentForInstance(rootInstance);

            if (componentAssy != null)
            {
                // Uses the same '|' separated path form as SceneryComponentAddAsync.
                Transform meshTrans = componentAssy.GetMeshByName(meshName.Split('|'));
                if (meshTrans != null)
                {
                    var instance = ComponentInstance.EnsureComponentInstance(meshTrans.gameObject, componentAssy.transform);
                    instance.SetReferences(componentInstance, Guid.Empty, null);
                }
                else
                {
                    Debug.LogWarningFormat("Failed to find mesh ({0}) in component {1}", meshName, componentAssy.name);
                }
            }
            else
            {
                Debug.LogWarningFormat("Failed to find component ({0}:{1})", rootInstance, meshName);
            }
        }

        /// <summary>
        /// Passes the remote dimension straight to the measurement behaviour cached in Start.
        /// </summary>
        public void AutoDimension(int instanceId, Vector3 properties, Vector3 pointA, Vector3 pointB)
        {
            _measurementBehaviour.UpdateAutoDimension(instanceId, properties, pointA, pointB);
        }

        /// <summary>
        /// Applies only to placeholder cubes, whose first child is named "MissingComponentCube".
        /// vectorValue holds half-extents: the renderer bounds take it as extents, and the object's
        /// scale becomes twice that size.
        /// </summary>
        public void MissingComponentBounds(int instanceId, Vector3 vectorValue)
        {
            ComponentInstance component = _compManager.GetComponentForInstance(instanceId);
            if (component != null && (component.transform.GetChild(0).name == "MissingComponentCube"))
            {
                Bounds bounds = component.GetComponentInChildren<MeshNodeViewModel>().RendererBounds;
                // Copying the bounds keeps the centre while the extents are replaced on the next
                // line.
                Bounds newBounds2 = new Bounds(bounds.center, bounds.size);
                newBounds2.extents = vectorValue;
                component.GetComponentInChildren<MeshNodeViewModel>().RendererBounds = newBounds2; // CADNode bounds used for measurements
                // Extents are half the size, so vectorValue (1,2,2) gives a local scale and
                // missing-component bounds of (2,4,4).
                component.transform.localScale = vectorValue * 2;
                component.SetMissingComponentBounds(vectorValue * 2);
                // The diagonal runs from min to max. For size (2,4,4) it is sqrt(4+16+16) = 6, so
                // bundleSize is 6/1000 = 0.006, which is what ModelLoaded receives.
                float diagonalLength = Vector3.Distance(newBounds2.min, newBounds2.max);
                float bundleSize = diagonalLength / 1000;
                ApplicationManager.Instance.ModelLoaded(bundleSize);
            }
        }

        public void ComponentContainerTransform(Vector3 position, Vector3 rotation, Vector3 scale)
        {
        }

        #region Ungroup Network Receives

        /// <summary>
        /// Received ungroup requests are not queued: when the instance is missing the request is
        /// only logged.
        /// </summary>
        public void UngroupComponent(int instanceId, string nodeName)
        {
            ComponentInstance instance = _compManager.GetComponentForInstance(instanceId);
            if (instance != null)
            {
                UngroupManager.Instance.UngroupNodeFromName(instance, nodeName);
            }
            else
            {
                Debug.LogError("No Component Instance available for ID = " + instanceId);
            }
        }

        public void UngroupComponentUndo(int instanceId, string nodeName)
        {
            // Goes straight to UngroupManager by id and node name; no instance lookup happens
            // here.
            UngroupManager.Instance.UndoUngroup(instanceId, nodeName);
        }

        #endregion

        #region Poseable Model Network Receives

        /// <summary>
        /// Posed models are found by name, so every client needs the same poseable model set. When
        /// the name is unknown only an error is logged and nothing loads.
        /// </summary>
        public void PoseableComponentAdd(int instance, string poseableModelName)
        {
            CADFile file = PoseableModelManager.Instance.GetPoseableModelByName(poseableModelName);
            if (file != null)
            {
                ProductionLayoutManager.Instance.LoadPosedModel(file, instance, false, null);
            }
            else
            {
                Debug.LogError("Unable to find poseable model, ensure all clients are using the same version of application");
            }
        }

        /// <summary>
        /// Applies the pose when the component exists. If the component has no PoseController the
        /// call does nothing. If the component is not loaded yet, the pose is parked under
        /// PoseChange, and a later pose for the same instance replaces the earlier one.
        /// </summary>
        public void PoseablePoseChange(int instance, int poseIndex)
        {
            ComponentInstance component = BaseComponentManagerBase.Instance.GetComponentForInstance(instance);
            if (component != null)
            {
                PoseController poseController = component.GetComponentInChildren<PoseController>();
                if (poseController != null)
                {
                    poseController.SetPose(poseIndex);
                }
            }
            else
            {
                if (_actions.ContainsKey(instance))
                {
                    if (_actions[instance].ContainsKey(InteractionMode.PoseChange))
                    {
                        _actions[instance][InteractionMode.PoseChange] = () =>
                        {
                            // Looked up again at replay; if the loaded object has no
                            // PoseController, nothing is applied.
                            PoseController poseController = _compManager.GetComponentForInstance(instance).GetComponentInChildren<PoseController>();
                            if (poseController != null)
                            {
                                poseController.SetPose(poseIndex);
                            }
                        };
                    }
                    else
                    {
                        _actions[instance].Add(InteractionMode.PoseChange, () =>
                        {
                            PoseController poseController = _compManager.GetComponentForInstance(instance).GetComponentInChildren<PoseController>();
                            if (poseController != null)
                            {
                                poseController.SetPose(poseIndex);
                            }
                        });
                    }
                }
                else
                {
                    _actions.Add(instance, new Dictionary<InteractionMode, Action>());
                    _actions[instance].Add(InteractionMode.PoseChange, () =>
                    {
                        PoseController poseController = _compManager.GetComponentForInstance(instance).GetComponentInChildren<PoseController>();
                        if (poseController != null)
                        {
                            poseController.SetPose(poseIndex);
                        }
                    });
                }

                if (!_isProcessingActions)
                {
                    // run separate task to awaits the Component list to be updated then resolves any remaining pending requests
                    _isProcessingActions = true;
                    // Joins the shared queue; only the first parked request starts the coroutine.
                    StartCoroutine(ProcessActions());
                }
            }
        }

        #endregion

        #region Path Analysis Slice Receive

        /// <summary>
        /// Finds the sliced output by scanning the base model's outputs for outputId. A CADFile for
        /// the output is built once and cached on the output, so repeated requests reuse the same
        /// object. If the base model or output cannot be found, a placeholder is loaded as a
        /// missing model, just as in ComponentAdd.
        /// </summary>
        public async Task SliceComponentAdd(int instanceId, Guid outputId, Guid baseModelId, bool isComponent)
        {
            CADFile file = null;
            var baseModel = await BaseLibraryManager.Instance.GetCADFileFromGUIDAsync(baseModelId);

            // A null base model lookup falls through to the missing model below.
            if (baseModel != null && baseModel.Outputs != null && baseModel.Outputs.Length > 0)
            {
                // A base model with null or empty Outputs skips the scan and reaches the
                // missing-model path.
                for (int i = 0; i < baseModel.Outputs.Length; i++)
                {
                    if (baseModel.Outputs[i].Id == outputId)
                    {
                        // The first time an output is requested, a CADFile is built from its id
                        // and name plus the base model's date, size and renderer recommendations.
                        if (baseModel.Outputs[i].AssociatedCADFile == null)
                        {
                            file = new CADFile(baseModel.Outputs[i].Id, baseModel.Outputs[i].Name, baseModel.ModifiedDate, baseModel.FileSize, baseModel.RendererRecommendations, baseModel);
                            // Caching the file on the output means a second slice request for the
                            // same output gets the same CADFile instance.
                            baseModel.Outputs[i].AssociatedCADFile = file;
                        }
                        else
                        {
                            file = baseModel.Outputs[i].AssociatedCADFile;
                        }
                    }
                }
            }

            if (file != null)
            {
                // Unlike ComponentAdd, no completion callback is passed, so nothing is registered
                // with UndoManager for this instance here.
                ProductionLayoutManager.Instance.LoadModel(file, instanceId, isComponent, false, null, null);
            }
            else
            {
                Debug.LogError("Failed to find file, output ID=" + outputId);

                file = new CADFile();
                file.Id = outputId;
                file.Name = outputId.ToString();
                MainThreadDispatcher.Instance.Call(() =>
                {
                    ProductionLayoutManager.Instance.LoadMissingModel(file, instanceId, isComponent, false, null);
                });
            }
        }

        #endregion

        #region Point Cloud Recieve
        /// <summary>
        /// An unknown point cloud id loads nothing and logs nothing.
        /// </summary>
        public void PointCloudAdd(int instanceId, Guid id, uint readOneInEveryX)
        {
            var file = PointCloudManager.Instance.GetPointCloudFile(id);
            if (file != null)
            {
                // readOneInEveryX is passed through unchanged; it is the same value LoadPointCloud
                // and AddPointCloudUndoHandler send to the listener.
                ProductionLayoutManager.Instance.LoadPointCloud(file, instanceId, readOneInEveryX);
            }
        }

        public void PointCloudRemove(int instanceId)
        {
            // Removal goes through DeleteComponentByInstance with pointCloud true, which forwards
            // PointCloudRemove and removes the object unless the layout type is Movable.
            var instance = _compManager.GetComponentForInstance(instanceId);

            DeleteComponentByInstance(instance, false, true);
        }

        #endregion

        #region Grouping Network Recieves

        /// <summary>
        /// Same pattern as ComponentLock: applied immediately when the component exists, otherwise
        /// parked under ComponentGrouping. A newer group index and colour for the same instance
        /// replaces the parked one.
        /// </summary>
        public void GroupingComponent(int instanceId, int groupIndex, Vector3 colour)
        {
            // check to see if the component exists already (this may be the normal behaviour)
            if (_compManager.GetComponentForInstance(instanceId) != null)
            {
                GroupingManager.Instance.GroupingComponent(instanceId, groupIndex, colour);
            }
            else
            {
                // otherwise record the action here until asynchronous Add completes
                if (_actions.ContainsKey(instanceId))
                {
                    if (_actions[instanceId].ContainsKey(InteractionMode.ComponentGrouping))
                    {
                        _actions[instanceId][InteractionMode.ComponentGrouping] = () => { GroupingManager.Instance.GroupingComponent(instanceId, groupIndex, colour); };
                    }
                    else
                    {
                        _actions[instanceId].Add(InteractionMode.ComponentGrouping, () => { GroupingManager.Instance.GroupingComponent(instanceId, groupIndex, colour); });
                    }
                }
                else
                {
                    _actions.Add(instanceId, new Dictionary<InteractionMode, Action>());
                    _actions[instanceId].Add(InteractionMode.ComponentGrouping, () => { GroupingManager.Instance.GroupingComponent(instanceId, groupIndex, colour); });
                }

                if (!_isProcessingActions)
                {
                    // run separate task to awaits the Component list to be updated then resolves any remaining pending requests
                    _isProcessingActions = true;
                    StartCoroutine(ProcessActions());
                }
            }
        }
        #endregion

        #region Cintoo
        /// <summary>
        /// A null or empty project id closes the open project through a coroutine. Any other value
        /// builds a CADFile that carries only the project id and loads it.
        /// </summary>
        public void SetCintooProject(string cintooProjectID)
        {
            if (string.IsNullOrEmpty(cintooProjectID))
            {
                StartCoroutine(CintooInteractionManager.Instance.CloseCintooProject());
            }
            else
            {
                var file = new CADFile() { CintooId = cintooProjectID };
                ProductionLayoutManager.Instance.LoadCintooProject(file);
            }
        }
        #endregion

        #endregion ILayoutActionHandler

        #region Public Methods

        /// <summary>
        /// Shows the component browser view when on and leaves it when off; picking a model there
        /// reaches LoadSelectedComponent through the ModelSelected subscription made in Start.
        /// </summary>
        public void AddComponent(bool isOn)
        {
            if (isOn)
            {
                _layoutMenuManager.ComponentVM.Show();
            }
            else
            {
                _layoutMenuManager.ComponentVM.Exit();
            }
        }

        public void DeleteMode(bool isOn)
        {
            SetInteractionMode(InteractionMode.ComponentDelete, isOn);
        }

        /// <summary>
        /// Updates the grab toggle icon and the quick-select icon, then stores the mode in
        /// ApplicationManager. Start reads it back through InitialisePreviousGrabMode the next time
        /// a layout opens.
        /// </summary>
        public void SetGrabMode(GrabManager.GrabMode grabMode)
        {
            var sprite = GetSpriteForGrabMode(grabMode);

            _grabToggle.SetIconSprite(sprite);
            MenuRowLayoutManipulate.Instance.MenuRowLayoutManipulateQuickSelectable.SetSprite(sprite);

            ApplicationManager.Instance.PreviousGrabMode = grabMode;
        }

        /// <summary>
        /// Maps the focus source and hand count to a GrabMode. Example: ProximitySourced with
        /// twoHanded true gives ProximityDouble.
        /// </summary>
        public GrabManager.GrabMode GetGrabMode(GazeManager.FocusedObjectSource grabType, bool twoHanded)
        {
            switch (grabType)
            {
                case GazeManager.FocusedObjectSource.LaserSourced:
                    return !twoHanded ? GrabManager.GrabMode.LaserSingle : GrabManager.GrabMode.LaserDouble;
                case GazeManager.FocusedObjectSource.ProximitySourced:
                    return !twoHanded ? GrabManager.GrabMode.ProximitySingle : GrabManager.GrabMode.ProximityDouble;
                default:
                    // Any source that is not handled and ranks above LaserSourced is logged; every
                    // unmatched source then falls back to a laser mode.
                    if (grabType > GazeManager.FocusedObjectSource.LaserSourced)
                    {
                        Debug.LogError("Unhandled Focused Object Source in LayoutBehaviour.GetGrabMode: " + grabType.ToString());
                    }
                    return !twoHanded ? GrabManager.GrabMode.LaserSingle : GrabManager.GrabMode.LaserDouble;
            }
        }

        public Sprite GetSpriteForGrabMode(GrabManager.GrabMode grabMode)
        {
            switch (grabMode)
            {
                case GrabManager.GrabMode.LaserSingle:
                    return _laserSingleSprite;

                case GrabManager.GrabMode.LaserDouble:
                    return _laserDoubleSprite;

                case GrabManager.GrabMode.ProximitySingle:
                    return _proximitySingleSprite;

                case GrabManager.GrabMode.ProximityDouble:
                    return _proximityDoubleSprite;

                default:
                    // An unknown grab mode shows the laser single sprite, matching the fallback in
                    // GetGrabMode.
                    return _laserSingleSprite;
            }
        }

        /// <summary>
        /// Enters or leaves ComponentGrab mode. When two-handed grab is selected, the left hand's
        /// grab and pointer follow the same state. The summon menu buttons are hidden when grab
        /// turns off and shown only when two-handed grab turns on. The controller canvas is
        /// repositioned and listeners are told last.
        /// </summary>
        public void GrabModeEnabled(bool isOn)
        {
            ActivateGrabMode(isOn);

            // Buttons are hidden first; the two-handed branch below may show them again in the
            // same call.
            if (!isOn)
            {
                ControllerCanvasManager.Instance.SetSummonMenuButtonsVisibility(false);
            }

            // Only two-handed grab drives the left controller; single-handed grab leaves it
            // unchanged.
            if (_grabModeTwoHandedToggle.isOn)
            {
                DisplayTwoHandedGrabMode(isOn);
                if (isOn)
                {
                    ControllerCanvasManager.Instance.SetSummonMenuButtonsVisibility(true);
                }
            }

            // Runs in every case, after the button visibility has settled.
            ControllerCanvasManager.Instance.PositionControllerCanvas();

            // Pass event to listeners
            OnGrabTogglePressed?.Invoke(isOn);
        }

        public void OnLaserManipulationToggleValueChanged(bool isOn)
        {
            GrabPointerSelectionMode(isOn, true);
        }

        /// <summary>
        /// Switching on changes the focus source and, through ChangeGrabSelectionMode, also enters
        /// grab mode. Switching off changes nothing here. sendAction false lets a caller set the
        /// mode without raising OnGrabModeLaserManipulationTogglePressed.
        /// </summary>
        public void GrabPointerSelectionMode(bool isOn, bool sendAction)
        {
            if (isOn)
            {
                ChangeGrabSelectionMode(GazeManager.FocusedObjectSource.LaserSourced);
            }

            if (sendAction)
            {
                OnGrabModeLaserManipulationTogglePressed?.Invoke(isOn);
            }
        }

        public void OnProximityManipulationToggleValueChanged(bool isOn)
        {
            GrabProximitySelectionMode(isOn, true);
        }

        /// <summary>
        /// Proximity counterpart of GrabPointerSelectionMode with the same on-only behaviour and
        /// the same event gate.
        /// </summary>
        public void GrabProximitySelectionMode(bool isOn, bool sendAction)
        {
            if (isOn)
            {
                ChangeGrabSelectionMode(GazeManager.FocusedObjectSource.ProximitySourced);
            }

            if (sendAction)
            {
                OnGrabModeProximityManipulationTogglePressed?.Invoke(isOn);
            }
        }

        /// <summary>
        /// Turning two-handed off first ends any grab held by the left hand, then the left
        /// controller is shown or hidden. The grab mode is rebuilt from the proximity toggle, with
        /// laser as the fallback, and the focus source is pushed to every grab behaviour. Listeners
        /// are told last.
        /// </summary>
        public void GrabTwoHandedSelectionMode(bool isOn)
        {
            // dirty fix to two handed mode not releasing
            if (!isOn && _grabManager != null)
            {
                _grabManager.TerminateGrabForHand(ControllerHandedness.Left, isLayoutExit:false);
            }

            //In two handed mode swap out the Grab ghost toggle for an Auto Rotate ghost
            DisplayTwoHandedGrabMode(isOn);

            GrabManager.GrabMode grabMode;
            GazeManager.FocusedObjectSource selectionMode;

            // Proximity wins only when its toggle is on; in every other case the laser source is
            // used. Example: proximity on and isOn true gives ProximityDouble.
            if (_grabModeProximityManipulationToggle.isOn)
            {
                selectionMode = GazeManager.FocusedObjectSource.ProximitySourced;
                grabMode = isOn ? GrabManager.GrabMode.ProximityDouble : GrabManager.GrabMode.ProximitySingle;
            }
            else
            {
                selectionMode = GazeManager.FocusedObjectSource.LaserSourced;
                grabMode = isOn ? GrabManager.GrabMode.LaserDouble : GrabManager.GrabMode.LaserSingle;
            }

            // Updates icons and PreviousGrabMode before the grab behaviours change focus source.
            SetGrabMode(grabMode);

            // Every grab behaviour gets the same source, whichever hand it belongs to.
            foreach (var grabBehaviour in GrabManager.Instance.GrabBehaviours)
            {
                grabBehaviour.ChangeFocusSource(selectionMode);
            }

            // Pass event to listeners
            OnGrabModeTwoHandedTogglePressed?.Invoke(isOn);
        }

        public void GroupMode(bool isOn)
        {
            SetInteractionMode(InteractionMode.ComponentGrouping, isOn);
        }

        public void IncrementMode(bool isOn)
        {
            IncrementMove = isOn;
        }

        public void Info(bool isOn)
        {
            ApplicationManager.Instance.SetShowMetaDataVisibility(isOn);
        }

        public void LockMode(bool isOn)
        {
            SetInteractionMode(InteractionMode.ComponentLock, isOn);
        }

        /// <summary>
        /// On selects inches, off selects millimetres. Start sets the toggle from the current unit,
        /// so the two stay in step.
        /// </summary>
        public void MeasureUnits(bool isOn)
        {
            MeasurementConfiguration.DimensionUnits = isOn ? MeasurementUnitType.Inches : MeasurementUnitType.Millimeters;
        }

        /// <summary>
        /// Every grab behaviour is switched together, so both hands share the multi-select state.
        /// </summary>
        public void MultiSelectMode(bool isOn)
        {
            foreach (var grabBehaviour in GrabManager.Instance.GrabBehaviours)
            {
                grabBehaviour.SetMultiSelect(isOn);
            }
        }

        public void PositionMode(bool isOn)
        {
            SetInteractionMode(InteractionMode.SceneryPosition, isOn);
        }

        public void ReorientMode(bool isOn)
        {
            SetInteractionMode(InteractionMode.Reorient, isOn);
        }

        public void ToolMode(bool isOn)
        {
            SetInteractionMode(InteractionMode.ToolEquipped, isOn);
        }

        public void SaveLayout()
        {
            ProductionLayoutManager.Instance.SaveCurrentExperience(false, null, true);
        }

        public void SaveAsNewLayout()
        {
            ProductionLayoutManager.Instance.SaveAsNewExperience(false, null, true, false, null);
        }

        public void SetIncrementModeOn()
        {
            _layoutMenuManager.SetIncrementToggle(true);
        }

        /// <summary>
        /// Does nothing unless the state changes. Otherwise it sends the local choice to the
        /// listener and applies it locally. Remote changes come in through HandleActionTableMode,
        /// which does not send.
        /// </summary>
        public void TableView(bool isOn)
        {
            if (_isTableMode != isOn)
            {
                // send the local user's decision to table mode
                if (_actionListener != null)
                {
                    _actionListener.TableView(isOn);
                }

                // synch with all clients in-case anyone decides to change other's tableview
                SetTableView(isOn);
            }
        }

        public void UngroupMode(bool isOn)
        {
            SetInteractionMode(InteractionMode.Ungroup, isOn);
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Only Movable components are deleted with undo support. The listener is told, an undo
        /// action is recorded and sent to the undo listener, any alternative models are destroyed,
        /// and then the object is removed. Point clouds of any other layout type are removed with
        /// only a listener message. Any other type with pointCloud false is left untouched, so
        /// locked components are not deleted here.
        /// </summary>
        public void DeleteComponentByInstance(ComponentInstance instance, bool posedModel = false, bool pointCloud = false)
        {
            var layoutData = _compManager.GetLayoutData(instance.gameObject);

            if (layoutData.Type == ComponentType.Movable)
            {
                if (_actionListener != null)
                {
                    _actionListener.ComponentRemove(instance.InstanceId, true);
                }

                // Posed models are recorded by file name because they are reloaded by name, as
                // PosedComponentAdded does through GetPoseableModelByName.
                if (posedModel)
                {
                    UndoManager.Instance.Add(new DeletePosedAction(instance.InstanceId, instance.CadFile.Name, instance.transform.localPosition, instance.transform.localRotation, true));

                    // Force clear any manipulations as they are not smart enough
                    // to detect missing pose objects
                    if (instance.transform.parent.GetComponentInChildren<ManipulationHandler>())
                    {
                        // global:: is required because this class has a property named
                        // ManipulationManager, and inside the class that name would resolve to the
                        // property instead of the type.
                        global::ManipulationManager.Instance.ForceManipulationReset();
                    }

                    if (ApplicationManager.Instance.UndoActionListener != null)
                    {
                        ApplicationManager.Instance.UndoActionListener.DeletePosed(instance.InstanceId, instance.CadFile.Name, instance.transform.localPosition, instance.transform.localRotation, true);
                    }
                }
                else
                {
                    // Records the model id, local pose and additive experiences, the same values
                    // AddAction stores when LoadComponent adds a model.
                    UndoManager.Instance.Add(new DeleteAction(instance.InstanceId, instance.ModelId, instance.transform.localPosition, instance.transform.localRotation, true, layoutData.AdditiveExperiences));

                    if (ApplicationManager.Instance.UndoActionListener != null)
                    {
                        ApplicationManager.Instance.UndoActionListener.Delete(instance.InstanceId, instance.ModelId, instance.transform.localPosition, instance.transform.localRotation, true, layoutData.AdditiveExperiences);
                    }
                }

                // destroy any components of alternative models
                if (instance.OriginalComponentModel != null)
                {
                    // Alternative components are destroyed before the original is removed, so none
                    // of them outlives it.
                    instance.OriginalComponentModel.DestroyAlterativeComponents();
                }

                RemoveComponent(instance.InstanceId, true);
            }
            else if (pointCloud)
            {
                // No undo entry is recorded for point cloud removal on this path.
                if (_actionListener != null)
                {
                    _actionListener.PointCloudRemove(instance.InstanceId);
                }

                RemoveComponent(instance.InstanceId, true);
            }
        }

        /// <summary>
        /// The toggle event is raised after the mode switch, so listeners see the new mode.
        /// </summary>
        public void ManipulationBoxMode(bool isOn)
        {
            SetInteractionMode(InteractionMode.ManipulationBox, isOn);

            OnManipulationBoxTogglePressed?.Invoke(isOn);
        }

        /// <summary>
        /// Acts only on switching on. The linked toggle's previous state is passed to
        /// ChangeManipulationBoxMode before the toggle is forced on, so the manager can tell
        /// whether the box mode was already on.
        /// </summary>
        public void ManipulationBoxComponentSelectionMode(bool isOn)
        {
            if (isOn)
            {
                // Move to Component selection
                _manipulationManager.ChangeManipulationBoxMode(global::ManipulationManager.ManipulationBoxMode.ComponentManipulation, _manipulationBoxToggle.LinkedToggle.isOn);
                // The linked toggle is set after the mode change; setting it earlier would pass
                // true in every case.
                _manipulationBoxToggle.LinkedToggle.isOn = true;
            }
        }

        /// <summary>
        /// Root counterpart of ManipulationBoxComponentSelectionMode with the same ordering of mode
        /// change and toggle.
        /// </summary>
        public void ManipulationBoxRootSelectionMode(bool isOn)
        {
            if (isOn)
            {
                // Move to Root selection
                _manipulationManager.ChangeManipulationBoxMode(global::ManipulationManager.ManipulationBoxMode.RootManipulation, _manipulationBoxToggle.LinkedToggle.isOn);
                _manipulationBoxToggle.LinkedToggle.isOn = true;
            }
        }

        public void ChecklistPinMode(bool isOn)
        {
            SetInteractionMode(InteractionMode.ChecklistPin, isOn);
        }

        public void ChecklistPartNodeSelect(bool isOn)
        {
            SetInteractionMode(InteractionMode.ChecklistPartNodeSelect, isOn);
        }

        public void ComponentManipulationAnalysisPartSelect(bool isOn)
        {
            SetInteractionMode(InteractionMode.CMASelectPart, isOn);
        }

        public void CopyPasteMode(bool isOn)
        {
            SetInteractionMode(InteractionMode.CopyPaste, isOn);
        }

        public void OrthogonalAnimationMovePartSelect(bool isOn)
        {
            SetInteractionMode(InteractionMode.OrthogAnimSelectPart, isOn);
        }

        /// <summary>
        /// Passes true for loadAsComponent, so a pasted copy is always loaded as a component, even
        /// from a scenery file.
        /// </summary>
        public void LoadCopiedComponent(CADFile file, CadFileExperience experience, bool enableGrab = false, Action<Transform> onCompleteAction = null)
        {
            LoadComponent(file, experience, enableGrab, onCompleteAction, true);
        }
        #endregion Public Methods

        #region Private Methods

        #region Undo/Redo

        /// <summary>
        /// Needs an active layout and something to undo; otherwise a fail sound plays, or nothing
        /// happens when inactive. Undoing changes to a large file asks for confirmation first.
        /// Otherwise a toast with the action's icon and description is shown and the asynchronous
        /// undo is started without being awaited.
        /// </summary>
        public void Undo()
        {
            if (_isActive)
            {
                if (UndoManager.Instance.CanUndo)
                {
                    if (UndoManager.Instance.IsConfirmRequiredForUndo)
                    {
                        // The dialog runs the undo only on Yes; no sound or toast is shown on this
                        // path.
                        InteractionMenuManager.Instance.QuestionDlg.Show(
                            "Undo " + UndoManager.Instance.UndoAction.ShortDescription + "\nAre you sure that you want to undo changes to a large file?",
                            EDialogButtons.YesNo,
                            async () => await UndoManager.Instance.UndoAsync());
                    }
                    else
                    {
                        // The action is read before UndoAsync runs, so the toast describes the
                        // step being undone rather than the next one.
                        var undoAction = UndoManager.Instance.UndoAction;
                        InteractionMenuManager.Instance.ToastPopup.Show(BaseUndoActionIconManager.GetSprite(undoAction), "Undo: " + undoAction.ShortDescription);
                        _ = UndoManager.Instance.UndoAsync();
                        AudioFeedbackManager.Instance.Tap();
                    }
                }
                else
                {
                    AudioFeedbackManager.Instance.Fail();
                }
            }
        }

        /// <summary>
        /// Offered only while the layout is active, there is something to undo, and no
        /// GuidesManager instance exists; it always asks for confirmation.
        /// </summary>
        public void UndoAll()
        {
            if (_isActive
                && UndoManager.Instance.CanUndo
                && GuidesManager.Instance == null)
            {
                InteractionMenuManager.Instance.QuestionDlg.Show("Are you sure that you want to undo all changes?", EDialogButtons.YesNo, UndoManager.Instance.UndoAll);
            }
        }

        /// <summary>
        /// Mirror of Undo for the redo stack, with the same confirmation rule for large files and
        /// the same toast and sounds.
        /// </summary>
        public void Redo()
        {
            if (_isActive)
            {
                if (UndoManager.Instance.CanRedo)
                {
                    if (UndoManager.Instance.IsConfirmRequiredForRedo)
                    {
                        InteractionMenuManager.Instance.QuestionDlg.Show(
                            "Redo " + UndoManager.Instance.RedoAction.ShortDescription + "\nAre you sure that you want to redo changes to a large file?",
                            EDialogButtons.YesNo,
                            async () => await UndoManager.Instance.RedoAsync());
                    }
                    else
                    {
                        var redoAction = UndoManager.Instance.RedoAction;
                        InteractionMenuManager.Instance.ToastPopup.Show(BaseUndoActionIconManager.GetSprite(redoAction), "Redo: " + redoAction.ShortDescription);
                        _ = UndoManager.Instance.RedoAsync();
                        AudioFeedbackManager.Instance.Tap();
                    }
                }
                else
                {
                    AudioFeedbackManager.Instance.Fail();
                }
            }
        }

        #endregion Undo/Redo
        /// <summary>
        /// Switching on unhooks undo and redo first, then turns on hide/show through
        /// MultiUserManager when it exists, otherwise through VRStart. Switching off reverses that
        /// order, so the gestures are handed back only after hide/show has released them.
        /// </summary>
        public void HideShow(bool isOn)
        {
            if (isOn)
            {
                UndoRedo(false);

                if (MultiUserManager.Instance != null)
                {
                    MultiUserManager.Instance.SetHideShow(true);
                }
                else
                {
                    VRStart.Instance.SetHideShow(true);
                }
            }
            else
            {
                if (MultiUserManager.Instance != null)
                {
                    MultiUserManager.Instance.SetHideShow(false);
                }
                else
                {
                    VRStart.Instance.SetHideShow(false);
                }

                UndoRedo(true);
            }
        }

        /// <summary>
        /// Loads a model at a given pose and forwards the add, plus the pose for components, to the
        /// listener. It then waits for the load callback. The callback places the transform,
        /// registers it with UndoManager, refreshes the component view and adds navigation meshes.
        /// It releases the semaphore in finally, so the wait ends even if that work throws.
        /// </summary>
        public async Task ComponentAddedAsync(int instanceId, Guid modelId, bool isComponent, Vector3 position, Quaternion rotation, List<Guid> additiveExperiences)
        {
            // find file based on model id
            var file = await BaseLibraryManager.Instance.GetCADFileFromGUIDAsync(modelId);

            // prep a semaphore to suspend flow at end - this function was a background thread before
            // to let the main thread do its thing so we also attempt to do it from the main thread
            var semaphore = new SemaphoreSlim(0);

            // file is passed on even when the lookup returned null; unlike ComponentAdd there is
            // no missing-model branch here.
            ProductionLayoutManager.Instance.LoadModel(file,
                instanceId,
                isComponent,
                false,
                resultTransform =>
                {
                    try
                    {
                        if (resultTransform != null)
                        {
                            UndoManager.Instance.SetTransform(instanceId, resultTransform);
                            // The pose is applied in local space after UndoManager has the
                            // transform, so the transform stays tied to this instance id.
                            resultTransform.localPosition = position;
                            resultTransform.localRotation = rotation;
                            _layoutMenuManager.ComponentVM.RefreshView(_layoutMenuManager.ComponentVM.CurrentDataViewMode != EDataViewMode.Scenery);

                            if (NavigationManager.Instance != null)
                            {
                                NavigationManager.Instance.AddMeshes(resultTransform);
                            }
                        }
                    }
                    finally
                    {
                        // Released whether or not resultTransform was null, so a failed load does
                        // not hold the caller for the full timeout.
                        semaphore.Release();
                    }
                },
                additiveExperiences
            );

            // The add is sent before the local load finishes; other clients then queue any
            // transform until their copy exists.
            if (_actionListener != null)
            {
                ((ILayoutActionListenerBase)_actionListener).ComponentAdd(instanceId, modelId, isComponent, additiveExperiences);

                if (isComponent)
                {
                    _actionListener.ComponentTransform(instanceId, position, rotation.eulerAngles);
                }
            }

            // Waits at most 30000 ms. The result of WaitAsync is not checked, so the method
            // returns the same way after a timeout as after completion.
            await semaphore.WaitAsync(30000);
        }

        /// <summary>
        /// Tells the listener, removes the object synchronously, then clears the UndoManager
        /// mapping for the id by passing null.
        /// </summary>
        [Obsolete]
        public void ComponentDeleted(int instanceId, bool isComponent)
        {
            if (_actionListener != null)
            {
                _actionListener.ComponentRemove(instanceId, isComponent);
            }

            RemoveComponent(instanceId, isComponent);
            UndoManager.Instance.SetTransform(instanceId, null);
        }

        /// <summary>
        /// Same order as ComponentDeleted, but the removal is awaited before the undo mapping is
        /// cleared.
        /// </summary>
        public async Task ComponentDeletedAsync(int instanceId, bool isComponent)
        {
            if (_actionListener != null)
            {
                _actionListener.ComponentRemove(instanceId, isComponent);
            }

            await RemoveComponentAsync(instanceId, isComponent);

            UndoManager.Instance.SetTransform(instanceId, null);
        }

        /// <summary>
        /// The load callback registers the transform with UndoManager, applies the pose and
        /// refreshes the view. Unlike ComponentAddedAsync it does not check the transform for null
        /// and is not awaited. The add and the pose are forwarded to the listener at once.
        /// </summary>
        public void PosedComponentAdded(int instanceId, string poseableName, Vector3 position, Quaternion rotation)
        {
            ProductionLayoutManager.Instance.LoadPosedModel(PoseableModelManager.Instance.GetPoseableModelByName(poseableName), instanceId, false,
                resultTransform =>
                {
                    UndoManager.Instance.SetTransform(instanceId, resultTransform);
                    resultTransform.localPosition = position;
                    resultTransform.localRotation = rotation;
                    _layoutMenuManager.ComponentVM.RefreshView(true);
                });

            if (_actionListener != null)
            {
                _actionListener.PosedComponentAdd(instanceId, poseableName);
                _actionListener.ComponentTransform(instanceId, position, rotation.eulerAngles);
            }
        }

        /// <summary>
        /// Reloads a point cloud under a known instance id and tells the listener. Unlike
        /// LoadPointCloud it adds no undo entry and sends nothing to the undo action listener.
        /// </summary>
        public void AddPointCloudUndoHandler(int instanceId, Guid id, uint readOneInEvery)
        {
            var file = PointCloudManager.Instance.GetPointCloudFile(id);
            ProductionLayoutManager.Instance.LoadPointCloud(file, instanceId, readOneInEvery);

            if (_actionListener != null)
            {
                _actionListener.PointCloudAdd(instanceId, id, readOneInEvery);
            }
        }


        /// <summary>
        /// Forwards the lock, applies it, and shows the locked box only while Lock mode is active;
        /// in any other mode the box stays as it was.
        /// </summary>
        public void ComponentLocked(int instanceId)
        {
            if (_actionListener != null)
            {
                _actionListener.ComponentLock(instanceId);
            }

            LockComponent(instanceId);

            if (_activeInteraction == InteractionMode.ComponentLock)
            {
                _compManager.GetComponentForInstance(instanceId).ShowBoundingBox(boxLockedMaterial);
            }
        }

        /// <summary>
        /// In Lock mode the box is switched to the highlight material and then hidden, so an
        /// unlocked component no longer shows the locked box.
        /// </summary>
        public void ComponentUnlocked(int instanceId)
        {
            if (_actionListener != null)
            {
                _actionListener.ComponentUnlock(instanceId);
            }

            UnlockComponent(instanceId);

            if (_activeInteraction == InteractionMode.ComponentLock)
            {
                var instance = _compManager.GetComponentForInstance(instanceId);
                instance.ShowBoundingBox(boxHighlightMaterial);
                instance.HideBoundingBox();
            }
        }

        /// <summary>
        /// Each member goes through ComponentUnlocked, so every unlock is sent to the listener on
        /// its own.
        /// </summary>
        public void ComponentGroupUnlock(int groupID)
        {
            var groupedComponents = GroupingManager.Instance.GetGroupedComponentCollection(groupID);
            foreach (var component in groupedComponents)
            {
                ComponentUnlocked(component.InstanceId);
            }
        }

        public bool IsProcessingActions()
        {
            return _isProcessingActions;
        }

        /// <summary>
        /// Create a new point cloud of our own
        /// </summary>
        /// <param name="file"></param>
        public void LoadPointCloud(CADFile file, uint readOneInEvery)
        {
            // The new instance id comes from the component manager's CurrentInstanceId, the same
            // source LoadComponent uses.
            var instanceId = _compManager.CurrentInstanceId();

            // not using a callback here since we assume we are the owner of this point cloud
            ProductionLayoutManager.Instance.LoadPointCloud(file, instanceId, readOneInEvery);
            // Recorded straight after the load request rather than in a callback, so the undo
            // entry exists even before the cloud finishes loading.
            UndoManager.Instance.Add(new AddPointCloudAction(instanceId, file.Id, readOneInEvery));

            // send to everyone else
            if (ApplicationManager.Instance.UndoActionListener != null)
            {
                ApplicationManager.Instance.UndoActionListener.AddPointCloud(instanceId, file.Id, readOneInEvery);
            }
            if (_actionListener != null)
            {
                _actionListener.PointCloudAdd(instanceId, file.Id, readOneInEvery);
            }
        }

        public void DeletePointCloud(int instanceId)
        {
            var instance = _compManager.GetComponentForInstance(instanceId);

            // delete
            DeleteComponentByInstance(instance, false, true);
        }

        /// <summary>
        /// Every grab behaviour gets the same snap setting.
        /// </summary>
        public void GrabGhostSnapToggleValueChanged(bool shouldSnap)
        {
            foreach (var grabBehaviour in GrabManager.Instance.GrabBehaviours)
            {
                grabBehaviour.IsGrabSnapToggleOn = shouldSnap;
            }
        }

        /// <summary>
        /// Subscribed to ComponentVM.ExitScene in Start and unsubscribed in OnDestroy; its body is
        /// empty.
        /// </summary>
        private void CloseSelection()
        {
        }

        /// <summary>
        /// Callback that Delete mode hands to selectionBehaviour. It ignores clicks over UI. For
        /// scenery it asks before removing, unless the scenery is the AssemblyManager's own
        /// CadFile, in which case nothing happens. For components it asks only when comments
        /// reference the instance.
        /// </summary>
        private void DeleteComponent()
        {
            if (_pointerRayHandler.IsOnUI) return;
            var gameObject = _pointerRayHandler.FocusedObject;
            if (gameObject != null)
            {
                SceneryAssembly scenery = gameObject.GetComponentInParent<SceneryAssembly>();
                if (scenery != null)
                {
                    // Scenery whose CadFile matches AssemblyManager's file is never offered for
                    // removal.
                    if (scenery.CadFile != AssemblyManager.Instance.CadFile)
                    {
                        InteractionMenuManager.Instance.QuestionDlg.Show(
                        string.Format("<b>{0}</b>\nAre you sure that you want to remove the scenery assembly?", scenery.ModelName),
                        EDialogButtons.YesNo,
                        () => RemoveFocusedScenery(scenery));
                    }
                }
                else
                {
                    ComponentInstance instance = gameObject.GetComponentInParent<ComponentInstance>();

                    if (instance != null)
                    {
                        // BaseCommentsManager may be absent; without it the component is deleted
                        // with no prompt.
                        if (BaseCommentsManager.Instance != null && BaseCommentsManager.Instance.HasCommentsForInstance(instance.InstanceId))
                        {
                            // ask for confirmation
                            InteractionMenuManager.Instance.QuestionDlg.Show(
                                "Removing the component will lose all comment references\n\nAre you sure?",
                                EDialogButtons.YesNo,
                                () => DeleteComponentInstance(instance));
                        }
                        else
                        {
                            DeleteComponentInstance(instance);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// When the hit object belongs to an alternative component model, the delete is redirected
        /// to the original component's instance. The posed-model flag is read only when no
        /// alternative model is involved.
        /// </summary>
        private void DeleteComponentInstance(ComponentInstance instance)
        {
            bool posedModel = false;

            AlternativeComponentModel alternativeComponent = instance.GetComponentInParent<AlternativeComponentModel>();
            // Unity objects convert to bool, so this is false for a destroyed or missing
            // AlternativeComponentModel as well as for null.
            if (alternativeComponent)
            {
                instance = alternativeComponent.OriginalComponentModel.ComponentInstance;
            }
            else if (instance.CadFile != null)
            {
                posedModel = instance.CadFile.IsPosedModel;
            }

            DeleteComponentByInstance(instance, posedModel);
        }

        /// <summary>
        /// Removes the ruler under the pointer when the layout is active, or when the ruler belongs
        /// to this client even while inactive. Tap and fail sounds play at the ruler's position.
        /// </summary>
        private void DeleteMeasurement()
        {
            var gameObject = _pointerRayHandler.FocusedObject;

            if (gameObject != null)
            {
                RulerLine ruler = gameObject.GetComponentInParent<RulerLine>();

                // GetComponentInParent lets a hit on any child of the ruler find the RulerLine.
                if (ruler != null)
                {
                    // check if in layout
                    if (_isActive || ruler.IsClientRuler)
                    {
                        AudioFeedbackManager.Instance.Tap(ruler.transform.position);
                        ruler.Remove();
                    }
                    else
                    {
                        AudioFeedbackManager.Instance.Fail(ruler.transform.position);
                    }
                }
            }
        }

        /// <summary>
        /// Subscribed to ComponentVM.ModelSelected in Start; a model picked in the browser is
        /// loaded with grab enabled by default and not forced to be a component.
        /// </summary>
        private void LoadSelectedComponent(CADFile file, CadFileExperience experience, bool enableGrab = true, Action<Transform> onCompleteAction = null)
        {
            LoadComponent(file, experience, enableGrab, onCompleteAction, false);
        }

        /// <summary>
        /// Follows one of three paths. A Cintoo project loads without grab. A posed model loads by
        /// name and records undo in its callback. Any other file becomes a component or scenery,
        /// collects its additive experiences, records undo in its callback, tells the listener and
        /// ends alignment. Grab mode is switched on at the end when enableGrab is still true.
        /// </summary>
        private async Task LoadComponent(CADFile file, CadFileExperience experience, bool enableGrab = true, Action<Transform> onCompleteAction = null, bool loadAsComponent = false)
        {
            var instanceId = _compManager.CurrentInstanceId();
            List<Guid> additiveExperiences = new List<Guid>();

            // find the id of the new model
            if (!string.IsNullOrEmpty(file.CintooId))
            {
                ProductionLayoutManager.Instance.LoadCintooProject(file);
                // Cintoo projects never switch grab mode on, whatever the caller asked.
                enableGrab = false;

                if (_actionListener != null)
                {
                    _actionListener.OpenCintooProject(file.CintooId);
                }
            }
            else if (file.IsPosedModel)
            {
                // The undo entry and the undo listener message are created in the callback,
                // because they need the loaded transform's local pose.
                ProductionLayoutManager.Instance.LoadPosedModel(file, instanceId, true, trans =>
                {
                    onCompleteAction?.Invoke(trans);

                    UndoManager.Instance.Add(new AddPosedAction(instanceId, file.Name, trans.localPosition, trans.localRotation, true));

                    if (ApplicationManager.Instance.UndoActionListener != null)
                    {
                        ApplicationManager.Instance.UndoActionListener.AddPosed(instanceId, file.Name, trans.localPosition, trans.localRotation, true);
                    }

                    _layoutMenuManager.ComponentVM.RefreshView(_layoutMenuManager.ComponentVM.CurrentDataViewMode != EDataViewMode.Scenery);
                });

                if (_actionListener != null)
                {
                    // Posed models are announced by name, matching PoseableComponentAdd on the
                    // receiving side.
                    _actionListener.PosedComponentAdd(instanceId, file.Name);
                }
            }
            else
            {
                // check to see if we are loading a Scenery base model - but as a component
                bool loadAsComponentType = false;
                // A slice whose base model is a scenery file is treated as scenery as well.
                if (file.BaseModelCADFile != null)
                {
                    loadAsComponentType = BaseLibraryManager.Instance.IsSceneryFile(file.BaseModelCADFile);
                }

                // Worked through: a part file with no scenery base gives true. A scenery file, or
                // a slice of one, gives false unless LoadSceneryAsComponent or loadAsComponent is
                // set, and either flag forces true.
                bool isComponent = (!BaseLibraryManager.Instance.IsSceneryFile(file) && !loadAsComponentType ||
                                       _layoutMenuManager.ComponentVM.LoadSceneryAsComponent) || loadAsComponent;

                // With an explicit experience the file id and a copy of the experience go into
                // ExperienceData, and no additive experiences are collected.
                if (experience != null)
                {
                    ExperienceData.ModelId = file.Id;
                    ExperienceData.Experience = new CadFileExperience(experience);
                    Debug.LogError(string.Format("Experience not recognised for Layouts: {0}", ExperienceData.Experience.ExperienceType));
                }
                else if (file.Experiences != null)
                {
                    // Only PMI and Animation experiences are collected; their ids go to LoadModel,
                    // the undo entry and the listener.
                    for (var i = 0; i < file.Experiences.Length; i++)
                    {
                        var expType = file.Experiences[i].ExperienceType;
                        if (expType == EExperienceType.PMI ||
                            expType == EExperienceType.Animation)
                        {
                            additiveExperiences.Add(file.Experiences[i].Id);
                        }
                    }
                }

                ProductionLayoutManager.Instance.LoadModel(file,
                    instanceId,
                    isComponent,
                    true, resultTransform =>
                    {
                        onCompleteAction?.Invoke(resultTransform);

                        if (resultTransform != null)
                        {
                            // Undo is recorded only when the load produced a transform, and after
                            // the caller's onCompleteAction has run.
                            UndoManager.Instance.Add(new AddAction(instanceId, file.Id, resultTransform.localPosition, resultTransform.localRotation, isComponent, additiveExperiences));

                            if (ApplicationManager.Instance.UndoActionListener != null)
                            {
                                ApplicationManager.Instance.UndoActionListener.Add(instanceId, file.Id, resultTransform.localPosition, resultTransform.localRotation, isComponent, additiveExperiences);
                            }

                            _layoutMenuManager.ComponentVM.RefreshView(_layoutMenuManager.ComponentVM.CurrentDataViewMode != EDataViewMode.Scenery);
                            MinimapManager.Instance.UpdateMapRender();
                        }
                    },additiveExperiences);

                Debug.LogFormat("In LoadComponent, sending ComponentAdd call with InstanceID = {0}, ModelID = {1}", instanceId, file.Id);

                // Slices are announced with both the output id and the base model id, so the
                // receiver can rebuild the output file through SliceComponentAdd.
                if (_actionListener != null)
                {
                    if (file.BaseModelCADFile != null)
                    {
                        _actionListener.SliceComponentAdd(instanceId, file.Id, file.BaseModelCADFile.Id, isComponent);
                    }
                    else
                    {
                        ((ILayoutActionListenerBase)_actionListener).ComponentAdd(instanceId, file.Id, isComponent, additiveExperiences);
                    }
                }

                // Any alignment in progress is ended once a regular model has been requested.
                if (AlignmentManager.Instance != null)
                {
                    AlignmentManager.Instance.EndAlignment();
                }
            }

            // Turned on through the menu toggle rather than SetInteractionMode, so the toggle
            // shows the change.
            if (enableGrab)
            {
                _layoutMenuManager.SetGrabModeToggle(true);
            }
        }

        /// <summary>
        /// Called on new model loaded, or called on from other users locking components, this will disable
        /// re-parenting, and the 2D panel will display the header that says the modle is under manipulation
        /// </summary>
        /// <param name="instanceId"></param>
        private void LockComponent(int instanceId)
        {
            // Needs the layout data and component to exist for the id. Queued locks run only after
            // ProcessActions has confirmed the instance, and local locks come from a picked
            // object.
            _compManager.GetLayoutDataById(instanceId).Type = ComponentType.Locked;
            var comp =  _compManager.GetComponentForInstance(instanceId);
            this.ManipulationManager.IfManipulatingDisableManipulation(comp);
            SwapComponentManager.Instance.SetComponentsLockedState(comp, ComponentType.Locked);

            OnComponentLockedStateChanged?.Invoke(instanceId, true);
        }

        /// <summary>
        /// Started from Awake only when a listener exists. Waits until the layout has loaded, then
        /// asks the server for its current state if a network client exists.
        /// </summary>
        private IEnumerator MonitorLayoutLoad()
        {
            // wait until we are finished loading the layout and all components
            yield return new WaitUntil(() =>
            {
                return ProductionLayoutManager.Instance.HasLayoutLoaded;
            });

            // check to see if we are in a collaboration
            if (BaseNetworkClientMain.Instance != null)
            {
                // ask the server for current state
                BaseNetworkClientMain.Instance.RequestState();
            }
        }
        
        /// <summary>
        /// Drains the pending-action queue. After waiting for ApplicationManager to finish loading,
        /// it polls every 0.5 s. Each instance that now exists has all its actions run and is
        /// removed. An instance still missing after more than 120 polls is dropped with a warning.
        /// The loop ends when the queue is empty, and then the flag is cleared.
        /// </summary>
        private IEnumerator ProcessActions()
        {
            var processed = new List<int>();
            Dictionary<int,int> failCounts = new();

            // ensure we do not have co-routines until everything is loaded from Application Manager
            if (!ApplicationManager.Instance.IsEverythingLoaded)
            {
                // Nothing is replayed before IsEverythingLoaded, even when the component already
                // exists.
                yield return new WaitUntil(() => ApplicationManager.Instance.IsEverythingLoaded);
            }

            // initial wait for everything to process
            do
            {
                // Uses real time, so the 0.5 s poll interval does not change with Time.timeScale.
                yield return new WaitForSecondsRealtime(0.5f); 

                processed.Clear();
                
                // Entries are not removed inside this loop, because changing a Dictionary while
                // enumerating it throws; ids are collected in processed and removed afterwards.
                foreach (var instanceActions in _actions)
                {
                    if (_compManager.HasComponentInstance(instanceActions.Key))
                    {
                        foreach (var actions in instanceActions.Value)
                        {
                            // fire action
                            actions.Value();
                        }

                        processed.Add(instanceActions.Key);
                    }
                    else
                    {
                        // Counts one miss per poll. Example: id 9 still missing on its 121st poll
                        // has a count of 121, which is above 120, so it is rejected after about
                        // 60.5 s.
                        if(failCounts.ContainsKey(instanceActions.Key)) failCounts[instanceActions.Key]++;
                        else failCounts.Add(instanceActions.Key,1);
                    }
                }

                foreach (var key in failCounts.Keys)
                {
                    if (failCounts[key] > 120)
                    {
                        Debug.LogWarning($"Rejecting failed action for instance {key} ({string.Join(',', _actions[key].Keys)})");
                        // A rejected id is removed with the processed ones, so its parked actions
                        // are discarded without running.
                        processed.Add(key);
                    }
                }

                // clear out processed ids 
                foreach (var key in processed)
                {   _actions.Remove(key);
                    // The miss count goes with the entry, so if the same id is queued again later
                    // its count starts from zero.
                    if(failCounts.ContainsKey(key)) failCounts.Remove(key);
                }
            }
            while (_actions.Count > 0);
            
            // Cleared only once the queue is empty; a request that arrives while the coroutine is
            // still running is picked up by the same loop.
            _isProcessingActions = false;
        }

        /// <summary>
        /// Resolves the id to a component or a scenery assembly and cleans up its references in
        /// navigation, hide/show, material swaps and outlines. It removes the object from the
        /// component manager, hides it and destroys it. For scenery it also destroys the enclosing
        /// root. When nothing is found it cancels a pending load for that id instead, and the
        /// minimap is redrawn in every case.
        /// </summary>
        [Obsolete]
        private void RemoveComponent(int instanceId, bool isComponent)
        {
            GameObject instance = null;

            if (isComponent)
            {
                var component = _compManager.GetComponentForInstance(instanceId);

                if (component != null)
                {
                    instance = component.gameObject;

                    // Checklists are told only about components; scenery removals skip this.
                    ChecklistsManager.Instance.NotifyLayoutsModelRemoved(component);
                }
            }
            else
            {
                var sceneryAssembly = _compManager.GetSceneryForInstance(instanceId);
                if (sceneryAssembly != null)
                {
                    instance = sceneryAssembly.gameObject;
                }
            }

            if (instance != null)
            {
                if (NavigationManager.Instance != null)
                {
                    NavigationManager.Instance.RemoveMeshes(instance.transform);
                }

                BaseHideShowManager.Instance.RemoveFromInstances(instance.transform);
                BaseSwapMaterialManager.Instance.RemoveModelReferences(instance.transform);
                BaseSwapMaterialManager.Instance.RemoveMaterialChanges(instanceId);
                BaseProductStructureManager.Instance.NetworkRemoveOutlineChanges(instanceId);

                Transform sceneryRoot = null;
                if (!isComponent)
                {
                    // Starts at the instance's parent and climbs until the node's grandparent is
                    // the component manager's transform. Example: for Manager/A/B/C/instance it
                    // starts at C, moves to B because C's grandparent is A, and stops at B, whose
                    // grandparent is Manager.
                    sceneryRoot = instance.transform.parent;

                    while (sceneryRoot.parent.parent != BaseComponentManagerBase.Instance.transform)
                    {
                        sceneryRoot = sceneryRoot.parent;
                    }
                }

                // Removed from the manager before it is hidden and destroyed. Destroy takes effect
                // at the end of the frame, so SetActive(false) is what hides the object in the
                // current frame.
                _compManager.Remove(instanceId, instance);
                instance.SetActive(false);

                Destroy(instance);

                if (sceneryRoot != null)
                {
                    Destroy(sceneryRoot.gameObject);
                }

                BaseAnimationManager.Instance.RemoveTrackedAnimationExperience(instanceId);

                _layoutMenuManager.ComponentVM.RefreshView(_layoutMenuManager.ComponentVM.CurrentDataViewMode != EDataViewMode.Scenery);
            }
            else
            {
                // An id that has no object yet may still be loading; cancelling the load stops it
                // from appearing after the remove.
                ProductionLayoutManager.Instance.CancelLoad(instanceId);
            }

            MinimapManager.Instance.UpdateMapRender();
        }

        /// <summary>
        /// Same steps as RemoveComponent, except that removal from the component manager is awaited
        /// before the object is hidden and destroyed.
        /// </summary>
        private async Task RemoveComponentAsync(int instanceId, bool isComponent)
        {
            GameObject instance = null;

            if (isComponent)
            {
                var component = _compManager.GetComponentForInstance(instanceId);

                if (component != null)
                {
                    instance = component.gameObject;

                    ChecklistsManager.Instance.NotifyLayoutsModelRemoved(component);
                }
            }
            else
            {
                var sceneryAssembly = _compManager.GetSceneryForInstance(instanceId);
                if (sceneryAssembly != null)
                {
                    instance = sceneryAssembly.gameObject;
                }
            }

            if (instance != null)
            {
                if (NavigationManager.Instance != null)
                {
                    NavigationManager.Instance.RemoveMeshes(instance.transform);
                }

                BaseHideShowManager.Instance.RemoveFromInstances(instance.transform);
                BaseSwapMaterialManager.Instance.RemoveModelReferences(instance.transform);
                BaseSwapMaterialManager.Instance.RemoveMaterialChanges(instanceId);
                BaseProductStructureManager.Instance.NetworkRemoveOutlineChanges(instanceId);

                Transform sceneryRoot = null;
                if (!isComponent)
                {
                    sceneryRoot = instance.transform.parent;

                    while (sceneryRoot.parent.parent != BaseComponentManagerBase.Instance.transform)
                    {
                        sceneryRoot = sceneryRoot.parent;
                    }
                }

                await _compManager.RemoveAsync(instanceId, instance);
                instance.SetActive(false);

                Destroy(instance);

                if (sceneryRoot != null)
                {
                    Destroy(sceneryRoot.gameObject);
                }

                BaseAnimationManager.Instance.RemoveTrackedAnimationExperience(instanceId);

                _layoutMenuManager.ComponentVM.RefreshView(_layoutMenuManager.ComponentVM.CurrentDataViewMode != EDataViewMode.Scenery);
            }
            else
            {
                ProductionLayoutManager.Instance.CancelLoad(instanceId);
            }

            MinimapManager.Instance.UpdateMapRender();
        }

        /// <summary>
        /// Confirmed removal of a scenery assembly. The listener is told, a DeleteAction is
        /// recorded with isComponent false and no additive experiences, and the undo listener is
        /// told. The scenery path of RemoveComponent then runs, and afterwards the assembly object
        /// is also removed, hidden and destroyed here.
        /// </summary>
        private void RemoveFocusedScenery(SceneryAssembly assy)
        {
            if (_actionListener != null)
            {
                _actionListener.ComponentRemove(assy.InstanceId, false);
            }

            UndoManager.Instance.Add(new DeleteAction(assy.InstanceId, assy.CadFile.Id, assy.transform.localPosition, assy.transform.localRotation, false, null));

            if (ApplicationManager.Instance.UndoActionListener != null)
            {
                ApplicationManager.Instance.UndoActionListener.Delete(assy.InstanceId, assy.CadFile.Id, assy.transform.localPosition, assy.transform.localRotation, false, null);
            }

            RemoveComponent(assy.InstanceId, false);

            BaseComponentManagerBase.Instance.Remove(assy.InstanceId, assy.gameObject);
            assy.gameObject.SetActive(false);
            Destroy(assy.gameObject);

            _layoutMenuManager.ComponentVM.RefreshView(_layoutMenuManager.ComponentVM.CurrentDataViewMode != EDataViewMode.Scenery);
            MinimapManager.Instance.UpdateMapRender();
        }

        /// <summary>
        /// Switches the single active mode. It returns early when switching on the mode that is
        /// already active, or switching off a mode that is not active. Example: while grab is
        /// active, LockMode(false) changes nothing. Otherwise it tears down the current mode first,
        /// then either sets up the new mode or goes to None and restores the right-hand tooltips.
        /// InteractionModeChanged is raised in both cases.
        /// </summary>
        private void SetInteractionMode(InteractionMode mode, bool isOn)
        {
            if (_activeInteraction == mode && isOn ||
                _activeInteraction != mode && !isOn)
            {
                return;
            }

            // reset current mode
            switch (_activeInteraction)
            {
                // Teardown runs for whatever mode was active, even when the call is switching on a
                // different mode.
                case InteractionMode.ComponentDelete:
                    DisplayLockedComponents(false);
                    selectionBehaviour.DisableSelection();
                    break;

                case InteractionMode.ComponentLock:
                    DisplayLockedComponents(false);
                    selectionBehaviour.DisableSelection();
                    selectionBehaviour.DisableSelection();
                    break;

                case InteractionMode.ComponentGrab:
                    GrabManager.Instance.DisableGrab();
                    break;

                case InteractionMode.SceneryPosition:
                    positionBehaviour.StopPositioning();
                    break;

                case InteractionMode.Reorient:
                    DisplayLockedComponents(false);
                    ResetComponentManager.Instance.NoLongerListenForGesture();
                    break;

                case InteractionMode.Ungroup:
                    ungroupManager.DisableUngroup();
                    break;

                case InteractionMode.ManipulationBox:
                    _manipulationManager.ToggleManipulation(false);
                    break;

                case InteractionMode.ChecklistPin:
                    UnityEngine.Debug.LogWarning("Leaving ChecklistPin mode");
                    _checklistsManager.SetInPinMode(false);
                    break;

                case InteractionMode.ChecklistPartNodeSelect:
                    UnityEngine.Debug.LogWarning("Leaving ChecklistPartSelect mode");
                    _checklistsManager.SetInPartSelectMode(false);
                    break;

                case InteractionMode.ToolEquipped:
                    _toolManager.ExitToolMode();
                    break;

                case InteractionMode.ComponentGrouping:
                    groupBehaviour.DisableGrouping();
                    break;

                case InteractionMode.CopyPaste:
                    _copyPasteManager.SetCopyPasteState(false);
                    break;

                case InteractionMode.CMASelectPart:
                    selectionBehaviour.DisableSelection();
                    break;

                case InteractionMode.OrthogAnimSelectPart:
                    selectionBehaviour.DisableSelection();
                    break;
            }

            // Only switching on installs a mode; switching off always ends at None.
            if (isOn)
            {
                _activeInteraction = mode;

                // instantiate new mode
                switch (_activeInteraction)
                {
                    case InteractionMode.ComponentDelete:
                        DisplayLockedComponents(true);
                        // Delete and Lock show the locked bounding boxes, so the user can see
                        // which components will not respond.
                        selectionBehaviour.EnableSelection(DeleteComponent, Color.red, true);
                        _controllerTooltipsManager.SetControllerTooltipMessage(ControllerHandedness.Right, ControllerTooltipsManager.ControllerTooltipType.Trigger, _deleteModeTooltipMessage, false);
                        break;

                    case InteractionMode.ComponentLock:
                        DisplayLockedComponents(true);
                        selectionBehaviour.EnableSelection(UserLockComponent, Color.grey, false);
                        _controllerTooltipsManager.SetControllerTooltipMessage(ControllerHandedness.Right, ControllerTooltipsManager.ControllerTooltipType.Trigger, _lockModeTooltipMessage, false);
                        break;

                    case InteractionMode.ComponentGrab:
                        // Grab is enabled one frame later, at the end of the frame, through
                        // DelayedGrabModeEnable; the tooltips below are set at once.
                        StartCoroutine(DelayedGrabModeEnable());
                        _controllerTooltipsManager.SetControllerTooltipMessage(ControllerHandedness.Right, ControllerTooltipsManager.ControllerTooltipType.Trigger, _grabModeTriggerTooltipMessage, false);
                        _controllerTooltipsManager.SetControllerTooltipMessage(ControllerHandedness.Right, ControllerTooltipsManager.ControllerTooltipType.Grip, _grabModeGripTooltipMessage, false);

                        // With two-handed grab on, the left controller gets the same trigger and
                        // grip messages as the right.
                        if (_grabModeTwoHandedToggle.isOn)
                        {
                            _controllerTooltipsManager.SetControllerTooltipMessage(ControllerHandedness.Left, ControllerTooltipsManager.ControllerTooltipType.Trigger, _grabModeTriggerTooltipMessage, false);
                            _controllerTooltipsManager.SetControllerTooltipMessage(ControllerHandedness.Left, ControllerTooltipsManager.ControllerTooltipType.Grip, _grabModeGripTooltipMessage, false);
                        }
                        break;

                    case InteractionMode.SceneryPosition:
                        positionBehaviour.StartPositioning();
                        break;

                    case InteractionMode.Reorient:
                        DisplayLockedComponents(true);
                        _controllerTooltipsManager.SetControllerTooltipMessage(ControllerHandedness.Right, ControllerTooltipsManager.ControllerTooltipType.Trigger, _resetOrientationTooltipMessage, false);
                        // Reorient mode waits for a gesture from ResetComponentManager rather than
                        // using selection.
                        ResetComponentManager.Instance.SetToListenForGesture();
                        break;

                    case InteractionMode.Ungroup:
                        ungroupManager.EnableUngroup();
                        _controllerTooltipsManager.SetControllerTooltipMessage(ControllerHandedness.Right, ControllerTooltipsManager.ControllerTooltipType.Trigger, _loadDetailUngroupModeTooltipMessage, false);
                        break;

                    case InteractionMode.ManipulationBox:
                        _manipulationManager.ToggleManipulation(true);
                        break;

                    case InteractionMode.ChecklistPin:
                        _checklistsManager.SetInPinMode(true);
                        _controllerTooltipsManager.SetControllerTooltipMessage(ControllerHandedness.Right, ControllerTooltipsManager.ControllerTooltipType.Trigger, _checklistPinModeTooltipMessage, false);
                        break;

                    case InteractionMode.ChecklistPartNodeSelect:
                        _checklistsManager.SetInPartSelectMode(true);
                        break;

                    case InteractionMode.ComponentGrouping:
                        groupBehaviour.EnableGrouping();
                        _controllerTooltipsManager.SetControllerTooltipMessage(ControllerHandedness.Right, ControllerTooltipsManager.ControllerTooltipType.Trigger, _groupingTooltipMessage, false);
                        break;

                    case InteractionMode.CopyPaste:
                        _copyPasteManager.SetCopyPasteState(true);

                        _controllerTooltipsManager.SetControllerTooltipMessage(ControllerHandedness.Right, ControllerTooltipsManager.ControllerTooltipType.Trigger, _copyPasteTriggerTooltipMessage, false);
                        _controllerTooltipsManager.SetControllerTooltipMessage(ControllerHandedness.Right, ControllerTooltipsManager.ControllerTooltipType.Grip, _copyPasteGripTooltipMessage, false);

                        break;

                    case InteractionMode.CMASelectPart:
                        // The analysis manager supplies this tooltip, so its text comes from
                        // there.
                        selectionBehaviour.EnableSelection(ComponentManipulationAnalysisPartSelect, Color.cyan, false);
                        _controllerTooltipsManager.SetControllerTooltipMessage(ControllerHandedness.Right, ControllerTooltipsManager.ControllerTooltipType.Trigger, _cmaManager.PartSelectTooltip, false);
                        break;

                    case InteractionMode.OrthogAnimSelectPart:
                        selectionBehaviour.EnableSelection(OrthogonalAnimationPartSelect, Color.cyan, false);
                        break;
                }

                InteractionModeChanged?.Invoke(_activeInteraction);
            }
            else
            {
                // Leaving a mode restores only the right controller's trigger and grip tooltips;
                // left-hand tooltips set by two-handed grab are handled in
                // DisplayTwoHandedGrabMode.
                _activeInteraction = InteractionMode.None;

                // DefaultControllerTooltipTexts
                _controllerTooltipsManager.RestoreDefaultControllerTooltipMessage(ControllerHandedness.Right, ControllerTooltipsManager.ControllerTooltipType.Trigger);
                _controllerTooltipsManager.RestoreDefaultControllerTooltipMessage(ControllerHandedness.Right, ControllerTooltipsManager.ControllerTooltipType.Grip);

                InteractionModeChanged?.Invoke(_activeInteraction);
            }
        }

        /// <summary>
        /// Stores the state and raises OnTabletopModeChanged, then syncs the menu toggle. Saving is
        /// allowed only outside tabletop view, while signed in, when not authoring, and either with
        /// no network client or as the presenter. Automatic navigation generation is off during
        /// tabletop view, and the scaling animation is started.
        /// </summary>
        private void SetTableView(bool isOn)
        {
            _isTableMode = isOn;

            OnTabletopModeChanged?.Invoke(_isTableMode);
            
            if (MenuRowLayoutManage.Instance != null)
            {
                MenuRowLayoutManage.Instance.SetTabletopViewToggle(isOn);
            }

            if (ProductionLayoutManager.Instance != null)
            {
                MenuRowLayoutManage.Instance.SetSaveState(!isOn &&
                                                          WebClientManager.Instance.IsSignedIn &&
                                                          !ProductionLayoutManager.Instance.IsAuthoring &&
                                                          (BaseNetworkClientMain.Instance == null || BaseNetworkClientMain.Instance != null && BaseNetworkClientMain.Instance.IsPresenter));
                // In tabletop view the navigation manager may not generate automatically; leaving
                // tabletop view allows it again.
                NavigationManager.Instance.SetCanAutoGenerate(!isOn);
                StartCoroutine(ToggleTableView(isOn));
            }
        }

        /// <summary>
        /// Assigned to ApplicationManager.OnChooseModel in Start. Outside authoring, a signed-in
        /// user can save as new, save over the current layout, or leave without saving; every
        /// choice ends by unloading the layout and running closeAction. A signed-out user, or an
        /// author, gets a plain yes/no question.
        /// </summary>
        private void ShowClosePrompt(Action closeAction)
        {
            var plm = ProductionLayoutManager.Instance;
            // The panels toggle is switched off before any prompt appears.
            MenuRowMiscellaneous.Instance.SetPanelsToggleState(false);

            if (!plm.IsAuthoring)
            {
                if (WebClientManager.Instance.IsSignedIn)
                {
                    // offer to save as new, save over the current layout, or leave without saving
                    InteractionMenuLayoutManager.Instance.LayoutSaveQuestionPanel.Show("Layout", plm.LastLayoutSaveInfo,
                        () => plm.SaveAsNewExperience(true, () => plm.UnloadProductionLayout(closeAction), true, false, () => ShowClosePrompt(closeAction)),
                        () => plm.SaveCurrentExperience(true, () => plm.UnloadProductionLayout(closeAction), true),
                        () => plm.UnloadProductionLayout(closeAction));
                }
                else
                {
                    InteractionMenuManager.Instance.QuestionDlg.Show("Do you want to leave Layout mode?", EDialogButtons.YesNo, () => plm.UnloadProductionLayout(closeAction));
                }
            }
            else
            {
                InteractionMenuManager.Instance.QuestionDlg.Show("Do you want to leave Authoring mode?", EDialogButtons.YesNo, () => plm.UnloadProductionLayout(closeAction));
            }
        }

        /// <summary>
        /// Animates the component container to one tenth scale, raised 0.8 on y, or back to full
        /// scale at the origin. Quad trees are disabled before shrinking when transition mode is
        /// on, and re-enabled only after growing back. Section boxes are refreshed every frame and
        /// once at the end.
        /// </summary>
        private IEnumerator ToggleTableView(bool isOn)
        {
            if (isOn && ApplicationManager.Instance.IsTransitionMode)
            {
                BaseTransitionManager.Instance.DisableQuadTrees();
            }

            // Tabletop view uses Vector3.one / 10, matching the 0.1 global ruler scale set below.
            var scale = isOn ? Vector3.one / 10 : Vector3.one;
            var position = isOn ? new Vector3(0, 0.8f, 0) : Vector3.zero;

            RulerDisplayManager.Instance.SetGlobalScale(isOn ? 0.1f : 1f);
            float t = 0;

            // The start values are read once, so the interpolation runs from the container's
            // current state even if a previous toggle was interrupted.
            var startScale = _compManager.transform.localScale;
            var startPosition = _compManager.transform.localPosition;

            do
            {
                yield return null;

                // t grows by twice deltaTime, so the animation takes about 0.5 s; at 60 fps that
                // is about 30 frames. Vector3.Lerp clamps t to 1, so an overshoot on the last
                // frame lands exactly on the target.
                t += Time.deltaTime * 2;
                _compManager.transform.localScale = Vector3.Lerp(startScale, scale, t);
                _compManager.transform.localPosition = Vector3.Lerp(startPosition, position, t);

                // The measurement container uses the component container's start scale, so both
                // reach the same scale together.
                _measurementBehaviour.transform.localScale = Vector3.Lerp(startScale, scale, t);

                _sectionBoxUpdater.UpdateSectioning();
            }
            while (t < 1);

            // Quad trees are turned back on only after the container has reached full scale again.
            if (!isOn && ApplicationManager.Instance.IsTransitionMode)
            {
                BaseTransitionManager.Instance.EnableQuadTrees();
            }

            _sectionBoxUpdater.UpdateSectioning();

            // Update Bounds Scale of Copy Paste boxes
            CopyPasteManager.Instance.UpdateBoundsScale();
            MinimapManager.Instance.UpdateMapRender();
        }

        /// <summary>
        /// Waits until the end of the current frame before enabling grab, so grab starts after
        /// everything else in that frame has run; grabOverride is passed to EnableGrab unchanged.
        /// </summary>
        private IEnumerator DelayedGrabModeEnable(bool grabOverride=false)
        {
            yield return new WaitForEndOfFrame();

            _grabManager.EnableGrab( grabOverride);
        }

        /// <summary>
        /// Marks the layout data Movable, updates the swap-component lock state and raises
        /// OnComponentLockedStateChanged. No manipulation check is needed, because unlocking never
        /// interrupts an active manipulation.
        /// </summary>
        private void UnlockComponent(int instanceId)
        {
            _compManager.GetLayoutDataById(instanceId).Type = ComponentType.Movable;
            var comp =  _compManager.GetComponentForInstance(instanceId);
            SwapComponentManager.Instance.SetComponentsLockedState(comp, ComponentType.Movable);

            OnComponentLockedStateChanged?.Invoke(instanceId, false);
        }

        /// <summary>
        /// Lock mode selection callback. Ignores UI hits and scenery, and redirects alternative
        /// component models to their original instance. Then it flips that instance between Movable
        /// and Locked. Each flip tells the listener, records an undo action, applies the change
        /// locally, shows the matching bounding box, shows a tooltip and tells the undo listener.
        /// </summary>
        private void UserLockComponent()
        {
            if (_pointerRayHandler.IsOnUI) return;
            var gameObject = _pointerRayHandler.FocusedObject;
            if (gameObject != null)
            {
                if (gameObject.GetComponentInParent<SceneryAssembly>() == null)
                {
                    ComponentInstance instance = gameObject.GetComponentInParent<ComponentInstance>();
                    AlternativeComponentModel alternativeComponentModel = null;
                    if (instance != null)
                    {
                        // The lock state lives on the original component, but the alternative
                        // model is kept so that the box is drawn on the variant the user is
                        // looking at.
                        if (instance.AlternativeComponentModel != null)
                        {
                            alternativeComponentModel = instance.AlternativeComponentModel;
                            instance = alternativeComponentModel.OriginalComponentModel.ComponentInstance;
                        }

                        if (instance != null)
                        {
                            var layoutData = _compManager.GetLayoutData(instance.gameObject);

                            // Types other than Movable and Locked are left unchanged.
                            if (layoutData.Type == ComponentType.Movable)
                            {
                                if (_actionListener != null)
                                {
                                    _actionListener.ComponentLock(instance.InstanceId);
                                }

                                UndoManager.Instance.Add(new LockAction(instance.InstanceId));

                                // Applied locally after the listener and undo entry, so the layout
                                // data read above still reflects the old state.
                                LockComponent(instance.InstanceId);

                                if (alternativeComponentModel == null)
                                {
                                    instance.ShowBoundingBox(boxLockedMaterial);
                                }
                                else
                                {
                                    alternativeComponentModel.ComponentInstance.ShowBoundingBox(boxLockedMaterial);
                                }

                                // The tooltip shows the file name with the layout type appended.
                                ApplicationManager.Instance.PointerTooltip.ShowTooltip(GazeRayTooltipHandler.GazeRayTooltipType.Close, instance.CadFile.Name + " - " + layoutData.Type.ToString(), true);

                                if (ApplicationManager.Instance.UndoActionListener != null)
                                {
                                    ApplicationManager.Instance.UndoActionListener.Lock(instance.InstanceId);
                                }
                            }
                            else if (layoutData.Type == ComponentType.Locked)
                            {
                                if (_actionListener != null)
                                {
                                    _actionListener.ComponentUnlock(instance.InstanceId);
                                }

                                // UnlockAction is recorded as the counterpart of the LockAction
                                // above, so undo can reverse either flip.
                                UndoManager.Instance.Add(new UnlockAction(instance.InstanceId));

                                UnlockComponent(instance.InstanceId);

                                if (alternativeComponentModel == null)
                                {
                                    // After unlocking, the box switches to the selection
                                    // behaviour's current highlight material instead of the locked
                                    // material.
                                    instance.ShowBoundingBox(selectionBehaviour.CurrentHighlightMaterial);
                                }
                                else
                                {
                                    alternativeComponentModel.ComponentInstance.ShowBoundingBox(selectionBehaviour.CurrentHighlightMaterial);
                                }

                                ApplicationManager.Instance.PointerTooltip.ShowTooltip(GazeRayTooltipHandler.GazeRayTooltipType.Close, instance.CadFile.Name, true);

                                if (ApplicationManager.Instance.UndoActionListener != null)
                                {
                                    ApplicationManager.Instance.UndoActionListener.Unlock(instance.InstanceId);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Selection callback for CMASelectPart mode. It ignores UI hits, logs a warning and does
        /// nothing for scenery, and passes the nearest parent ComponentInstance to
        /// ComponentManipulationAnalysisManager.
        /// </summary>
        private void ComponentManipulationAnalysisPartSelect()
        {
            if (_pointerRayHandler.IsOnUI) return;

            var gameObject = _pointerRayHandler.FocusedObject;
            if (gameObject != null)
            {
                if (gameObject.GetComponentInParent<SceneryAssembly>() != null)
                {
                    Debug.LogWarning("CMA Part Select Mode Selected Scenery - not doing anything");
                    return;
                }

                ComponentInstance instance = gameObject.GetComponentInParent<ComponentInstance>();
                if (instance)
                {
                    ComponentManipulationAnalysisManager.Instance.ComponentPartSelected(instance);
                }
            }
        }

        /// <summary>
        /// Selection callback for OrthogAnimSelectPart mode, with the same UI and scenery rules as
        /// the manipulation analysis select.
        /// </summary>
        private void OrthogonalAnimationPartSelect()
        {
            if (_pointerRayHandler.IsOnUI) return;

            var gameObject = _pointerRayHandler.FocusedObject;
            if (gameObject != null)
            {
                if (gameObject.GetComponentInParent<SceneryAssembly>() != null)
                {
                    Debug.LogWarning("Orthogonal Move Animation Select Mode Selected Scenery - not doing anything");
                    return;
                }

                ComponentInstance instance = gameObject.GetComponentInParent<ComponentInstance>();
                if (instance)
                {
                    OrthogonalAnimationManager.Instance.ComponentPartSelected(instance);
                }
            }
        }

        /// <summary>
        /// Shows or hides bounding boxes on every locked component, skipping null entries and
        /// scenery. Of a swap pair only the visible variant is touched: an original that is swapped
        /// out, or an alternative that is not visible, is skipped. The visibility flag is stored at
        /// the end.
        /// </summary>
        private void DisplayLockedComponents(bool boundsVisible)
        {
            var components = _compManager.GetComponentInstances();
            foreach (var instance in components)
            {
                if (instance == null || instance.GetComponentInParent<SceneryAssembly>())
                {
                    continue;
                }

                if (instance.IsSwapComponentReferencePresent)
                {
                    // Originals are skipped while swapped out; alternatives, whose
                    // OriginalComponentModel is null, are skipped while not visible.
                    if (instance.OriginalComponentModel != null)
                    {
                        if (instance.OriginalComponentModel.IsCurrentlySwapped)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        if (!instance.AlternativeComponentModel.IsCurrentlyVisible)
                        {
                            continue;
                        }
                    }
                }

                var layoutData = _compManager.GetLayoutData(instance.gameObject);
                // Movable components are left untouched, so hiding never removes a selection
                // highlight from an unlocked component.
                if (layoutData.Type == ComponentType.Locked)
                {
                    if (boundsVisible)
                    {
                        instance.ShowBoundingBox(boxLockedMaterial);
                    }
                    else
                    {
                        instance.HideBoundingBox();
                    }
                }
            }

            _lockedComponentsVisible = boundsVisible;
        }

        /// <summary>
        /// Subscribes or unsubscribes the secondary controller's touch-up and touch-down to Undo
        /// and Redo, and records the state in _undoActive. Every += adds another handler, so calls
        /// have to alternate; switching on twice would run Undo twice per touch. Start makes the
        /// first subscription.
        /// </summary>
        private void UndoRedo(bool isOn)
        {
            if (isOn)
            {
                GestureManager.Instance.SecondaryControllerGestureHandler.TouchUpPressed += Undo;
                GestureManager.Instance.SecondaryControllerGestureHandler.TouchDownPressed += Redo;

                // The overlay and left tooltip come back only when the layout is active; the
                // gestures are hooked up in either case.
                if (_isActive)
                {
                    UndoManager.Instance.SetOverlayDisplay(true);

                    // Active the tooltips on the left controller
                    _controllerTooltipsManager.SetControllerTooltipMessage(ControllerHandedness.Left, ControllerTooltipsManager.ControllerTooltipType.DirectionalInput, _undoRedoTooltipMessage, false);
                }
            }
            else
            {
                // Turning off hides the overlay and deactivates both the directional and grip
                // tooltips on the left controller.
                GestureManager.Instance.SecondaryControllerGestureHandler.TouchUpPressed -= Undo;
                GestureManager.Instance.SecondaryControllerGestureHandler.TouchDownPressed -= Redo;

                UndoManager.Instance.SetOverlayDisplay(false);

                // disable the tooltips on the left controller
                _controllerTooltipsManager.SetControllerTooltipActiveState(ControllerHandedness.Left, ControllerTooltipsManager.ControllerTooltipType.DirectionalInput, false);
                _controllerTooltipsManager.SetControllerTooltipActiveState(ControllerHandedness.Left, ControllerTooltipsManager.ControllerTooltipType.Grip, false);
            }

            _undoActive = isOn;
        }

        #endregion Private Methods
        #region Grab Methods
        /// <summary>
        /// Grab is an interaction mode like the others, so turning it on tears down whatever mode
        /// was active.
        /// </summary>
        private void ActivateGrabMode(bool isOn)
        {
            SetInteractionMode(InteractionMode.ComponentGrab, isOn);
        }

        /// <summary>
        /// Builds the grab mode from the new source and the current two-handed toggle, then stores
        /// it. It pushes the source to every grab behaviour and updates the icons, setting the
        /// two-handed toggle image to the double-hand sprite for that source. Finally it switches
        /// grab mode on through GrabModeEnabled.
        /// </summary>
        private void ChangeGrabSelectionMode(GazeManager.FocusedObjectSource selectionMode)
        {
            var grabMode = GetGrabMode(selectionMode, _grabModeTwoHandedToggle.isOn);
            ApplicationManager.Instance.PreviousGrabMode = grabMode;

            foreach (var grabBehaviour in GrabManager.Instance.GrabBehaviours)
            {
                grabBehaviour.ChangeFocusSource(selectionMode);
            }

            SetGrabMode(grabMode);
            // Always asks for the two-handed variant, so the toggle image previews what turning
            // two-handed on would give.
            _twoHandedGrabToggleImage.sprite = GetSpriteForGrabMode(GetGrabMode(selectionMode, true));

            // Pass event to listeners
            GrabModeEnabled(true);
        }

        /// <summary>
        /// Turns the left controller's pointer and grab behaviour on or off, and sets or restores
        /// its grab tooltips. In the multi-user host menu modes, every pointer that is not the
        /// primary one also gets its laser shown or hidden.
        /// </summary>
        private void DisplayTwoHandedGrabMode(bool isOn)
        {
            var controllerHandler = SolreliaControllerManager.Instance.ControllerHandler(ControllerHandedness.Left);

            // Pointer and grab behaviour share the same state, so the left hand never grabs
            // without a visible pointer.
            controllerHandler.SmoothPointerHandler.SetPointerActive(isOn);
            controllerHandler.GrabBehaviour.SetActiveState(isOn);

            if (isOn)
            {
                controllerHandler.GrabBehaviour.EnabledGrab();

                _controllerTooltipsManager.SetControllerTooltipMessage(ControllerHandedness.Left, ControllerTooltipsManager.ControllerTooltipType.Trigger, _grabModeTriggerTooltipMessage, false);
                _controllerTooltipsManager.SetControllerTooltipMessage(ControllerHandedness.Left, ControllerTooltipsManager.ControllerTooltipType.Grip, _grabModeGripTooltipMessage, false);


                // MU - Lasers visual state override
                if (InteractionMenuManager.Instance.InteractionMenuMode == InteractionMenuMode.MultiUserHost ||
                    InteractionMenuManager.Instance.InteractionMenuMode == InteractionMenuMode.MultiUserHostLayouts)
                {
                    //set the laser state for the controller that isnt the primary pointer
                    foreach (var pointerBehaviour in BaseNetworkClientMain.Instance.PointerBehaviours)
                    {
                        // Only non-primary pointers change; on is a full or constrained laser
                        // depending on the user preference, and off is NoLaser.
                        if (!pointerBehaviour.PointerNetworkBehaviour.IsPrimaryPointer.Value)
                        {
                            pointerBehaviour.SetLaserVisualState(PreferenceManager.Instance.ShowFullLaserPointer ? LaserVisualState.FullLaser : LaserVisualState.ConstrainedLaser);
                        }
                    }
                }
            }
            else
            {
                controllerHandler.GrabBehaviour.DisableGrab();

                _controllerTooltipsManager.RestoreDefaultControllerTooltipMessage(ControllerHandedness.Left, ControllerTooltipsManager.ControllerTooltipType.Trigger);
                _controllerTooltipsManager.RestoreDefaultControllerTooltipMessage(ControllerHandedness.Left, ControllerTooltipsManager.ControllerTooltipType.Grip);


                // MU - Turn lasers back off
                if (InteractionMenuManager.Instance.InteractionMenuMode == InteractionMenuMode.MultiUserHost ||
                    InteractionMenuManager.Instance.InteractionMenuMode == InteractionMenuMode.MultiUserHostLayouts)
                {
                    foreach (var pointerBehaviour in BaseNetworkClientMain.Instance.PointerBehaviours)
                    {
                        if (!pointerBehaviour.PointerNetworkBehaviour.IsPrimaryPointer.Value)
                        {
                            pointerBehaviour.SetLaserVisualState(LaserVisualState.NoLaser);
                        }
                    }
                 }
            }
        }

        /// <summary>
        /// Restores the toggles from a stored grab mode using SetIsOnWithoutNotify, so their change
        /// handlers do not fire and grab mode is not entered. Example: ProximityDouble turns laser
        /// off, proximity on and two-handed on.
        /// </summary>
        private void InitialisePreviousGrabMode(GrabManager.GrabMode grabMode)
        {
            _grabModeLaserManipulationToggle.SetIsOnWithoutNotify(grabMode == GrabManager.GrabMode.LaserSingle || grabMode == GrabManager.GrabMode.LaserDouble);
            _grabModeProximityManipulationToggle.SetIsOnWithoutNotify(grabMode == GrabManager.GrabMode.ProximitySingle || grabMode == GrabManager.GrabMode.ProximityDouble);
            _grabModeTwoHandedToggle.SetIsOnWithoutNotify(grabMode == GrabManager.GrabMode.LaserDouble || grabMode == GrabManager.GrabMode.ProximityDouble);

            SetGrabMode(grabMode);
        }
        #endregion


        #endregion Private Methods

        #region Monobehaviour Callbacks

        /// <summary>
        /// Raised by SetInteractionMode after every mode change, including the change to None.
        /// </summary>
        public Action<InteractionMode> InteractionModeChanged;
        public Action<bool> OnTabletopModeChanged;
        public Action<bool> OnGrabTogglePressed;
        public Action<bool> OnGrabModeLaserManipulationTogglePressed;
        public Action<bool> OnGrabModeProximityManipulationTogglePressed;
        public Action<bool> OnGrabModeTwoHandedTogglePressed;
        public Action<bool> OnManipulationBoxTogglePressed;
        /// <summary>
        /// Arguments are the instance id and true for locked or false for unlocked, raised by
        /// LockComponent and UnlockComponent.
        /// </summary>
        public Action<int, bool> OnComponentLockedStateChanged;

        /// <summary>
        /// Shuts layout mode down. It clears Instance, leaves the active mode and unsubscribes from
        /// the component view. It then either unhooks undo and redo or turns hide/show off,
        /// depending on which owns the gestures. The undo history is cleared, global callbacks are
        /// reset and the listener is detached. Analysis and experience panels are cleared, panels
        /// are minimised or closed, and measurement scales are reset.
        /// </summary>
        private void OnDestroy()
        {
            Instance = null;

            // Calling with the current mode and false tears that mode down. When the mode is
            // already None it still restores the right-hand tooltips and raises
            // InteractionModeChanged.
            SetInteractionMode(_activeInteraction, false);

            _layoutMenuManager.ComponentVM.ExitScene -= CloseSelection;
            _layoutMenuManager.ComponentVM.ModelSelected -= LoadSelectedComponent;

            // When _undoActive is false, hide/show owns the gestures, so that path switches
            // hide/show off instead of unsubscribing.
            if (_undoActive)
            {
                GestureManager.Instance.SecondaryControllerGestureHandler.TouchUpPressed -= Undo;
                GestureManager.Instance.SecondaryControllerGestureHandler.TouchDownPressed -= Redo;

                _controllerTooltipsManager.SetControllerTooltipActiveState(ControllerHandedness.Left, ControllerTooltipsManager.ControllerTooltipType.DirectionalInput, false);
                _controllerTooltipsManager.ClearDefaultControllerTooltipMessage(ControllerHandedness.Left, ControllerTooltipsManager.ControllerTooltipType.DirectionalInput);

                _controllerTooltipsManager.SetControllerTooltipActiveState(ControllerHandedness.Left, ControllerTooltipsManager.ControllerTooltipType.Grip, false);
                _controllerTooltipsManager.ClearDefaultControllerTooltipMessage(ControllerHandedness.Left, ControllerTooltipsManager.ControllerTooltipType.Grip);
            }
            else
            {
                if (MultiUserManager.Instance != null)
                {
                    MultiUserManager.Instance.SetHideShow(false);
                }
                else
                {
                    VRStart.Instance.SetHideShow(false);
                }
            }

            // The undo history belongs to this layout session and is cleared with it.
            UndoManager.Instance.Clear();

            if (_checklistsManager != null)
            {
                _checklistsManager.Deactivate();
            }

            // These callbacks were pointed at this layout, OnChooseModel at ShowClosePrompt; they
            // are reset to null so nothing calls into a destroyed object.
            ApplicationManager.Instance.OnChooseModel = null;
            ApplicationManager.Instance.OnSelectMeshNode = null;
            ApplicationManager.Instance.OnAttachMeshNode = null;
            ApplicationManager.Instance.OnStickyNoteMeshNode = null;
            ApplicationManager.Instance.OnGazeEnterMeshNode = null;

            if (ApplicationManager.Instance != null)
            {
                ApplicationManager.Instance.RemoveExperienceUI(gameObject);
            }

            if (_actionListener != null)
            {
                _actionListener.SetActionHandler(null);
            }
            
            if (NavigationManager.Instance != null)
            {
                NavigationManager.Instance.ClearMeshes();
            }

            if (BaseAnimationManager.Instance != null)
            {
                BaseAnimationManager.Instance.ClearAnimationPanels();
            }

            if (BasePMIManager.Instance != null)
            {
                BasePMIManager.Instance.ClearPMIPanels();
            }

            if (PathAnalysisManager.Instance != null)
            {
                PathAnalysisManager.Instance.Deactivate();
            }

            if (AddComponentPanel.Instance != null)
            {
                AddComponentPanel.Instance.MinimisePanel();
            }

            if (KeyboardPanelBehaviour.Instance != null)
            {
                KeyboardPanelBehaviour.Instance.MinimisePanel();
            }

            if (WindowCaptureListPanel.Instance != null)
            {
                WindowCaptureListPanel.Instance.MinimisePanel();
            }

            if (MinimapManager.Instance.MinimapPanel != null)
            {
                MinimapManager.Instance.MinimapPanel.MinimisePanel();
            }

            // Self-controlling panels are minimised and window capture panels are closed; a panel
            // matching both checks gets both calls.
            foreach (var panel in PanelsManager.Instance.AllAvailablePanels)
            {
                if (panel is SelfControllingPanelBehaviour)
                {
                    panel.MinimisePanel();
                }

                if (panel is WindowCapturePanelBehaviour)
                {
                    panel.ClosePanel();
                }
            }

            // reset the scale on the measurement manager in case it was scaled down for tabletop
            _measurementBehaviour.transform.localScale = Vector3.one;
            // Tabletop view may have left rulers at 0.1 scale; both the measurement container and
            // the ruler global scale go back to 1.
            RulerDisplayManager.Instance.SetGlobalScale(1f);
        }

        /// <summary>
        /// Runs before Start. Instance is set first so that code run during manager initialisation
        /// can find this layout. Managers that need it get EnsureInstance before Initialise, and
        /// the listener is registered here so network actions can arrive from then on.
        /// </summary>
        private void Awake()
        {
            Instance = this;

            // initialisations
            _layoutMenuManager.Initialise();
            _pathAnalysisManager.EnsureInstance();
            _cmaManager.EnsureInstance();
            _grabManager.EnsureInstance();
            _pathAnalysisManager.Initialise();
            _cmaManager.Initialise();
            _orthogAnimManager.Initialise();
            _grabManager.Initialise();

            _controllerTooltipsManager = ControllerTooltipsManager.Instance;

            // Gives the controller canvas a reference to this layout for its grab-related buttons.
            ControllerCanvasManager.Instance.SetLayoutBehaviour(this);

            _actionListener = ApplicationManager.Instance.LayoutActionListener;

            // Without a listener there is nothing to register and no server to ask for state, so
            // MonitorLayoutLoad is not started.
            if (_actionListener != null)
            {
                // register
                _actionListener.SetActionHandler(this);

                StartCoroutine(MonitorLayoutLoad());
            }
        }

        /// <summary>
        /// Start runs as a coroutine. It caches the shared managers, subscribes to component-view
        /// events and undo gestures, and sets up undo display, grab mode, the close prompt, save
        /// state and units. In authoring it waits for the layout to load before turning grab on.
        /// The two-handed toggle image is set from the laser toggle: laser on shows LaserDouble,
        /// otherwise ProximityDouble. The section box updater is cached last.
        /// </summary>
        private IEnumerator Start()
        {
            _compManager = BaseComponentManagerBase.Instance;
            _measurementBehaviour = BaseMeasurementBehaviour.Instance;
            _pointerRayHandler = GazeManager.Instance.PointerRay;
            _manipulationManager = global::ManipulationManager.Instance;
            _checklistsManager = ChecklistsManager.Instance;
            _toolManager = ToolManager.Instance;
            _copyPasteManager = CopyPasteManager.Instance;

            _layoutMenuManager.ComponentVM.ExitScene += CloseSelection;
            _layoutMenuManager.ComponentVM.ModelSelected += LoadSelectedComponent;

            GestureManager.Instance.SecondaryControllerGestureHandler.TouchUpPressed += Undo;
            GestureManager.Instance.SecondaryControllerGestureHandler.TouchDownPressed += Redo;
            UndoManager.Instance.Activate();

            // Network clients that are not the presenter get no undo overlay; presenters and
            // single users get the undo tooltip on the left controller.
            if (BaseNetworkClientMain.Instance != null && !BaseNetworkClientMain.Instance.IsPresenter)
            {
               UndoManager.Instance.SetOverlayDisplay(false);
            }
            else
            {
                _controllerTooltipsManager.SetControllerTooltipMessage(ControllerHandedness.Left, ControllerTooltipsManager.ControllerTooltipType.DirectionalInput, _undoRedoTooltipMessage, true);
            }

            // Restores the grab mode stored by SetGrabMode in an earlier session without firing
            // the toggles' handlers.
            InitialisePreviousGrabMode(ApplicationManager.Instance.PreviousGrabMode);

            // Choosing another model while in layout mode goes through ShowClosePrompt, so the
            // layout is saved or left with confirmation first.
            ApplicationManager.Instance.OnChooseModel = ShowClosePrompt;
            MenuRowLayoutManage.Instance.SetSaveState(WebClientManager.Instance.IsSignedIn && !ProductionLayoutManager.Instance.IsAuthoring);
            _layoutMenuManager.SetMeasureUnitsToggle(MeasurementConfiguration.DimensionUnits == MeasurementUnitType.Inches);

            // Authoring sessions wait until the layout has loaded and then turn grab mode on
            // through the menu toggle.
            if (ProductionLayoutManager.Instance.IsAuthoring)
            {
                yield return new WaitUntil(() => ProductionLayoutManager.Instance.HasLayoutLoaded);

                _layoutMenuManager.SetGrabModeToggle(true);
            }

            //Should be using the grab toggle value to get this value. ApplicationManager.GetGrabMode is not processed yet.
            _twoHandedGrabToggleImage.sprite = GetSpriteForGrabMode(GetGrabMode(_grabModeLaserManipulationToggle.isOn ? GazeManager.FocusedObjectSource.LaserSourced : GazeManager.FocusedObjectSource.ProximitySourced, true));

            _sectionBoxUpdater = global::ManipulationManager.Instance.SectionBoxUpdater;
        }

        #endregion Monobehaviour Callbacks
    }
}
