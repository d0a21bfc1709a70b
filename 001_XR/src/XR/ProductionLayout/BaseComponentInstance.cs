/*
 * Wraps a CAD mesh node as a movable layout component: it builds a hidden cube child as its
 * bounding box, captures the starting local pose in Awake, and registers itself with the component
 * manager and the undo manager under an instance id. ManipulationStart and ManipulationEnd must be
 * called as a pair. Between them, an undo entry stays open and SetTracking runs a coroutine that
 * streams the transform to the layout action listener. Several paths (reset, animate, track, set
 * transform) end by changing the layout data status from Unchanged to Moved. A ghost clone placed
 * at the starting pose is created on first grab. It is shown when the mesh leaves a snap range
 * derived from the box size. When an alternative swap model is linked, tracking and transform
 * updates are forwarded to the original model's instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Tallafen.Guides;
using Tallafen.Guides.Ghosts;
using Solrelia.Minimap;
using Solrelia.SwapComponent;
using UnityEngine;
using XR.Assembly;
using XR.External;
using XR.General;
using XR.UndoRedo;
using XR.Utility;

namespace XR.ProductionLayout
{
    /// <summary>
    /// ComponentInstance
    /// Component made up of part assets, usually comprised of a single mesh instance including renderers, filters and colliders.
    /// Each prefab may have the following components with expected naming conventions
    /// 1) Components are named inside the prefab using an instance number as a unique identifier e.g. 658273618_instance
    /// 2) should be set to the CADModel layer so they do not cast camera light rays to the spatial capturing rig
    /// 3) The additional special object re-parented under the ComponentInstance object:
    ///     PivotGrab: offsets the manipulated mesh for transform manipulation
    /// 4) contains a selectable child which provides the collider and has the same name that gets selected
    /// It will handle its placement being tracked and optionally communicating its movements over the network
    /// if the presenter or registering its movement to facilitate grouping with multi select.
    /// </summary>
    public class BaseComponentInstance : LayoutModelInstance, IManipulatable, IConstrainable
    {
        /// <summary>
        /// Name given to the cube that BuildBounds and BuildCustomBounds create.
        /// </summary>
        public const string BOX_NAME = "<BoundingBox>";

        /// <summary>
        /// Seconds between network transform sends in TrackTransform; at 60 fps that is roughly one
        /// send every 30 frames.
        /// </summary>
        private const float UPDATE_TIME = 0.5f;
        /// <summary>
        /// The snap range is the box's world-scale diagonal divided by this value. For example, a
        /// lossy scale of (1,2,2) has magnitude 3, which gives a range of 1.5.
        /// </summary>
        private const float SNAP_RANGE_DIVIDER = 2f;

        public Guid ModelId { get { return _modelId; } }

        /// <summary>
        /// Fetched from the manager on every access rather than cached. It can be null, which is
        /// why each use in this class checks it first.
        /// </summary>
        public LayoutComponent LinkedLayoutData { get { return BaseComponentManagerBase.Instance.GetLayoutData(gameObject); } }

        /// <summary>
        /// Read once in Awake. When it is null, no network messages are sent, and SetTracking marks
        /// the layout status directly when tracking stops.
        /// </summary>
        private ILayoutActionListener _actionListener;

        /// <summary>
        /// Cube child whose transform also serves as the world centre reference for WorldCentre,
        /// the snap range and the scenery reset pivots. It stays null if BuildBounds finds no view
        /// model and no custom bounds are built.
        /// </summary>
        private GameObject _box;
        private Guid _modelId;
        private Renderer _renderer;
        /// <summary>
        /// Target pose for SetTransform. AnimateTransform reads it on every frame, so a new target
        /// set mid-animation takes effect without restarting the coroutine.
        /// </summary>
        private Vector3 _targetPosition;
        private Quaternion _targetRotation;
        /// <summary>
        /// True from SetTransform until AnimateTransform or SetTransformNoAnimate finishes; it
        /// stops a second animation coroutine from starting.
        /// </summary>
        private bool _isAnimating;
        /// <summary>
        /// Loop condition for TrackTransform. CheckIfGhostShouldSpawn also reads it, and its loop
        /// runs only while this is false.
        /// </summary>
        private bool _isTracking;
        /// <summary>
        /// _guidesLayoutModel, and _guidesLockOn outside Author mode, make ShowBoundingBox return
        /// without showing the cube while guides are active.
        /// </summary>
        private bool _guidesLockOn, _guidesLayoutModel;

        /// <summary>
        /// Captured in Awake. _originalRotation is the reference for ResetRotation, SetLocalUp and
        /// HasComponentMoved. _layoutStartingRotation positions the ghost and can be replaced by
        /// UpdateStartingPositionAndRotation without touching _originalRotation.
        /// </summary>
        private Vector3 _originalPosition;
        private Quaternion _originalRotation;
        private Quaternion _layoutStartingRotation;
        private MeshNodeViewModel _nodeVM;
        /// <summary>
        /// Serialized, so a path already stored on the object is reused and FullPath does not
        /// recompute it.
        /// </summary>
        [SerializeField]
        private string _fullPath;

        /// <summary>
        /// -1 means the component is not registered as part of a disassembled scenery.
        /// AssignInstanceId sets it, and OnDestroy uses it to unregister.
        /// </summary>
        private int _disassembledSceneryId = -1;
        /// <summary>
        /// Stays false when BuildBounds finds no view model, so a later call tries again.
        /// </summary>
        private bool _boundsBuilt;
        private uint _pcReadOneInEvery;
        private float _pcRoundColorToNearest;

        /// <summary>
        /// Open undo entry between ManipulationStart and ManipulationEnd. Its type chooses the cast
        /// used to write the redo pose.
        /// </summary>
        private BaseMoveAction undoAction;
        private MultiUserClient.UndoActionType undoActionType;

        /// <summary>
        /// Created lazily by CreateGhostClone on the first grab. _ghostCheck holds the polling
        /// enumerator so that StopGhosts can stop it.
        /// </summary>
        private GhostVisuals _ghostVisuals;
        private IEnumerator _ghostCheck;
        private bool _isScenery;
        /// <summary>
        /// Cached when the ghost is created. Its bounds centre is the point measured against the
        /// ghost position for snapping; the pivot is used when it is absent.
        /// </summary>
        private MeshRenderer _componentRenderer;

        public string FullPath
        {
            // An empty or null value means "not yet computed", so the path is built once and then
            // cached.
            get
            {
                if (string.IsNullOrEmpty(_fullPath))
                {
                    _fullPath = CalculateFullPath();
                }

                return _fullPath;
            }
        }

        public Vector3 BoxCentre { get; private set; }
        public bool IsBoundingBoxShowing => _box.activeSelf;
        public Vector3 OriginalPosition => _originalPosition;
        public Quaternion OriginalRotation => _originalRotation;
        /// <summary>
        /// OriginalUp is the starting rotation's up axis in the parent's space. ModelUp negates it
        /// and uses TransformVector, which applies this transform's scale. For example, with an
        /// identity starting rotation and scale 2, ModelUp is (0,-2,0) before this object's
        /// rotation is applied.
        /// </summary>
        public Vector3 OriginalUp => _originalRotation * Vector3.up;
        public Vector3 ModelUp => transform.TransformVector(-OriginalUp);
        public bool GuidesLockOn => _guidesLockOn;
        /// <summary>
        /// World-space axis-aligned bounds of the cube renderer, so they enlarge when the box is
        /// rotated.
        /// </summary>
        public Bounds BoundingBoxMeshBounds => _box.GetComponent<MeshRenderer>().bounds;
        public Transform BoundingBox => _box.transform;
        public Transform RootTransform { get; private set; }
        public Transform OriginalParentTransform { get; set; }
        public MeshNodeViewModel MeshNodeVM => _nodeVM;
        public SectionBoxUpdater LinkedSectionBoxUpdater { get; set; }

        public bool IsSwapComponentReferencePresent { get; private set; }
        public OriginalComponentModel OriginalComponentModel { get; private set; }
        public AlternativeComponentModel AlternativeComponentModel { get; private set; }

        public uint PointCloudReadOneInEvery
        {
            get => _pcReadOneInEvery;

            set => _pcReadOneInEvery = value;
        }

        public float PointCloudRoundColorToNearest
        {
            get => _pcRoundColorToNearest;

            set => _pcRoundColorToNearest = value;
        }

        public TransformConstraints Constraints { get; private set; }
        public GameObject Object => gameObject;
        /// <summary>
        /// False both when no ghost exists and when the ghost exists but is inactive.
        /// CheckIfGhostShouldSpawn relies on this to activate a hidden ghost only once.
        /// </summary>
        public bool GhostCreated => _ghostVisuals != null ? _ghostVisuals.gameObject.activeInHierarchy : false;
        public bool ForceComponentSave { get; set; }
        /// <summary>
        /// Bounds tracks the box size as last set. OriginalBounds and OriginalBoundsCentreOffset
        /// are snapshots taken when the bounds are built.
        /// </summary>
        public Vector3 Bounds { get; private set; }
        public Vector3 OriginalBounds { get; private set; }
        public Vector3 OriginalBoundsCentreOffset { get; private set; }
        public Quaternion RotationUp => _originalRotation;
        public Transform Transform => transform;
        public Vector3 WorldCentre => _box.transform.position;
        /// <summary>
        /// Box centre expressed in the local space of the component manager's transform.
        /// </summary>
        public Vector3 WorldCentreCMSpace => BaseComponentManagerBase.Instance.transform.InverseTransformPoint(_box.transform.position);

        /// <summary>
        /// Opens an undo entry holding the local pose before the move, disables the undo manager
        /// state until ManipulationEnd restores it, and starts tracking. Components under a
        /// SceneryAssembly are recorded by FullPath. Each branch still ensures an instance id,
        /// because SetTracking only starts the network coroutine when InstanceId is 0 or greater.
        /// </summary>
        public void ManipulationStart(bool ignoreUndo = false)
        {
            if (!ignoreUndo)
            {
                SceneryAssembly parent = GetComponentInParent<SceneryAssembly>();
                if (parent)
                {
                    // AssignInstanceId does nothing if an id is already set, so calling it on
                    // every grab is harmless.
                    undoAction = new MoveSceneryAction(FullPath, transform.localPosition, transform.localRotation);
                    undoActionType = MultiUserClient.UndoActionType.MoveScenery;
                    AssignInstanceId();
                }
                else
                {
                    // Non-scenery components are keyed by InstanceId as it stands, which may still
                    // be -1 if no id was assigned earlier.
                    undoAction = new MoveAction(InstanceId, transform.localPosition, transform.localRotation);
                    undoActionType = MultiUserClient.UndoActionType.Move;
                }
                UndoManager.Instance.Add(undoAction);
                UndoManager.Instance.SetState(false);
            }
            else
            {
                SceneryAssembly parent = GetComponentInParent<SceneryAssembly>();
                if (parent)
                {
                    AssignInstanceId();
                }
            }

            // Called last so that a scenery component already has its id when tracking starts.
            SetTracking(true);
        }

        /// <summary>
        /// Writes the current local pose into the open undo entry as its redo state, sends the
        /// entry over the network when a listener exists, and then clears it. With ignoreUndo there
        /// is no entry, so only the tracking stop and the state reset happen.
        /// </summary>
        public void ManipulationEnd()
        {
            if (undoAction != null)
            {
                switch (undoActionType)
                {
                    case MultiUserClient.UndoActionType.MoveScenery:
                        (undoAction as MoveSceneryAction).SetRedoPosition(transform.localPosition, transform.localRotation);
                        break;
                    case MultiUserClient.UndoActionType.MoveMulti:
                        (undoAction as MoveMultiAction).SetRedoPosition(new Vector3[] { transform.localPosition }, new Quaternion[] { transform.localRotation });
                        break;
                    case MultiUserClient.UndoActionType.Move:
                        (undoAction as MoveAction).SetRedoPosition(transform.localPosition, transform.localRotation);
                        break;
                }
                if (ApplicationManager.Instance.UndoActionListener != null) undoAction.NetworkUndoAction(ApplicationManager.Instance.UndoActionListener);
            }
            undoAction = null;
            undoActionType = MultiUserClient.UndoActionType.None;
            // Clearing tracking lets TrackTransform leave its loop on its next frame and send one
            // final transform.
            SetTracking(false);
            UndoManager.Instance.SetState(true);
        }

        /// <summary>
        /// Returns the existing ComponentInstance on meshNode, or creates one. A missing
        /// MeshNodeViewModel is either cloned from the parent (when meshNode is its parent's only
        /// child) or created with bounds measured in a neutral pose. Only in that last case, when
        /// the view model was newly measured, is the bounding box centred and rotated to match the
        /// mesh. Scenery members outside any GuideAssembly are locked as guides layout models while
        /// guides are active.
        /// </summary>
        public static ComponentInstance EnsureComponentInstance(GameObject meshNode, Transform root)
        {
            var component = meshNode.GetComponent<ComponentInstance>();
            if (component == null)
            {
                // Only the x component of the root scale is read, so the root is treated as
                // uniformly scaled.
                float scale = root.localScale.x;
                var vm = meshNode.GetComponent<MeshNodeViewModel>();
                bool generatedModelbacks = false;
                // meshNode must have a parent, since its childCount is read here.
                if (vm == null && meshNode.transform.parent.childCount == 1)
                {
                    vm = meshNode.transform.parent.GetComponent<MeshNodeViewModel>();
                    if (vm != null)
                    {
                        // vm still refers to the parent's view model and generatedModelbacks stays
                        // false, so the box-centring step below is skipped for cloned view models.
                        meshNode.AddComponent<MeshNodeViewModel>().Clone(vm, scale);
                    }
                }
                if (vm == null)
                {
                    // Add additional info on bounds

                    // just in case this venactor has already been loaded in
                    vm = meshNode.AddComponent<MeshNodeViewModel>();
                    var parentvm = vm.transform.parent.GetComponent<MeshNodeViewModel>();

                    // get info from parent venactor if it exists
                    if (parentvm != null)
                    {
                        vm.SetInstanceName(parentvm.InstanceName);
                        vm.SetAssembly(parentvm.Assembly);
                    }

                    Transform parent = vm.transform.parent;
                    vm.transform.GetLocalPositionAndRotation(out Vector3 localPosition, out Quaternion localRotation);
                    Vector3 localScale = vm.transform.localScale;

                    // With no parent, identity rotation and zero position, Renderer.bounds (a
                    // world axis-aligned box) lines up with the mesh's own axes and is scaled only
                    // by the root scale.
                    vm.transform.parent = null;
                    // modify transform for easy bounds calculation
                    vm.transform.localScale = Vector3.one * scale;
                    vm.transform.rotation = Quaternion.identity;
                    vm.transform.localPosition = Vector3.zero;

                    // bounds and centre calculated
                    // bounds compensate for scale!
                    if (vm.GetComponent<Renderer>() != null)
                    {
                        vm.RendererBounds = vm.GetComponent<Renderer>().bounds;
                        // Dividing by scale returns the centre to unscaled units. For example,
                        // with scale 0.5 and a bounds centre of (1,0,2), CentreR becomes (2,0,4).
                        vm.CentreR = vm.RendererBounds.center / scale;
                    }

                    // revert transform changes
                    vm.transform.parent = parent;
                    vm.transform.SetLocalPositionAndRotation(localPosition, localRotation);
                    vm.transform.localScale = localScale;

                    generatedModelbacks = true;
                }

                // When the object is active, Unity runs Awake inside AddComponent. Bounds are
                // therefore built and the starting pose captured before RootTransform and
                // OriginalParentTransform are set.
                component = meshNode.AddComponent<ComponentInstance>();
                component.RootTransform = root;
                // This parent is the reference frame for every network transform send, and it is
                // the ghost clone's parent.
                component.OriginalParentTransform = component.transform.parent;
                if (generatedModelbacks)
                {
                    // Divides the cube's local scale by the root scale and places the cube at the
                    // unscaled centre.
                    component.SetBoundingBoxCentre(vm.CentreR, scale);
                    if (vm.BoundsRecalculated)
                    {
                        vm.RecalculateBounds();
                        component.RecalculateBounds();
                    }
                    else
                    {
                        // component will be rotationally offset from root so bounds needs updating to match the rotation
                        Quaternion relative = Quaternion.Inverse(root.rotation) * vm.transform.rotation;
                        // Rotates the box by the inverse of the mesh's rotation relative to root,
                        // so the box lines up with root. For example, a mesh turned 90° about Y
                        // relative to root gets a box turned -90° in the mesh's local space, with
                        // the box offset rotated the same way.
                        component.SetBoundingBoxRotation(Quaternion.Inverse(relative));
                    }
                }

                // The guides manager must exist, the component must be inside a SceneryAssembly,
                // and it must not be inside a GuideAssembly.
                if (GuidesManager.Instance != null && component.transform.GetComponentInParent<SceneryAssembly>() != null && component.transform.GetComponentInParent<GuideAssembly>() == null)
                {
                    component.SetGuidesLayoutModel(true);
                    component.SetGuidesLock(true);
                }
            }

            return component;
        }

        public void ShowBoundingBox(Material boxMaterial)
        {
            // && binds tighter than ||. The cube is therefore hidden whenever guides are active
            // and either this is a guides layout model, or it is locked while the mode is not
            // Author.
            if (GuidesManager.Instance != null && _guidesLayoutModel
                    || GuidesManager.Instance != null && GuidesManager.Instance.CurrentMode != GuidesManager.Mode.Author &&
                    GuidesLockOn)
            {
                return;
            }

            if (_box != null)
            {
                // The material is assigned on every call, so the caller decides how the box looks
                // each time it is shown.
                _renderer.material = boxMaterial;
                _box.SetActive(true);
            }
        }

        public void HideBoundingBox()
        {
            if (_box != null)
            {
                _box.SetActive(false);
            }
        }

        /// <summary>
        /// Acts only while InstanceId is negative, so a second call just logs a warning when a
        /// listener exists. Without an argument, the manager allocates the id; with one, the
        /// component is registered under it. Scenery membership and the undo transform are then
        /// recorded. Finally the addition is networked as a scenery component or as a subcomponent.
        /// A top-level non-scenery component sends nothing here.
        /// </summary>
        public void AssignInstanceId(int? instanceId = null)
        {
            if (InstanceId < 0)
            {
                if (!instanceId.HasValue)
                {
                    InstanceId = BaseComponentManagerBase.Instance.AssignComponentInstance(this as ComponentInstance);
                }
                else
                {
                    InstanceId = instanceId.Value;
                    BaseComponentManagerBase.Instance.AddComponent(InstanceId, this as ComponentInstance);
                }

                Debug.LogFormat("Component Instance {0} assigned id={1}", name, InstanceId);

                // is this component part of a scenery
                SceneryAssembly sceneryAssembly = GetComponentInParent<SceneryAssembly>();

                if (sceneryAssembly)
                {
                    // Remembered so that OnDestroy can remove this component from the same scenery
                    // registration.
                    _disassembledSceneryId = sceneryAssembly.InstanceId;
                    BaseComponentManagerBase.Instance.AddDisassembledScenery(_disassembledSceneryId, this as ComponentInstance);
                }

                // The undo manager keys the transform by FullPath rather than by instance id.
                UndoManager.Instance.SetTransform(FullPath, transform);

                if (_actionListener != null)
                {
                    if (sceneryAssembly != null)
                    {
                        _actionListener.SceneryComponentAdd(sceneryAssembly.InstanceId, InstanceId, FullPath);
                    }
                    else
                    {
                        // determine if this component is a subcomponent of another
                        int parentInstanceId = -1;
                        // The walk starts at the parent transform and keeps overwriting the
                        // result, so parentInstanceId ends as the topmost ComponentInstance above
                        // this one: the root that receivers resolve the path from.
                        for (var transformWalker = transform.parent; transformWalker != null; transformWalker = transformWalker.parent)
                        {
                            if (transformWalker.GetComponent<ComponentInstance>() != null)
                            {
                                parentInstanceId = transformWalker.GetComponent<ComponentInstance>().InstanceId;
                            }
                        }

                        // -1 means no ComponentInstance encloses this one, so no subcomponent
                        // message is sent.
                        if (parentInstanceId != -1)
                        {
                            _actionListener.SubComponentAdd(parentInstanceId, InstanceId, FullPath);
                        }
                    }
                }
            }
            else
            {
                if (_actionListener != null)
                {
                    VerboseDebug.Log(string.Format("Component Instance {0} has not networked an ID as ID currently = {1}", name, InstanceId), LogType.Warning);
                }
            }
        }

        /// <summary>
        /// called internally when remote instance name is already assigned during layout, to connect the bindings
        /// </summary>
        public void SetReferences(int instanceId, Guid modelId, CADFile cadFile)
        {
            // Unlike AssignInstanceId, only exactly -1 is accepted, and nothing is networked or
            // registered with a scenery.
            if (InstanceId == -1)
            {
                InstanceId = instanceId;
                _modelId = modelId;
                CadFile = cadFile;
                BaseComponentManagerBase.Instance.AddComponent(InstanceId, this as ComponentInstance);
            }
        }

        /// <summary>
        /// The manager is notified in every case except the redirect to the original swap model.
        /// With a listener and an assigned id, tracking starts one TrackTransform coroutine;
        /// stopping only clears the flag. Without a listener, stopping marks the layout data Moved
        /// instead. With a listener but no id, nothing else happens.
        /// </summary>
        public void SetTracking(bool isTracking)
        {
            // set tracking on original component model instead
            if (AlternativeComponentModel != null)
            {
                AlternativeComponentModel.OriginalComponentModel.ComponentInstance.SetTracking(isTracking);
                return;
            }

            BaseComponentManagerBase.Instance.NotifyComponentInstanceIsTrackingStateChanged(this as ComponentInstance, isTracking);
            if (_actionListener != null)
            {
                if (InstanceId >= 0)
                {
                    if (isTracking)
                    {
                        // This guard prevents two TrackTransform coroutines from sending in
                        // parallel.
                        if (!_isTracking)
                        {
                            _isTracking = true;
                            StartCoroutine(TrackTransform());
                        }
                    }
                    else
                    {
                        if (_isTracking)
                        {
                            _isTracking = false;
                        }
                    }
                }
            }
            else
            {
                if (!isTracking)
                {
                    LayoutComponent layoutComponent = BaseComponentManagerBase.Instance.GetLayoutData(gameObject);

                    if (layoutComponent != null)
                    {
                        if (layoutComponent.Status == ComponentStatus.Unchanged)
                        {
                            layoutComponent.Status = ComponentStatus.Moved;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// rotation is in Euler degrees. While an animation is running, this call only retargets
        /// it; passing isAnimating false does not snap the pose until that animation ends.
        /// </summary>
        public void SetTransform(Vector3 position, Vector3 rotation, bool isAnimating = true)
        {
            _targetPosition = position;
            _targetRotation = Quaternion.Euler(rotation);
            if (!isAnimating && !_isAnimating)
            {
                SetTransformNoAnimate();
                return;
            }

            if (!_isAnimating)
            {
                _isAnimating = true;

                // A coroutine cannot be started on an inactive object in Unity, so the target pose
                // is applied immediately instead.
                if (gameObject.activeInHierarchy)
                {
                    StartCoroutine(AnimateTransform());
                }
                else
                {
                    SetTransformNoAnimate();
                }
            }
        }

        public void SetLocalUp(Vector3 up)
        {
            // Tilts the starting rotation so that its up axis follows the given vector. For
            // example, up = (1,0,0) applies a -90° turn about Z on top of _originalRotation.
            transform.localRotation = Quaternion.FromToRotation(Vector3.up, up) * _originalRotation;
        }

        public void ResetRotation()
        {
            transform.localRotation = _originalRotation;
            UpdateTransform();
        }

        /// <summary>
        /// Rotates about the box centre rather than the pivot. A temporary pivot is placed at the
        /// box's world centre with this object's world rotation, so this object sits under it with
        /// identity relative rotation. Setting the pivot's local rotation to the target then gives
        /// this object that local rotation, while the box centre stays fixed in world space.
        /// </summary>
        public void ResetSceneryRotation(bool ghostReset = false)
        {
            Transform tempParent = transform.parent;

            Transform t = new GameObject().transform;

            t.SetParent(tempParent);
            t.SetPositionAndRotation(_box.transform.position, transform.rotation);

            transform.SetParent(t);

            // A ghost reset restores the layout starting rotation; otherwise the rotation captured
            // in Awake is restored.
            t.localRotation = ghostReset ? _layoutStartingRotation : _originalRotation;

            transform.SetParent(tempParent);
            // Destroy is deferred to the end of the frame, but the pivot has already been emptied
            // by reparenting this object back.
            Destroy(t.gameObject);
            UpdateTransform();
        }

        public void ResetPosition()
        {
            // _originalPosition, captured as a local position, is written here as the world
            // position.
            transform.position = _originalPosition;
            UpdateTransform();
        }

        /// <summary>
        /// Without the off-centre case, the pivot sits at this object's position, so the net effect
        /// is that the local position becomes _originalPosition and the rotation is kept.
        /// </summary>
        public void ResetSceneryPosition()
        {
            // An off-centre box under a changed rotation needs the position corrected so that the
            // box centre returns to its original place. Unity's quaternion inequality ignores tiny
            // differences.
            if (BoxCentre != Vector3.zero && transform.localRotation != _originalRotation)
            {
                ResetSceneryPositionOffCentre();
                return;
            }

            Transform tempParent = transform.parent;

            Transform t = new GameObject().transform;

            t.SetParent(tempParent);
            t.SetPositionAndRotation(transform.position, _box.transform.rotation);

            transform.SetParent(t);

            t.localPosition = _originalPosition;

            transform.SetParent(tempParent);
            Destroy(t.gameObject);
            UpdateTransform();
        }

        public void ResetOriginalPositionRotation()
        {
            ResetRotation();
            ResetPosition();
        }

        public void ResetSceneryPositionAndRotation()
        {
            // Rotation is reset first. ResetSceneryPosition then sees the original rotation and
            // uses the plain path.
            ResetSceneryRotation();
            ResetSceneryPosition();
        }

        public void ResetSceneryToGhost()
        {
            // A ghost reset leaves the layout starting rotation in place, which can differ from
            // the original and so select the off-centre path.
            ResetSceneryRotation(true);
            ResetSceneryPosition();
        }

        public void ResetToGhost()
        {
            // The ghost must exist, so CreateGhostClone has to have run through a grab first.
            transform.rotation = _ghostVisuals.transform.rotation;
            ResetPosition();
            UpdateTransform();
        }

        /// <summary>
        /// Sends the current pose when this instance is the presenter and has an id, then marks the
        /// layout data Moved. The parent is swapped to OriginalParentTransform only to express the
        /// pose in that frame. Unity's parent setter keeps the world pose, so the object does not
        /// move during the swap.
        /// </summary>
        public void UpdateTransform()
        {
            // set tracking on original component model instead
            if (AlternativeComponentModel != null)
            {
                AlternativeComponentModel.OriginalComponentModel.ComponentInstance.UpdateTransform();
                return;
            }

            if (_actionListener != null && InstanceId >= 0 && MultiUserManager.Instance.IsPresenter)
            {
                Transform temp = transform.parent;
                transform.parent = OriginalParentTransform;
                _actionListener.ComponentTransform(InstanceId, transform.localPosition, transform.localRotation.eulerAngles);
                transform.parent = temp;
            }

            LayoutComponent layoutComponent = BaseComponentManagerBase.Instance.GetLayoutData(gameObject);
            if (layoutComponent != null)
            {
                // Only Unchanged becomes Moved; any other status is left as it is.
                if (layoutComponent.Status == ComponentStatus.Unchanged)
                {
                    layoutComponent.Status = ComponentStatus.Moved;
                }
            }
        }

        /// <summary>
        /// The box must exist after BuildBounds for this to work. The local scale division
        /// compounds: each call divides the current scale again. For example, scale 0.001 and
        /// position (10,0,0) give BoxCentre (0.01,0,0).
        /// </summary>
        public void SetBoundingBoxCentre(Vector3 position, float scale)
        {
            if (_box == null)
            {
                BuildBounds();
            }

            _box.transform.localScale /= scale;
            _box.transform.localPosition = position;
            BoxCentre = _box.transform.localPosition * scale;
        }

        public void SetBoundingBoxRotation(Quaternion rotation)
        {
            // Sets the box rotation absolutely but rotates its current offset. For example, an
            // offset of (1,0,0) with a 90° Y rotation becomes (0,0,-1).
            _box.transform.SetLocalPositionAndRotation(rotation * _box.transform.localPosition, rotation);
        }

        public void SetBoundingBoxGlobalPosition(Vector3 position)
        {
            _box.transform.position = position;
        }

        public void SetBoundingBoxGlobalRotation(Quaternion rotation)
        {
            _box.transform.rotation = rotation;
        }

        /// <summary>
        /// When no view model exists, BuildBounds leaves the box null, so a bare cube is built.
        /// centre is a world position, while scale is the cube's local scale.
        /// </summary>
        public void SetBoundingBox(Vector3 centre, Vector3 scale)
        {
            if (_box == null)
            {
                BuildBounds();
            }

            if (_box == null)
            {
                BuildCustomBounds();
            }

            _box.transform.position = centre;
            _box.transform.localScale = scale;
            Bounds = scale;
        }

        /// <summary>
        /// Takes world-space bounds and aligns the box to world axes. The size is divided by the
        /// node's x scale to get a local scale. For example, a size of (2,2,2) with a node scale of
        /// 0.5 gives a local scale of (4,4,4).
        /// </summary>
        public void SetBoundingBox(Bounds overrideBounds)
        {
            if (_box == null)
            {
                BuildBounds();
            }

            if (_box == null)
            {
                BuildCustomBounds();
            }

            _box.transform.SetPositionAndRotation(overrideBounds.center, Quaternion.identity);
            float nodeScale = _nodeVM != null ? _nodeVM.transform.localScale.x : transform.localScale.x;
            _box.transform.localScale = overrideBounds.size / nodeScale;
            Bounds = overrideBounds.size / nodeScale;
        }

        public Vector3 GetXRCentre()
        {
            return _box.transform.position.ToXRSpace();
        }

        /// <summary>
        /// The cube primitive spans -0.5 to 0.5 on each axis, so this is the box's minimum local
        /// corner expressed in world space.
        /// </summary>
        public Vector3 WorldBottomLeftCorner()
        {
            Vector3 bottomLeftCorner = new Vector3(-0.5f, -0.5f, -0.5f);
            return _box.transform.TransformPoint(bottomLeftCorner);
        }

        /// <summary>
        /// Takes the six face centres of the unit cube in world space and returns the one with the
        /// lowest y, raised by 0.001. Ties keep the earlier face. For example, an unrotated box at
        /// the origin with scale 2 returns (0,-0.999,0).
        /// </summary>
        public Vector3 GetLowerCentre()
        {
            Vector3[] centres = {
                _box.transform.TransformPoint(new Vector3(0.5f, 0f, 0f)),
                _box.transform.TransformPoint(new Vector3(0f, 0.5f, 0f)),
                _box.transform.TransformPoint(new Vector3(0f, 0f, 0.5f)),
                _box.transform.TransformPoint(new Vector3(-0.5f, 0f, 0f)),
                _box.transform.TransformPoint(new Vector3(0f, -0.5f, 0f)),
                _box.transform.TransformPoint(new Vector3(0f, 0f, -0.5f))
            };
            int smallestY = 0;
            for (int ii = 1; ii < centres.Length; ii++)
            {
                if (centres[ii].y < centres[smallestY].y)
                {
                    smallestY = ii;
                }
            }
            centres[smallestY].y += 0.001f;
            return centres[smallestY];
        }

        public Vector3 GetWorldBounds()
        {
            // Size of the cube renderer's world axis-aligned bounds, which grows when the box is
            // rotated.
            return _renderer.bounds.size;
        }

        /// <summary>
        /// This changes the reference used by ResetRotation, SetLocalUp, OriginalUp and
        /// HasComponentMoved.
        /// </summary>
        public void SetOriginalRotation(Quaternion originalRotation)
        {
            _originalRotation = originalRotation;
        }

        /// <summary>
        /// The layout type is updated only when layout data exists for this object; the flag is
        /// always stored.
        /// </summary>
        public void SetGuidesLock(bool locked)
        {
            _guidesLockOn = locked;

            LayoutComponent component = BaseComponentManagerBase.Instance.GetLayoutData(gameObject);

            if (locked)
            {
                if (component != null)
                {
                    component.Type = ComponentType.Locked;
                }
            }
            else
            {
                if (component != null)
                {
                    component.Type = ComponentType.Movable;
                }
            }
        }

        public void SetGuidesLayoutModel(bool isLayoutModel)
        {
            _guidesLayoutModel = isLayoutModel;
        }

        public void SetOriginalComponentModelReference(OriginalComponentModel originalComponentModel)
        {
            IsSwapComponentReferencePresent = true;
            OriginalComponentModel = originalComponentModel;
        }

        /// <summary>
        /// A non-null alternative reference makes SetTracking and UpdateTransform forward to the
        /// original model's ComponentInstance.
        /// </summary>
        public void SetAlternativeComponentModelReference(AlternativeComponentModel alternativeComponentModel)
        {
            IsSwapComponentReferencePresent = true;
            AlternativeComponentModel = alternativeComponentModel;
        }

        /// <summary>
        /// Runs once. The view model search includes this object itself. If none is found, it
        /// returns without a cube and without setting _boundsBuilt, so a later call retries. The
        /// cube is hidden and parented with worldPositionStays false, so it starts at this object's
        /// local origin. Zero renderer bounds are generated by the view model first, and their
        /// centre is used as a world position.
        /// </summary>
        public void BuildBounds()
        {
            if (!_boundsBuilt)
            {
                if (_nodeVM == null)
                {
                    _nodeVM = GetComponentInChildren<MeshNodeViewModel>();
                }
                if (_nodeVM == null)
                {
                    return; // one place having issues is, when a robot arm is instantiated it gets the attached specific armature which it has no collider
                }

                // A Unity Object converts to true only when the SceneryAssembly is found.
                _isScenery = _nodeVM.GetComponentInParent<SceneryAssembly>();

                _box = GameObject.CreatePrimitive(PrimitiveType.Cube);
                _box.name = BOX_NAME;
                _renderer = _box.GetComponent<Renderer>();
                BoxCollider boxCollider = _box.GetComponent<BoxCollider>();
                if (boxCollider)
                {
                    // DestroyImmediate removes the primitive's BoxCollider in the same frame, so
                    // the box contributes no collider.
                    DestroyImmediate(boxCollider);
                }

                _box.SetActive(false);
                _box.transform.SetParent(transform, false);

                if (_nodeVM.RendererBounds.size == Vector3.zero)
                {
                    _nodeVM.SelfGenerateBounds();

                    Bounds = _nodeVM.RendererBounds.size * _nodeVM.transform.localScale.x;
                    BoxCentre = _nodeVM.RendererBounds.center;
                    _box.transform.position = BoxCentre;
                    _box.transform.localScale = Bounds;
                }
                else
                {
                    // For example, a size of (2,1,1) at node scale 0.001 gives
                    // (0.002,0.001,0.001). For scenery it is divided back to (2,1,1). The cube
                    // then gets 0.002 added on each axis, while Bounds keeps the unpadded value.
                    Bounds = _nodeVM.RendererBounds.size * _nodeVM.transform.localScale.x;
                    BoxCentre = Vector3.zero;

                    if (_isScenery)
                    {
                        Bounds /= _nodeVM.transform.localScale.x; // correct for modelbacks so that we don't multiply scale;
                    }

                    _box.transform.localPosition = BoxCentre;
                    _box.transform.localScale = Bounds + new Vector3(0.002f, 0.002f, 0.002f);
                }

                // Snapshots taken once, which later Bounds changes do not alter.
                OriginalBounds = Bounds;
                OriginalBoundsCentreOffset = _nodeVM.CentreR;
                _boundsBuilt = true;
            }
        }

        /// <summary>
        /// Re-measures an existing box: _box must already be built, because this method never
        /// creates it. When renderer bounds exist, the box is first placed at their world centre.
        /// Where this object has its own renderer, its view model is re-measured in a neutral pose,
        /// as in EnsureComponentInstance, and the box is re-centred. Unlike BuildBounds, the Bounds
        /// kept at the end includes the 0.002 padding.
        /// </summary>
        public void RecalculateBounds()
        {
            if (_nodeVM == null)
            {
                _nodeVM = GetComponentInChildren<MeshNodeViewModel>();
            }
            if (_nodeVM == null)
            {
                return;
            }

            _isScenery = _nodeVM.GetComponentInParent<SceneryAssembly>();

            if (_nodeVM.RendererBounds.size == Vector3.zero)
            {
                _nodeVM.SelfGenerateBounds();
                Bounds = _nodeVM.RendererBounds.size * _nodeVM.transform.localScale.x;
                BoxCentre = _nodeVM.RendererBounds.center;
                _box.transform.position = BoxCentre;
                _box.transform.localScale = Bounds;
                OriginalBoundsCentreOffset = _box.transform.localPosition;
            }
            else
            {
                Bounds = _nodeVM.RendererBounds.size;
                BoxCentre = _nodeVM.RendererBounds.center;

                Transform tempBoxParent = _box.transform.parent;
                _box.transform.parent = null;
                _box.transform.position = BoxCentre;
                // Parenting with worldPositionStays true keeps the world centre that was just set.
                _box.transform.SetParent(tempBoxParent, true);

                if (!GetComponent<Renderer>())
                {
                    _box.transform.rotation = Quaternion.identity;
                    _nodeVM = GetComponent<MeshNodeViewModel>(); // a trimmed <ComponentInstance> component will not be prefilled to show correct info
                }
                else
                {
                    _box.transform.localRotation = Quaternion.identity;

                    //get new bounds and centre for meshes
                    MeshNodeViewModel vm = GetComponent<MeshNodeViewModel>();
                    if (RootTransform == null)
                    {
                        // When RootTransform is unset, a SceneryAssembly must enclose this
                        // component.
                        RootTransform = GetComponentInParent<SceneryAssembly>().transform;
                    }

                    float scale = RootTransform.localScale.x;

                    Transform parent = vm.transform.parent;
                    vm.transform.GetLocalPositionAndRotation(out Vector3 localPosition, out Quaternion localRotation);
                    Vector3 localScale = vm.transform.localScale;

                    vm.transform.parent = null;
                    // modify transform for easy bounds calculation
                    vm.transform.localScale = Vector3.one * scale;
                    vm.transform.rotation = Quaternion.identity;
                    vm.transform.localPosition = Vector3.zero;

                    // bounds and centre calculated
                    // bounds compensate for scale!
                    if (vm.GetComponent<Renderer>() != null)
                    {
                        vm.RendererBounds = vm.GetComponent<Renderer>().bounds;
                        vm.CentreR = (vm.RendererBounds.center / scale);
                    }

                    // revert transform changes
                    vm.transform.parent = parent;
                    vm.transform.SetLocalPositionAndRotation(localPosition, localRotation);
                    vm.transform.localScale = localScale;

                    // The local scale division that SetBoundingBoxCentre applies is overwritten
                    // below when the padded scale is set.
                    SetBoundingBoxCentre(vm.CentreR, scale);
                    // For example, a renderer size of (0.004,0.002,0.002) at scale 0.002 gives
                    // Bounds (2,1,1).
                    Bounds = vm.RendererBounds.size / scale;
                }

                _box.transform.localScale = Bounds + new Vector3(0.002f, 0.002f, 0.002f);
                Bounds = _box.transform.localScale;
                OriginalBoundsCentreOffset = _nodeVM.CentreR;
            }

            _boundsBuilt = true;
        }

        public void SetMissingComponentBounds(Vector3 missingBounds)
        {
            // Only the stored size changes; the cube itself is not resized.
            Bounds = missingBounds;
        }

        public void SetTransformConstraints(TransformConstraints constraints)
        {
            // Null is ignored, so the constraints built in Awake remain.
            if (constraints != null)
            {
                Constraints = constraints;
            }
        }

        /// <summary>
        /// if component moved outside of allowable snapping range (moved away from original position) so that it needs to be saved to file
        /// </summary>
        /// <returns></returns>
        public bool ShouldComponentBeSaved()
        {
            // ForceComponentSave short-circuits the check, so HasComponentMoved and its pose snap
            // are skipped when it is set.
            return ForceComponentSave || HasComponentMoved();
        }

        /// <summary>
        /// if component moved outside of allowable snapping range (moved away from original position) so that it needs to be saved to file
        /// </summary>
        /// <returns></returns>
        public bool HasComponentMoved()
        {
            bool retValue = false;

            // A running animation is jumped to its target so that the comparison sees the final
            // pose. The coroutine then finds the target reached on its next frame and finishes.
            if (_isAnimating)
            {
                transform.SetLocalPositionAndRotation(_targetPosition, _targetRotation);
            }

            // Unity's == on Vector3 and Quaternion tolerates tiny float differences. The position
            // compares against _originalPosition, which UpdateStartingPositionAndRotation can
            // replace.
            if (_originalPosition != transform.localPosition || _originalRotation != transform.localRotation)
            {
                retValue = true;
            }

            return retValue;
        }

        public void EndTransformAnimation()
        {
            // Only the pose is set here; _isAnimating is cleared when the coroutine ends on its
            // next frame.
            if (_isAnimating)
            {
                transform.SetLocalPositionAndRotation(_targetPosition, _targetRotation);
            }
        }

        public void StartGhostsOnGrab()
        {
            // CreateGhostClone runs before the range check, because that check reads the ghost
            // position.
            CreateGhostClone();

            //only turn on visuals when not in snap range and when the component mesh is in view

            if (!IsComponentInSnappingRange())
            {
                _ghostVisuals.gameObject.SetActive(true);
            }
            else
            {
                // A fresh enumerator is made for each grab, so the check runs every time.
                _ghostCheck = CheckIfGhostShouldSpawn();
                StartCoroutine(_ghostCheck);
            }
        }

        public void StopGhosts()
        {
            if (GhostCreated)
            {
                _ghostVisuals.gameObject.SetActive(false);
            }

            // Stops whichever enumerator StartGhostsOnGrab last stored, or the one created in
            // Awake if no grab has happened.
            StopCoroutine(_ghostCheck);
        }

        /// <summary>
        /// Moves the ghost reference pose. The rotation goes to _layoutStartingRotation, so
        /// ResetRotation is unaffected, while ResetPosition and HasComponentMoved use the new
        /// position.
        /// </summary>
        public void UpdateStartingPositionAndRotation()
        {
            _originalPosition = transform.localPosition;
            _layoutStartingRotation = transform.localRotation;
        }

        public void UpdateStartingPositionAndRotation(Vector3 position, Vector3 rotation)
        {
            _originalPosition = position;
            // rotation is in Euler degrees.
            _layoutStartingRotation = Quaternion.Euler(rotation);
        }

        public bool IsComponentInSnappingRange()
        {
            // The ghost must exist. The distance is measured from the mesh renderer's bounds
            // centre, or the pivot when there is none, to the ghost position.
            float snapRange = _box.transform.lossyScale.magnitude / SNAP_RANGE_DIVIDER;
            return Mathf.Abs(Vector3.Distance(_componentRenderer != null ? _componentRenderer.bounds.center : transform.position, _ghostVisuals.GhostPosition)) < snapRange;
        }

        /// <summary>
        /// Walks up from this transform to the stop transform, collecting names, and stops early at
        /// an ancestor ComponentInstance that has a path, using that path as the prefix. For
        /// example, this object C under B under A, where A's path is "X|A", gives the list [C, B,
        /// "X|A"], which becomes "X|A|B|C". The stop transform must be an ancestor. When guides
        /// exist, it is the guides manager's parent.
        /// </summary>
        private string CalculateFullPath()
        {
            Transform current = transform;
            List<string> path = new List<string>();

            Transform iom = BaseComponentManagerBase.Instance.transform;

            if (GuidesManager.Instance != null)
            {
                iom = GuidesManager.Instance.transform.parent;
            }

            while (current != iom)
            {
                if (current != transform)
                {
                    ComponentInstance component = current.GetComponent<ComponentInstance>();
                    if (component != null && !string.IsNullOrEmpty(component.FullPath))
                    {
                        // The ancestor's own name is not added after its path, so it does not
                        // appear twice.
                        path.Add(component.FullPath);
                        break;
                    }
                }
                path.Add(current.name);
                current = current.parent;
            }

            path.Reverse();

            return String.Join("|", path.ToArray());
        }

        /// <summary>
        /// Each frame, position is smoothed with a 0.1 s damping time until it is within 0.01, then
        /// snapped. Rotation is lerped by deltaTime × 20 (about 0.33 per frame at 60 fps) until it
        /// is within 0.5°, then snapped. Sectioning is refreshed on every pass, including the last.
        /// When the pose is already at its target, the loop finishes without yielding.
        /// </summary>
        protected virtual IEnumerator AnimateTransform()
        {
            Vector3 velocity = Vector3.zero;

            bool isAnimating;
            do
            {
                isAnimating = false;

                if (Vector3.Distance(transform.localPosition, _targetPosition) > 0.01f)
                {
                    isAnimating = true;
                    transform.localPosition = Vector3.SmoothDamp(transform.localPosition, _targetPosition, ref velocity, 0.1f);
                }
                else
                {
                    transform.localPosition = _targetPosition;
                }

                if (Quaternion.Angle(transform.localRotation, _targetRotation) > 0.5f)
                {
                    isAnimating = true;
                    transform.localRotation = Quaternion.Lerp(transform.localRotation, _targetRotation, Time.deltaTime * 20);
                }
                else
                {
                    transform.localRotation = _targetRotation;
                }

                if (LinkedSectionBoxUpdater != null)
                {
                    LinkedSectionBoxUpdater.UpdateSectioning();
                }

                if (isAnimating)
                {
                    yield return null;
                }
            } while (isAnimating);

            // Once settled, the layout data is marked Moved and the animation flag is cleared.
            // Only then is the minimap re-rendered, so the map shows the final pose.
            LayoutComponent layoutComponent = BaseComponentManagerBase.Instance.GetLayoutData(gameObject);
            if (layoutComponent != null)
            {
                if (layoutComponent.Status == ComponentStatus.Unchanged)
                {
                    layoutComponent.Status = ComponentStatus.Moved;
                }
            }

            _isAnimating = false;

            MinimapManager.Instance.UpdateMapRender();
        }

        /// <summary>
        /// Polls every frame while tracking is off and shows the hidden ghost once the mesh leaves
        /// snap range. After that, GhostCreated is true and the ghost is not activated again.
        /// Nothing else ends the loop except tracking turning on or StopGhosts.
        /// </summary>
        private IEnumerator CheckIfGhostShouldSpawn()
        {
            while (!_isTracking)
            {
                if (!IsComponentInSnappingRange() && !GhostCreated)
                {
                    _ghostVisuals.gameObject.SetActive(true);
                }

                yield return null;
            }
        }

        /// <summary>
        /// Sets up the cube the same way as BuildBounds but leaves sizing to the caller and does
        /// not set _boundsBuilt.
        /// </summary>
        private void BuildCustomBounds()
        {
            _box = GameObject.CreatePrimitive(PrimitiveType.Cube);
            _box.name = BOX_NAME;
            _renderer = _box.GetComponent<Renderer>();
            BoxCollider boxCollider = _box.GetComponent<BoxCollider>();
            if (boxCollider)
            {
                DestroyImmediate(boxCollider);
            }
            _box.SetActive(false);
            _box.transform.SetParent(transform, false);
        }

        /// <summary>
        /// Applies the target pose immediately and clears _isAnimating, so the next SetTransform
        /// can start a fresh animation.
        /// </summary>
        protected virtual void SetTransformNoAnimate()
        {
            transform.SetLocalPositionAndRotation(_targetPosition, _targetRotation);

            LayoutComponent layoutComponent = BaseComponentManagerBase.Instance.GetLayoutData(gameObject);

            if (layoutComponent != null)
            {
                if (layoutComponent.Status == ComponentStatus.Unchanged)
                {
                    layoutComponent.Status = ComponentStatus.Moved;
                }
            }
            _isAnimating = false;
        }

        /// <summary>
        /// Sends the pose, expressed in the original parent's frame, at most once every UPDATE_TIME
        /// seconds while tracking. For example, starting at time 10, the first send happens after
        /// time 10.5. One more send after the loop ends leaves receivers at the exact release pose,
        /// and then the layout data is marked Moved.
        /// </summary>
        private IEnumerator TrackTransform()
        {
            float updateTime = Time.time + UPDATE_TIME;

            while (_isTracking)
            {
                if (Time.time > updateTime)
                {
                    updateTime = Time.time + UPDATE_TIME;
                    Transform temp = transform.parent;
                    transform.parent = OriginalParentTransform;
                    _actionListener.ComponentTransform(InstanceId, transform.localPosition, transform.localRotation.eulerAngles);
                    transform.parent = temp;
                }

                yield return null;
            }

            Transform temp2 = transform.parent;
            transform.parent = OriginalParentTransform;
            _actionListener.ComponentTransform(InstanceId, transform.localPosition, transform.localRotation.eulerAngles);
            transform.parent = temp2;

            LayoutComponent layoutComponent = BaseComponentManagerBase.Instance.GetLayoutData(gameObject);
            if (layoutComponent != null)
            {
                if (layoutComponent.Status == ComponentStatus.Unchanged)
                {
                    layoutComponent.Status = ComponentStatus.Moved;
                }
            }
        }

        /// <summary>
        /// Builds the ghost once: a copy with the ghost material, parented to the original parent,
        /// with colliders off, then hidden until StartGhostsOnGrab decides to show it. Scenery
        /// ghosts take the starting position as a local position and others as a world position.
        /// Every ghost takes the layout starting rotation.
        /// </summary>
        private void CreateGhostClone()
        {
            if (_ghostVisuals == null)
            {
                GameObject ghostClone = ObjectDuplicator.DuplicateObject(gameObject, true, BaseGlobalMaterialsManager.Instance.GhostCloneMat);
                ghostClone.name = string.Format("Grab Snap GHOST: ({0})", gameObject.name);
                ghostClone.transform.parent = OriginalParentTransform;

                // The bounding box transform is passed in the list argument of the recursive layer
                // change.
                ghostClone.SetLayerRecursively((LayerMask)LayerMask.NameToLayer("CADModel"), new List<Transform>() { BoundingBox.transform });
                _ghostVisuals = ghostClone.AddComponent<GhostVisuals>();
                _ghostVisuals.Initialise(transform, _ghostVisuals.transform, false);
                _ghostVisuals.SetAllCollidersActiveState(false);

                _ghostVisuals.EnableVisuals(transform, _ghostVisuals.transform);

                if (_isScenery)
                {
                    _ghostVisuals.transform.localPosition = _originalPosition;
                    _ghostVisuals.transform.SetParent(OriginalParentTransform);
                }
                else
                {
                    _ghostVisuals.transform.position = _originalPosition;
                }

                _ghostVisuals.transform.localRotation = _layoutStartingRotation;

                _ghostVisuals.gameObject.SetActive(false);

                _componentRenderer = gameObject.GetComponent<MeshRenderer>();
            }
        }

        /// <summary>
        /// Keeps the box centre fixed under the current rotation. delta is the rotation away from
        /// the original, and the offset is BoxCentre - delta × BoxCentre. For example, BoxCentre
        /// (1,0,0) with delta 90° about Y gives delta × BoxCentre = (0,0,-1), so the offset is
        /// (1,0,1).
        /// </summary>
        private void ResetSceneryPositionOffCentre()
        {
            Quaternion deltaRotation = transform.localRotation * Quaternion.Inverse(_originalRotation);

            Vector3 offSet = BoxCentre - deltaRotation * BoxCentre;

            transform.localPosition = _originalPosition + offSet;

            UpdateTransform();
        }

        /// <summary>
        /// Builds bounds, then sets InstanceId to -1 so that AssignInstanceId and SetReferences
        /// will accept an id. Next it captures the starting pose and creates the constraints from
        /// the world pose and parent at this moment. The ghost check enumerator is created here but
        /// not started.
        /// </summary>
        private void Awake()
        {
            _actionListener = ApplicationManager.Instance.LayoutActionListener;
            BuildBounds();
            InstanceId = -1;
            _originalPosition = transform.localPosition;
            _originalRotation = transform.localRotation;
            _layoutStartingRotation = transform.localRotation;
            Constraints = new TransformConstraints(transform.position, transform.rotation, transform.parent, _originalPosition, _originalRotation);
            _ghostCheck = CheckIfGhostShouldSpawn();
        }

        /// <summary>
        /// The cube is destroyed explicitly. If this component was registered with a disassembled
        /// scenery, it is removed from that registration.
        /// </summary>
        private void OnDestroy()
        {
            Destroy(_box);
            if (_disassembledSceneryId >= 0)
            {
                BaseComponentManagerBase.Instance.RemoveDisassembledScenery(_disassembledSceneryId, this as ComponentInstance);
            }
        }
    }
}
