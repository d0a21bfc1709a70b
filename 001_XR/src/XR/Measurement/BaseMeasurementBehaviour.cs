/*
 * Manages ruler measurements of four kinds, PointToPoint, Offset, Floor and Position: the local
 * user creates, edits and deletes them, and the same rulers are mirrored from a collaboration
 * session. A subclass supplies pointer hits and input switching through the abstract members.
 * CreateMeasurementRuler instantiates a prefab and registers it in _rulers and _instances. The
 * UpdateMeasureMode coroutine then moves the active node to the pointer every frame, snapping to
 * the nearest mesh vertex when that is enabled, and StopMeasurementCreation finalizes the ruler
 * and records an undo action. Measurements received from the network pass through the Measurement*
 * methods into the Update* methods. When a ruler's attach objects do not exist yet, the request is
 * queued and retried by a coroutine every half second.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using XR.MultiUserClient;
using XR.ProductionLayout;
using XR.UI;
using XR.UndoRedo;
using XR.Visibility;
using Solrelia.Alignment;

namespace XR.Measurement
{
    public abstract class BaseMeasurementBehaviour : MonoBehaviour, IMeasurementActionHandler
    {
        /// <summary>
        /// Splits the instance id space: ids below this value belong to non-client rulers and ids
        /// from it upward belong to client rulers. CreateMeasurementRuler forces the client flag to
        /// match the range, so id 10003 arriving with isClientRuler false is turned into a client
        /// ruler, and id 42 with isClientRuler true becomes a non-client ruler.
        /// </summary>
        public const int CLIENT_ID_START_INDEX = 10000;

        /// <summary>
        /// Prefabs chosen by GetPrefab, one per measurement type; an unmatched type yields null.
        /// </summary>
        [SerializeField]
        private RulerLine PointsRulerPrefab;
        [SerializeField]
        private RulerLine OffsetRulerPrefab;
        [SerializeField]
        private RulerLine FloorRulerPrefab;
        [SerializeField]
        private RulerLine PositionPrefab;

        /// <summary>
        /// Shown and hidden together with measure mode in SetActive.
        /// </summary>
        [SerializeField]
        protected GameObject axisIndicator;
        /// <summary>
        /// Placed on the snapped vertex by ProcessVertexSnap and shown by GetPosition only while a
        /// snap is happening; its LineRenderer is fetched in Awake.
        /// </summary>
        [SerializeField]
        protected GameObject vertexSnapIndicator;

        [SerializeField]
        protected LayerMask measureCompatibleLayers;
        /// <summary>
        /// Hits on objects whose layer is in this mask are not vertex-snapped; GetPosition tests
        /// the hit object's layer bit against it.
        /// </summary>
        [SerializeField]
        private LayerMask measurementLayer;

        /// <summary>
        /// Colour used to tint the lazily created host materials.
        /// </summary>
        [SerializeField]
        private Color _labelColorHost = new Color(0f, 0.7518f, 1f);
        /// <summary>
        /// Colour used to tint the lazily created passive materials.
        /// </summary>
        [SerializeField]
        private Color _labelColorPassive = new Color(1f, 0.5019f, 0f);
        /// <summary>
        /// Alpha given to both label offset materials; the main line materials keep the full
        /// colour.
        /// </summary>
        [SerializeField]
        private float _labelOffsetMatAlpha = 0.5f;
        [Header("Ruler Appearance")]
        [SerializeField]
        private Material _mainRulerLineMaterialTemplate;
        [SerializeField]
        private Material _labelOffsetLineMaterialTemplate;

        /// <summary>
        /// Every ruler created through CreateMeasurementRuler is added here; the list is walked for
        /// bulk removal, snapshots and selectability changes.
        /// </summary>
        protected readonly List<RulerLine> _rulers = new List<RulerLine>();
        /// <summary>
        /// Maps instance id to ruler so that network updates and Remove(int) can find a ruler.
        /// CreateMeasurementRuler adds every new ruler, so each id may appear only once.
        /// </summary>
        protected readonly Dictionary<int, RulerLine> _instances = new Dictionary<int, RulerLine>();
        /// <summary>
        /// Model ruler managers keyed by instance id; the first registration for an id is kept and
        /// later ones are ignored.
        /// </summary>
        private readonly Dictionary<int, ModelRulerManager> _alignableInstances = new Dictionary<int, ModelRulerManager>();
        /// <summary>
        /// Layer of the object a locally drawn ruler started on, or -1 when no ruler is being drawn
        /// or the ruler came from the network.
        /// </summary>
        protected int _firstPointLayer = -1;
        /// <summary>
        /// World-space corners of the last hovered triangle, recomputed only when the hovered
        /// triangle changes; -1 in previousHitTriangle forces a refresh.
        /// </summary>
        private readonly Vector3[] worldPoints = new Vector3[3];
        private int previousHitTriangle = -1;

        /// <summary>
        /// Next id for a locally created client ruler; it advances past every client id created,
        /// including received ones.
        /// </summary>
        private int _nextClientId = CLIENT_ID_START_INDEX;
        /// <summary>
        /// Next id for a locally created non-client ruler; it is kept above both the last created
        /// id and _highestReceivedIndex.
        /// </summary>
        private int _nextInstanceId;
        /// <summary>
        /// Highest non-client id seen in network messages, so local ids do not reuse an id another
        /// user already holds.
        /// </summary>
        private int _highestReceivedIndex;

        /// <summary>
        /// None means no creation tool is selected; StartMeasurementCreation then falls back to
        /// modifying an existing ruler.
        /// </summary>
        protected MeasurementType _currentMeasurementType;

        /// <summary>
        /// Keeps the UpdateMeasureMode loop running; once it is cleared, the loop ends on its next
        /// frame.
        /// </summary>
        protected bool _isMeasureModeActive;
        /// <summary>
        /// True while the active ruler should follow the pointer. UpdateMeasureMode watches for it
        /// turning false so it can release the ruler.
        /// </summary>
        protected bool _isRulerActive;
        private bool _isActive = true;
        protected RulerLine _activeRuler;
        protected Transform _activeRulerNode;

        /// <summary>
        /// Result of GetPosition: the raw pointer hit, replaced by a vertex position when snapping
        /// applies.
        /// </summary>
        private Vector3 _position;

        /// <summary>
        /// Pointer hit data filled by GetPointerData, plus the cached mesh arrays and the
        /// nearest-vertex scratch values used by ProcessVertexSnap.
        /// </summary>
        private Mesh hitMesh;
        private Transform hitTransform;
        private Vector3 hitPosition;
        private Mesh previousHitMesh;
        private int[] triangles;
        private Vector3[] vertices;
        private int hitTriangle;
        private int nearest;
        private float distance;
        private float nearestDistance;

        protected LineRenderer _vertexSnapIndicatorLineRenderer;
        private ApplicationManager _appManager;
        private MultiUserManager _multiUser;
        private bool _isVertexSnapping;
        /// <summary>
        /// Network measurements waiting for their attach objects to exist, keyed by instance id. A
        /// newer message for the same id replaces the queued one.
        /// </summary>
        private readonly Dictionary<int, XRServer.StringVector3Struct[]> _delayedPTPMeasurements = new Dictionary<int, XRServer.StringVector3Struct[]>();
        private readonly Dictionary<int, XRServer.StringVector3Struct[]> _delayedOffsetMeasurements = new Dictionary<int, XRServer.StringVector3Struct[]>();
        private readonly Dictionary<int, XRServer.StringVector3Struct> _delayedPTFMeasurements = new Dictionary<int, XRServer.StringVector3Struct>();
        private readonly Dictionary<int, XRServer.StringVector3Struct> _delayedPositionMeasurements = new Dictionary<int, XRServer.StringVector3Struct>();
        /// <summary>
        /// Each flag keeps a single retry coroutine per queue; it is set while the coroutine runs
        /// and cleared when its queue empties.
        /// </summary>
        private bool _isProcessingPTPRequests;
        private bool _isProcessingOffsetRequests;
        private bool _isProcessingPTFRequests;
        private bool _isProcessingPositionRequests;

        /// <summary>
        /// Material clones created on first use by the properties below and then reused for every
        /// ruler.
        /// </summary>
        private Material _hostMainRulerLineMaterial;
        private Material _hostLabelOffsetLineMaterial;
        private Material _passiveMainRulerLineMaterial;
        private Material _passiveLabelOffsetLineMaterial;

        /// <summary>
        /// Pointer and input access that subclasses provide; the creation, snapping and deletion
        /// logic here reads the hit state only through these members.
        /// </summary>
        protected abstract bool HasPointerHitValidLayer { get; }
        protected abstract Transform PointerHitTransform { get; }
        protected abstract Transform PointerFocusTransform { get; }
        protected abstract bool CanCreateRulerOnHit { get; }

        protected abstract void ShowQuestion(string questionText, EDialogButtons buttons, System.Action callback);

        protected abstract void EnableMeasurementUserInput();
        protected abstract void DisableMeasurementUserInput();
        protected abstract Vector3 GetPointerHitPosition();
        protected abstract void GetPointerData(out Mesh mesh, out int triangle, out Transform transform, out Vector3 position);
        protected abstract void AttachRulerEnd(Transform focusedTransform, MeasurementType measurementType);
        /// <summary>
        /// True in a collaboration session when this user is not the presenter; client users can
        /// only fully control rulers flagged as client rulers.
        /// </summary>
        protected bool IsClient { get { return _appManager.IsInCollaboration && !_multiUser.IsPresenter; } }

        /// <summary>
        /// Set in Awake by casting this object, so it stays null if the concrete type is not a
        /// MeasurementBehaviour.
        /// </summary>
        public static MeasurementBehaviour Instance { get; private set; }
        public bool IsMeasurementModeOn { get; protected set; }
        public MeasurementMode Mode { get; set; }
        public Transform ActiveNode { get; set; }
        public RulerLine ActiveRuler { get; set; }
        /// <summary>
        /// True whenever a creation tool is selected through ChangeMeasurementType.
        /// </summary>
        public bool MeasurementCreationActive
        {
            get { return _currentMeasurementType != MeasurementType.None; }
        }

        public Color HostColour
        {
            get { return _labelColorHost; }
        }

        public Color PassiveColour
        {
            get { return _labelColorPassive; }
        }

        /// <summary>
        /// Clones the main line template on first access and tints it with the host colour. If the
        /// clone is destroyed, Unity's null check makes the getter create a new one.
        /// </summary>
        public Material HostMainMat
        {
            get
            {
                if (_hostMainRulerLineMaterial == null)
                {
                    _hostMainRulerLineMaterial = Object.Instantiate(_mainRulerLineMaterialTemplate);
                    _hostMainRulerLineMaterial.name = "Host-MainRulerLineMaterial";
                    _hostMainRulerLineMaterial.color = _labelColorHost;
                }
                return _hostMainRulerLineMaterial;
            }
        }

        /// <summary>
        /// Clone of the label offset template tinted with the host colour at _labelOffsetMatAlpha;
        /// for example, alpha 0.5 gives a half-transparent host colour.
        /// </summary>
        public Material HostLabelOffsetMat
        {
            get
            {
                if (_hostLabelOffsetLineMaterial == null)
                {
                    _hostLabelOffsetLineMaterial = Object.Instantiate(_labelOffsetLineMaterialTemplate);
                    _hostLabelOffsetLineMaterial.name = "Host-LabelOffsetLineMaterial";
                    _hostLabelOffsetLineMaterial.color = UIHelpers.GetColorWithAlpha(_labelColorHost, _labelOffsetMatAlpha);
                }
                return _hostLabelOffsetLineMaterial;
            }
        }

        /// <summary>
        /// Same lazy clone as HostMainMat, tinted with the passive colour.
        /// </summary>
        public Material PassiveMainMat
        {
            get
            {
                if (_passiveMainRulerLineMaterial == null)
                {
                    _passiveMainRulerLineMaterial = Object.Instantiate(_mainRulerLineMaterialTemplate);
                    _passiveMainRulerLineMaterial.name = "Passive-MainRulerLineMaterial";
                    _passiveMainRulerLineMaterial.color = _labelColorPassive;
                }
                return _passiveMainRulerLineMaterial;
            }
        }

        /// <summary>
        /// Same lazy clone as HostLabelOffsetMat, using the passive colour.
        /// </summary>
        public Material PassiveLabelOffsetMat
        {
            get
            {
                if (_passiveLabelOffsetLineMaterial == null)
                {
                    _passiveLabelOffsetLineMaterial = Object.Instantiate(_labelOffsetLineMaterialTemplate);
                    _passiveLabelOffsetLineMaterial.name = "Passive-LabelOffsetLineMaterial";
                    _passiveLabelOffsetLineMaterial.color = UIHelpers.GetColorWithAlpha(_labelColorPassive, _labelOffsetMatAlpha);
                }
                return _passiveLabelOffsetLineMaterial;
            }
        }

        /// <summary>
        /// Deactivating removes every ruler, whoever owns it, and drops the multi-user reference;
        /// reactivating fetches the manager again.
        /// </summary>
        public void SetActiveState(bool isActive)
        {
            _isActive = isActive;
            if (_isActive)
            {
                _multiUser = MultiUserManager.Instance;
            }
            else
            {
                ForceClearAllRulers();
                _multiUser = null;
            }
        }

        /// <summary>
        /// Handles a point-to-point message from the session. A known id is updated at once. For an
        /// unknown id whose start or end object is named but cannot yet be resolved, the positions
        /// are queued and the retry coroutine is started. Otherwise the ruler is created
        /// immediately, and an empty name attaches that end to this object.
        /// </summary>
        public void MeasurementPointToPoint(int instanceId, XRServer.StringVector3Struct[] positions)
        {
            // Recorded before anything else so that later local ids skip past this one even if the
            // request is queued.
            NewMeasurementIndexReceived(instanceId);
            if (_instances.ContainsKey(instanceId))
            {
                UpdatePointToPoint(instanceId, positions, false);
            }
            else if (!string.IsNullOrEmpty(positions[0].StringValue) &&
                MultiUserManager.Instance.GetComponentManager.GetInstanceObject(positions[0].StringValue) == null)
            {
                // Overwrites any queued entry, so only the newest positions for an id are retried.
                if (_delayedPTPMeasurements.ContainsKey(instanceId)) {
                    _delayedPTPMeasurements[instanceId] = positions;
                } else {
                    _delayedPTPMeasurements.Add(instanceId, positions);
                }
                if (!_isProcessingPTPRequests) {
                    StartCoroutine(ProcessPTPRequests());
                }
            }
            else if (!string.IsNullOrEmpty(positions[1].StringValue) &&
                MultiUserManager.Instance.GetComponentManager.GetInstanceObject(positions[1].StringValue) == null)
            {
                if (_delayedPTPMeasurements.ContainsKey(instanceId)) {
                    _delayedPTPMeasurements[instanceId] = positions;
                } else {
                    _delayedPTPMeasurements.Add(instanceId, positions);
                }
                if (!_isProcessingPTPRequests) {
                    StartCoroutine(ProcessPTPRequests());
                }
            }
            else
            {
                // Both ends are resolvable or unnamed, so the ruler can be built now.
                UpdatePointToPoint(instanceId, positions, false);
            }
        }

        /// <summary>
        /// Same flow as MeasurementPointToPoint, for offset rulers and their own queue.
        /// </summary>
        public void MeasurementOffset(int instanceId, XRServer.StringVector3Struct[] positions)
        {
            NewMeasurementIndexReceived(instanceId);
            if (_instances.ContainsKey(instanceId))
            {
                UpdateOffset(instanceId, positions, false);
            }
            else if (!string.IsNullOrEmpty(positions[0].StringValue) &&
                MultiUserManager.Instance.GetComponentManager.GetInstanceObject(positions[0].StringValue) == null)
            {
                if (_delayedOffsetMeasurements.ContainsKey(instanceId)) {
                    _delayedOffsetMeasurements[instanceId] = positions;
                } else {
                    _delayedOffsetMeasurements.Add(instanceId, positions);
                }
                if (!_isProcessingOffsetRequests) {
                    StartCoroutine(ProcessOffsetRequests());
                }
            }
            else if (!string.IsNullOrEmpty(positions[1].StringValue) &&
                MultiUserManager.Instance.GetComponentManager.GetInstanceObject(positions[1].StringValue) == null)
            {
                if (_delayedOffsetMeasurements.ContainsKey(instanceId)) {
                    _delayedOffsetMeasurements[instanceId] = positions;
                } else {
                    _delayedOffsetMeasurements.Add(instanceId, positions);
                }
                if (!_isProcessingOffsetRequests) {
                    StartCoroutine(ProcessOffsetRequests());
                }
            }
            else
            {
                UpdateOffset(instanceId, positions, false);
            }
        }

        /// <summary>
        /// Single-point version for floor rulers: only the one attach object has to be resolvable
        /// before the update is applied.
        /// </summary>
        public void MeasurementPointToFloor(int instanceId, XRServer.StringVector3Struct positionStruct)
        {
            NewMeasurementIndexReceived(instanceId);
            if (_instances.ContainsKey(instanceId))
            {
                UpdatePointToFloor(instanceId, positionStruct, false);
            }
            else if (!string.IsNullOrEmpty(positionStruct.StringValue) &&
                MultiUserManager.Instance.GetComponentManager.GetInstanceObject(positionStruct.StringValue) == null)
            {
                if (_delayedPTFMeasurements.ContainsKey(instanceId)) {
                    _delayedPTFMeasurements[instanceId] = positionStruct;
                } else {
                    _delayedPTFMeasurements.Add(instanceId, positionStruct);
                }
                if (!_isProcessingPTFRequests) {
                    StartCoroutine(ProcessPTFRequests());
                }
            }
            else
            {
                UpdatePointToFloor(instanceId, positionStruct, false);
            }
        }

        /// <summary>
        /// Single-point version for position markers, with its own queue and coroutine.
        /// </summary>
        public void MeasurementPosition(int instanceId, XRServer.StringVector3Struct positionStruct)
        {
            NewMeasurementIndexReceived(instanceId);
            if (_instances.ContainsKey(instanceId))
            {
                UpdatePosition(instanceId, positionStruct, false);
            }
            else if (!string.IsNullOrEmpty(positionStruct.StringValue) &&
                MultiUserManager.Instance.GetComponentManager.GetInstanceObject(positionStruct.StringValue) == null)
            {
                if (_delayedPositionMeasurements.ContainsKey(instanceId)) {
                    _delayedPositionMeasurements[instanceId] = positionStruct;
                } else {
                    _delayedPositionMeasurements.Add(instanceId, positionStruct);
                }
                if (!_isProcessingPositionRequests) {
                    StartCoroutine(ProcessPositionRequests());
                }
            }
            else
            {
                UpdatePosition(instanceId, positionStruct, false);
            }
        }

        /// <summary>
        /// Switches the display manager's delete mode and turns measure mode on or off with it.
        /// While delete mode is set, UpdateMeasureMode skips all ruler following.
        /// </summary>
        public virtual void MeasureDelete(bool isOn)
        {
            if (isOn)
            {
                RulerDisplayManager.Instance.IsDeleteMode = true;
                SetActive(true);
            }
            else
            {
                RulerDisplayManager.Instance.IsDeleteMode = false;
                SetActive(false);
            }
        }

        /// <summary>
        /// Passes RemoveAll as the callback for a yes/no question, so nothing is removed by this
        /// call itself.
        /// </summary>
        public void MeasureDeleteAll()
        {
            ShowQuestion("Do you want to Delete all Measurements?", EDialogButtons.YesNo, RemoveAll);
        }

        /// <summary>
        /// Ignored unless measurement mode is on; ChangeMeasurementType treats the flag as a toggle
        /// for this tool.
        /// </summary>
        public void MeasurePoint(bool isOn)
        {
            if (IsMeasurementModeOn)
            {
                ChangeMeasurementType(MeasurementType.PointToPoint, isOn);
            }
        }

        public void MeasureOffset(bool isOn)
        {
            if (IsMeasurementModeOn)
            {
                ChangeMeasurementType(MeasurementType.Offset, isOn);
            }
        }

        public void MeasureFloor(bool isOn)
        {
            if (IsMeasurementModeOn)
            {
                ChangeMeasurementType(MeasurementType.Floor, isOn);
            }
        }

        public void MeasurePosition(bool isOn)
        {
            if (IsMeasurementModeOn)
            {
                ChangeMeasurementType(MeasurementType.Position, isOn);
            }
        }

        /// <summary>
        /// Read by GetPosition and CanVertexSnap on every frame, so the change takes effect on the
        /// next frame. Awake turns snapping on.
        /// </summary>
        public void VertexSnap(bool isOn)
        {
            _isVertexSnapping = isOn;
        }

        /// <summary>
        /// A true flag selects millimetres and false selects inches, written to the shared
        /// configuration.
        /// </summary>
        public void MeasureUnits(bool isOn)
        {
            MeasurementConfiguration.DimensionUnits = isOn ? MeasurementUnitType.Millimeters : MeasurementUnitType.Inches;
        }

        /// <summary>
        /// Turning measure mode on starts the per-frame UpdateMeasureMode loop. Turning it off ends
        /// that loop on its next frame and discards any ruler being drawn without notifying anyone.
        /// </summary>
        public virtual void SetActive(bool isActive)
        {
            _isMeasureModeActive = isActive;
            axisIndicator.SetActive(isActive);

            if (isActive)
            {
                StartCoroutine(UpdateMeasureMode());
            }
            else
            {
                if (_activeRuler != null)
                {
                    _activeRuler.Remove(false);
                    _activeRuler = null;
                }

                _activeRulerNode = null;
            }
        }

        /// <summary>
        /// In create mode a new point-to-point ruler is started at the pointer and owned by the
        /// client when IsClient holds. In modify mode the externally selected ActiveRuler and
        /// ActiveNode are taken up for editing instead.
        /// </summary>
        public virtual void StartMeasurement()
        {
            if (Mode == MeasurementMode.CreateNode)
            {
                CreateMeasurementRuler(MeasurementType.PointToPoint, IsClient);
            }
            else
            {
                ModifyNode();
            }
        }

        /// <summary>
        /// Same split as StartMeasurement, for offset rulers.
        /// </summary>
        public virtual void StartOffsetMeasurement()
        {
            if (Mode == MeasurementMode.CreateNode)
            {
                CreateMeasurementRuler(MeasurementType.Offset, IsClient);
            }
            else
            {
                ModifyNode();
            }
        }

        /// <summary>
        /// Same split for floor rulers; CreateMeasurementRuler refuses a floor ruler in a tabletop
        /// layout.
        /// </summary>
        public virtual void StartFloorMeasurement()
        {
            if (Mode == MeasurementMode.CreateNode)
            {
                CreateMeasurementRuler(MeasurementType.Floor, IsClient);
            }
            else
            {
                ModifyNode();
            }
        }

        /// <summary>
        /// Same split for position markers.
        /// </summary>
        public virtual void StartPositionMeasurement()
        {
            if (Mode == MeasurementMode.CreateNode)
            {
                CreateMeasurementRuler(MeasurementType.Position, IsClient);
            }
            else
            {
                ModifyNode();
            }
        }

        /// <summary>
        /// Only lowers the follow flag; UpdateMeasureMode then makes the ruler selectable again and
        /// drops it on its next frame.
        /// </summary>
        public virtual void StopMeasurement()
        {
            if (_activeRuler != null)
            {
                _isRulerActive = false;
            }

            _firstPointLayer = -1;
        }

        /// <summary>
        /// Does nothing outside ModifyNode mode.
        /// </summary>
        public void StartModify()
        {
            if (Mode == MeasurementMode.ModifyNode)
            {
                ModifyNode();
            }
        }

        /// <summary>
        /// Returns to creating new rulers and forgets the ruler and node picked for modification.
        /// </summary>
        public void Reset()
        {
            Mode = MeasurementMode.CreateNode;
            ActiveNode = null;
            ActiveRuler = null;
        }

        /// <summary>
        /// Client rulers are left in _rulers and _instances here; for other rulers a negative id is
        /// skipped, since it was never used as a key. Reset always runs afterwards.
        /// </summary>
        public void RemoveRuler(RulerLine ruler)
        {
            if (!ruler.IsClientRuler)
            {
                if (ruler.InstanceId >= 0)
                {
                    _instances.Remove(ruler.InstanceId);
                }
                _rulers.Remove(ruler);
            }
            Reset();
        }

        /// <summary>
        /// Off a client, an undo snapshot of every ruler, client ones included, is recorded before
        /// removal. The listener, however, receives only the non-client entries. Removal follows in
        /// all cases and is limited to the client's own rulers on a client.
        /// </summary>
        public void RemoveAll()
        {
            if (!IsClient)
            {
                RulerDataStruct[] rulerData = BuildRulerData();
                UndoManager.Instance.Add(new MeasureDeleteAllAction(rulerData));
                UndoManager.Instance.SetState(true);
                if (ApplicationManager.Instance.UndoActionListener != null)
                {
                    List<RulerDataStruct> rulerDataList = new List<RulerDataStruct>();
                    for (int i = 0; i < rulerData.Length; ++i)
                    {
                        if (!rulerData[i].isClientRuler)
                        {
                            rulerDataList.Add(rulerData[i]);
                        }
                    }
                    ApplicationManager.Instance.UndoActionListener.MeasureDeleteAll(rulerDataList.ToArray());
                }
            }
            RemoveAllMeasurements();
        }

        /// <summary>
        /// Snapshots every ruler into structs that AddAll can replay. Point-to-point and offset
        /// rulers store two attach points (name plus local vector), while floor and position rulers
        /// store one, e.g. a floor ruler gives a pointData array of length 1.
        /// </summary>
        private RulerDataStruct[] BuildRulerData()
        {
            RulerDataStruct[] data = new RulerDataStruct[_rulers.Count];

            for (int i = _rulers.Count - 1; i >= 0; --i)
            {
                data[i].type = _rulers[i].MeasurementType;
                data[i].instanceId = _rulers[i].InstanceId;
                data[i].isClientRuler = _rulers[i].IsClientRuler;
                int numPoints = (data[i].type == MeasurementType.PointToPoint
                    || data[i].type == MeasurementType.Offset) ? 2 : 1;
                data[i].pointData = new XRServer.StringVector3Struct[numPoints];
                data[i].pointData[0].StringValue = _rulers[i].AttachmentStartName;
                data[i].pointData[0].VectorValue = _rulers[i].AttachmentStartPosition;
                if (numPoints == 2)
                {
                    data[i].pointData[1].StringValue = _rulers[i].AttachmentEndName;
                    data[i].pointData[1].VectorValue = _rulers[i].AttachmentEndPosition;
                }
            }

            return data;
        }

        /// <summary>
        /// On a client only the client's own rulers are removed; otherwise every ruler is removed.
        /// The loop walks backwards so indexes stay valid should a removal shrink _rulers.
        /// </summary>
        public void RemoveAllMeasurements()
        {
            for (int i = _rulers.Count - 1; i >= 0; --i)
            {
                if (IsClient)
                {
                    if (_rulers[i].IsClientRuler)
                    {
                        _rulers[i].Remove(false);

                        int index = _rulers[i].InstanceId;
                        if (index >= 0)
                        {
                            _instances.Remove(index);
                        }
                    }
                }
                else
                {
                    int index = _rulers[i].InstanceId;
                    if (index >= 0)
                    {
                        _instances.Remove(index);
                    }

                    _rulers[i].Remove(false);
                }
            }
        }

        /// <summary>
        /// Replays a snapshot from BuildRulerData with notification on, so each recreated ruler
        /// announces its position. A type outside the four cases is skipped.
        /// </summary>
        public void AddAll(RulerDataStruct[] rulerData)
        {
            foreach (RulerDataStruct ruler in rulerData)
            {
                switch (ruler.type)
                {
                    case MeasurementType.PointToPoint:
                        UpdatePointToPoint(ruler.instanceId, ruler.pointData, ruler.isClientRuler, true);
                        break;

                    case MeasurementType.Offset:
                        UpdateOffset(ruler.instanceId, ruler.pointData, ruler.isClientRuler, true);
                        break;

                    case MeasurementType.Floor:
                        UpdatePointToFloor(ruler.instanceId, ruler.pointData[0], ruler.isClientRuler, true);
                        break;

                    case MeasurementType.Position:
                        UpdatePosition(ruler.instanceId, ruler.pointData[0], ruler.isClientRuler, true);
                        break;
                }
            }
        }

        /// <summary>
        /// Makes every ruler pickable or not in a single pass.
        /// </summary>
        public virtual void SetMeasureMode(bool isEnabled)
        {
            foreach (RulerLine ruler in _rulers)
            {
                ruler.SetSelectable(isEnabled);
            }
        }

        /// <summary>
        /// Applies a point-to-point state for one id. If both vectors are the zero vector, the call
        /// is a delete: an existing ruler is removed, and an unknown id is ignored. Otherwise a
        /// missing ruler is created under this id, and each end is parented to its named object (or
        /// this object) at the vector times that object's unit scale. For example, (2,0,0) under a
        /// model with unit scale 0.001 gives the local position (0.002,0,0).
        /// </summary>
        public void UpdatePointToPoint(int instance, XRServer.StringVector3Struct[] points, bool isClientRuler, bool isNotifying = false)
        {
            // Both ends at exactly Vector3.zero counts as the delete signal, so a real measurement
            // between two origins cannot be expressed.
            bool noPoints = (points[0].VectorValue == Vector3.zero && points[1].VectorValue == Vector3.zero);
            RulerLine ruler = null;

            if (!_instances.ContainsKey(instance))
            {
                if (!noPoints)
                {
                    // CreateMeasurementRuler leaves the new ruler in _activeRuler, which is read
                    // right after.
                    CreateMeasurementRuler(MeasurementType.PointToPoint, isClientRuler, instance);
                    ruler = _activeRuler;
                }
            }
            else
            {
                ruler = _instances[instance];
            }

            if (noPoints && ruler != null)
            {
                _instances.Remove(instance);
                ruler.Remove(false);
            }
            else if (!noPoints)
            {
                // An empty or unresolved name falls back to this object, and GetScale then returns
                // 1, so the vector is used unscaled.
                GameObject startObject = GetParentByString(points[0].StringValue, gameObject);
                GameObject endObject = GetParentByString(points[1].StringValue, gameObject);

                ruler.AttachmentPointStart.SetParent(startObject.transform);
                ruler.AttachmentPointEnd.SetParent(endObject.transform);
                ruler.AttachmentPointStart.localPosition = points[0].VectorValue * GetScale(startObject);
                ruler.AttachmentPointEnd.localPosition = points[1].VectorValue * GetScale(endObject);
                ruler.SetCollidable(true);
                // Received or replayed rulers are never pointer-driven, so the follow flag is
                // lowered once placement is done.
                _isRulerActive = false;
                if (isNotifying)
                {
                    ruler.NotifyPosition();
                }
            }
            // Clears _activeRuler so that the ruler just handled is not treated afterwards as the
            // ruler being drawn.
            _activeRuler = null;
        }

        /// <summary>
        /// Offset counterpart of UpdatePointToPoint, with the same zero-vector delete rule and the
        /// same scaling of both ends.
        /// </summary>
        public void UpdateOffset(int instance, XRServer.StringVector3Struct[] points, bool isClientRuler, bool isNotifying = false)
        {
            bool noPoints = (points[0].VectorValue == Vector3.zero && points[1].VectorValue == Vector3.zero);
            RulerLine ruler = null;

            if (!_instances.ContainsKey(instance))
            {
                if (!noPoints)
                {
                    CreateMeasurementRuler(MeasurementType.Offset, isClientRuler, instance);
                    ruler = _activeRuler;
                }
            }
            else
            {
                ruler = _instances[instance];
            }

            if (noPoints && ruler != null)
            {
                _instances.Remove(instance);
                ruler.Remove(false);
            }
            else if (!noPoints)
            {
                GameObject startObject = GetParentByString(points[0].StringValue, gameObject);
                GameObject endObject = GetParentByString(points[1].StringValue, gameObject);

                ruler.AttachmentPointStart.SetParent(startObject.transform);
                ruler.AttachmentPointEnd.SetParent(endObject.transform);
                ruler.AttachmentPointStart.localPosition = points[0].VectorValue * GetScale(startObject);
                ruler.AttachmentPointEnd.localPosition = points[1].VectorValue * GetScale(endObject);
                ruler.SetCollidable(true);
                _isRulerActive = false;
                if (isNotifying)
                {
                    ruler.NotifyPosition();
                }
            }
            _activeRuler = null;
        }

        /// <summary>
        /// Floor counterpart: a zero-vector point deletes, and any other point places only the
        /// start attachment under its named object.
        /// </summary>
        public void UpdatePointToFloor(int instance, XRServer.StringVector3Struct point, bool isClientRuler, bool isNotifying = false)
        {
            bool noPoints = (point.VectorValue == Vector3.zero);
            RulerLine ruler = null;

            if (!_instances.ContainsKey(instance))
            {
                if (!noPoints)
                {
                    CreateMeasurementRuler(MeasurementType.Floor, isClientRuler, instance);
                    ruler = _activeRuler;
                }
            }
            else
            {
                ruler = _instances[instance];
            }

            if (noPoints && ruler != null)
            {
                _instances.Remove(instance);
                ruler.Remove(false);
            }
            else if (!noPoints)
            {
                GameObject startObject = GetParentByString(point.StringValue, gameObject);

                ruler.AttachmentPointStart.SetParent(startObject.transform);
                ruler.AttachmentPointStart.localPosition = point.VectorValue * GetScale(startObject);
                ruler.SetCollidable(true);
                _isRulerActive = false;
                if (isNotifying)
                {
                    ruler.NotifyPosition();
                }
            }
            _activeRuler = null;
        }

        /// <summary>
        /// Position counterpart, with the same single-point rules as UpdatePointToFloor.
        /// </summary>
        public void UpdatePosition(int instance, XRServer.StringVector3Struct point, bool isClientRuler, bool isNotifying = false)
        {
            bool noPoints = (point.VectorValue == Vector3.zero);
            RulerLine ruler = null;

            if (!_instances.ContainsKey(instance))
            {
                if (!noPoints)
                {
                    CreateMeasurementRuler(MeasurementType.Position, isClientRuler, instance);
                    ruler = _activeRuler;
                }
            }
            else
            {
                ruler = _instances[instance];
            }

            if (noPoints && ruler != null)
            {
                _instances.Remove(instance);
                ruler.Remove(false);
            }
            else if (!noPoints)
            {
                GameObject startObject = GetParentByString(point.StringValue, gameObject);

                ruler.AttachmentPointStart.SetParent(startObject.transform);
                ruler.AttachmentPointStart.localPosition = point.VectorValue * GetScale(startObject);
                ruler.SetCollidable(true);
                _isRulerActive = false;
                if (isNotifying)
                {
                    ruler.NotifyPosition();
                }
            }
            _activeRuler = null;
        }

        /// <summary>
        /// Registers a model ruler manager once per instance id so UpdateAutoDimension can reach
        /// it.
        /// </summary>
        public void AddModelRulerManager(int instance, ModelRulerManager modelRulerManager)
        {
            if (!_alignableInstances.ContainsKey(instance))
            {
                _alignableInstances.Add(instance, modelRulerManager);
            }
        }

        /// <summary>
        /// Packs its command into properties: x, truncated to int, picks the ruler index and y
        /// equal to 1 means update with the two points, while any other y disables that ruler. For
        /// example, (3,1,0) moves ruler 3 and (3,0,0) disables it. Unknown instances are ignored.
        /// </summary>
        public void UpdateAutoDimension(int instance, Vector3 properties, Vector3 pointA, Vector3 pointB)
        {
            if (_alignableInstances.ContainsKey(instance))
            {
                if (properties.y == 1.0f)
                {
                    _alignableInstances[instance].UpdateRayPositions((int)properties.x, pointA, pointB, null);
                }
                else
                {
                    _alignableInstances[instance].DisableRuler((int)properties.x);
                }
            }
        }

        /// <summary>
        /// Removes every ruler regardless of owner, empties the id map and resets the received-id
        /// high mark. _nextInstanceId and _nextClientId keep their values.
        /// </summary>
        public virtual void ForceClearAllRulers()
        {
            for (int i = _rulers.Count - 1; i >= 0; --i)
            {
                _rulers[i].Remove(false);
            }

            _instances.Clear();
            _highestReceivedIndex = 0;
        }

        /// <summary>
        /// Removes one ruler by id without notifying; an unknown id does nothing.
        /// </summary>
        public void Remove(int instance)
        {
            if (_instances.TryGetValue(instance, out RulerLine ruler))
            {
                ruler.Remove(false);
                _instances.Remove(instance);
            }
        }

        /// <summary>
        /// Hook run by UpdateMeasureMode just before it releases the active ruler.
        /// </summary>
        protected virtual void ActiveRulerCleared()
        {
        }

        /// <summary>
        /// Hook run every frame while an active node follows the pointer, before the node is moved.
        /// </summary>
        protected virtual void UpdateActiveRuler(Transform activeTransform)
        {
        }

        /// <summary>
        /// Setting Transform.parent keeps the world position, so the start point stays where
        /// CreateMeasurementRuler placed it and then follows the hit object.
        /// </summary>
        protected virtual void AttachRulerStart(Transform focusedTransform)
        {
            _activeRuler.AttachmentPointStart.parent = focusedTransform;
        }

        /// <summary>
        /// Maps each measurement type to its serialized prefab; None and any other value give null.
        /// </summary>
        protected virtual RulerLine GetPrefab(MeasurementType measurementType)
        {
            return measurementType switch
            {
                MeasurementType.Floor => FloorRulerPrefab,
                MeasurementType.Offset => OffsetRulerPrefab,
                MeasurementType.PointToPoint => PointsRulerPrefab,
                MeasurementType.Position => PositionPrefab,
                _ => null,
            };
        }

        /// <summary>
        /// Creates a ruler and registers it. With instance -1 it is a local creation, which needs a
        /// valid pointer hit and is refused for a floor ruler on a tabletop; its start goes to the
        /// pointer and its id comes from the counters. With a given id (network or replay) the
        /// checks are skipped and the start is parented to this object. The new ruler is left in
        /// _activeRuler for the caller.
        /// </summary>
        protected void CreateMeasurementRuler(MeasurementType measurementType, bool isClientRuler, int instance = -1)
        {
            if (instance == -1 && (!HasPointerHitValidLayer ||
                !CanCreateRulerForCurrentTabletopState(measurementType)))
            {
                return;
            }

            // Received rulers get no focus transform, so they never read the pointer.
            Transform focusedTransform = instance != -1 ? null : PointerHitTransform;
            RulerLine prefab = GetPrefab(measurementType);
            _activeRuler = Instantiate(prefab, transform);
            _rulers.Add(_activeRuler);

            if (instance == -1)
            {
                // Local creation draws the next id from the counter matching the requested owner.
                instance = (isClientRuler) ? _nextClientId : _nextInstanceId;
            }

            // The id range wins over the requested owner flag, which keeps ownership consistent
            // with CLIENT_ID_START_INDEX; a warning is logged.
            if (isClientRuler && instance < CLIENT_ID_START_INDEX)
            {
                Debug.LogWarning($"[Measurement] instance ({instance}) conflicts with owner (client={isClientRuler})");
                isClientRuler = false;
            }
            else if (!isClientRuler && instance >= CLIENT_ID_START_INDEX)
            {
                Debug.LogWarning($"[Measurement] instance ({instance}) conflicts with owner (client={isClientRuler})");
                isClientRuler = true;
            }

            // Advances the counters past the id just used. For non-client ids the next value is
            // the larger of the received high mark and this id, plus one: with high mark 7 and id
            // 3 the next is 8, and with id 9 it is 10.
            if (isClientRuler)
            {
                _nextClientId = instance + 1;
            }
            else
            {
                if (_highestReceivedIndex > instance)
                {
                    _nextInstanceId = _highestReceivedIndex + 1;
                }
                else
                {
                    _nextInstanceId = instance + 1;
                }
            }

            // The start point is positioned in world space first, possibly on a snapped vertex,
            // and only then reparented.
            if (focusedTransform != null)
            {
                _activeRuler.AttachmentPointStart.position = GetPosition(focusedTransform);
                AttachRulerStart(focusedTransform);
            }
            else
            {
                _activeRuler.AttachmentPointStart.parent = transform;
            }

            // Dictionary.Add throws if the id is already present, which is why the Update methods
            // check _instances before creating.
            _instances.Add(instance, _activeRuler);
            _activeRuler.SetInstance(instance);
            AttachRulerEnd(focusedTransform, measurementType);
            // The new ruler cannot be picked or hit while it is drawn or placed; the Update
            // methods and UpdateMeasureMode turn this back on.
            _activeRuler.SetSelectable(false);
            _activeRuler.SetCollidable(false);
            _activeRuler.SetIsClient(isClientRuler);
            _isRulerActive = true;

            // On a client, a ruler owned by another user is never left following the pointer.
            if (IsClient && !_activeRuler.IsClientRuler)
            {
                _isRulerActive = false;
            }

            // The starting layer is recorded only for a ruler that is actively drawn from a
            // pointer hit; otherwise -1.
            _firstPointLayer = (_isRulerActive && focusedTransform != null)
                ? focusedTransform.gameObject.layer
                : -1;
        }

        /// <summary>
        /// Takes up the externally chosen ActiveRuler and ActiveNode for editing, which requires
        /// ActiveRuler to be set. The node then follows the pointer until the follow flag drops.
        /// </summary>
        protected void ModifyNode()
        {
            _activeRuler = ActiveRuler;
            _activeRulerNode = ActiveNode;

            _activeRuler.SetSelectable(false);
            _activeRuler.SetCollidable(false);
            _isRulerActive = true;
        }

        /// <summary>
        /// Runs once per frame while measure mode is active. The local isRulerActive records that
        /// this loop has been moving a node, so that when _isRulerActive turns false the ruler is
        /// released exactly once: the hook runs, the ruler becomes selectable and collidable, and
        /// both references are cleared. Delete mode suspends all of this.
        /// </summary>
        private IEnumerator UpdateMeasureMode()
        {
            var isRulerActive = false;

            while (_isMeasureModeActive)
            {
                if (!RulerDisplayManager.Instance.IsDeleteMode)
                {
                    // The release happens only for a ruler this loop actually moved, because the
                    // local flag is set only in the node-moving branch.
                    if (isRulerActive && !_isRulerActive)
                    {
                        if (_activeRuler != null)
                        {
                            ActiveRulerCleared();
                           _activeRuler.SetSelectable(true);
                            _activeRuler.SetCollidable(true);

                            _activeRuler = null;
                            _activeRulerNode = null;
                        }

                        isRulerActive = false;
                    }

                    // Vertex snapping alone keeps the snap indicator updating even when no ruler
                    // is being drawn.
                    if (_isRulerActive || _isVertexSnapping)
                    {
                        Transform focusedTransform = PointerFocusTransform;

                        if (_isRulerActive && _activeRulerNode != null)
                        {
                            UpdateActiveRuler(focusedTransform);
                            isRulerActive = true;

                            _activeRulerNode.position = GetPosition(focusedTransform);
                        }
                        else
                        {
                            // No node to move, so GetPosition is called only to refresh the snap
                            // indicator.
                            GetPosition(focusedTransform);
                        }
                    }
                }

                yield return null;
            }

            // Reached once measure mode turns off; hides the indicator the loop may have left
            // visible.
            vertexSnapIndicator.SetActive(false);
        }

        /// <summary>
        /// Starts from the pointer hit position. That position is replaced by the nearest triangle
        /// vertex when a focus transform exists, the subclass allows creation on the hit, snapping
        /// is on, and the hit object's layer is not in measurementLayer. For example, layer 8 tests
        /// mask bit 256.
        /// </summary>
        private Vector3 GetPosition(Transform focusedTrans)
        {
            bool isSnappng = false;
            _position = GetPointerHitPosition();

            // determine vertex snap point
            if (focusedTrans != null && CanCreateRulerOnHit && _isVertexSnapping)
            {
                GetPointerData(out hitMesh, out hitTriangle, out hitTransform, out hitPosition);
                if (((1 << hitTransform.gameObject.layer) & measurementLayer) == 0)
                {
                    ProcessVertexSnap();
                    isSnappng = true;
                }
            }

            vertexSnapIndicator.SetActive(isSnappng);
            return _position;
        }

        protected virtual bool CanVertexSnap
        {
            // Snapping needs a hit mesh; without one ProcessVertexSnap keeps the raw hit position.
            get { return (hitMesh != null && _isVertexSnapping); }
        }

        /// <summary>
        /// Hook run after each snap so subclasses can rescale the indicator.
        /// </summary>
        protected virtual void UpdateVertexSnapScale()
        {
        }

        /// <summary>
        /// Default behaviour parents the node being edited under the hit object so that it moves
        /// with that object.
        /// </summary>
        protected virtual void ParentActiveRulerNode()
        {
            _activeRulerNode.parent = hitTransform;
        }

        /// <summary>
        /// Mesh.triangles and Mesh.vertices return copies in Unity, so they are cached per mesh,
        /// and the three world corners are recomputed only when the triangle changes. Triangle t
        /// uses index entries 3t to 3t+2; for example, triangle 4 reads entries 12, 13 and 14.
        /// </summary>
        private void ProcessVertexSnap()
        {
            if (CanVertexSnap)
            {
                //if Mesh or triangle over which the focus indicator is hovering changed, pull the updated data
                if (hitMesh != previousHitMesh)
                {
                    previousHitMesh = hitMesh;
                    previousHitTriangle = -1;
                    triangles = hitMesh.triangles;
                    vertices = hitMesh.vertices;
                }

                //if Triangle over which the focus indicator is hovering changed, trigger vertex position updates
                if (hitTriangle != previousHitTriangle)
                {
                    previousHitTriangle = hitTriangle;
                    worldPoints[0] = hitTransform.TransformPoint(vertices[triangles[hitTriangle * 3]]);
                    worldPoints[1] = hitTransform.TransformPoint(vertices[triangles[hitTriangle * 3 + 1]]);
                    worldPoints[2] = hitTransform.TransformPoint(vertices[triangles[hitTriangle * 3 + 2]]);
                }

                //find the vertex nearest the focus indicator hover position
                nearest = 0;
                nearestDistance = Vector3.Distance(worldPoints[0], hitPosition);

                if ((distance = Vector3.Distance(worldPoints[1], hitPosition)) < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = 1;
                }

                // Last comparison, so nearestDistance does not need updating.
                if (Vector3.Distance(worldPoints[2], hitPosition) < nearestDistance)
                {
                    nearest = 2;
                }

                // use that vertex as the ruler's spatial position
                _position = worldPoints[nearest];
            }

            // The indicator line runs from the chosen point to the true hit; without a snap both
            // ends are near the same spot.
            _vertexSnapIndicatorLineRenderer.SetPositions(new Vector3[] { _position, hitPosition });
            vertexSnapIndicator.transform.position = _position;

            UpdateVertexSnapScale();

            // While a node is being edited, each snap also reparents it to the hovered object.
            if (_activeRulerNode != null)
            {
                ParentActiveRulerNode();
            }
        }

        /// <summary>
        /// Treats each tool button as a toggle. Turning on the tool already active, or turning off
        /// a tool that is not active, does nothing. Otherwise the current tool is shut down first
        /// and the new tool, or None, is set up. For example, with PointToPoint active,
        /// MeasureOffset(true) disables point-to-point and enables offset, while
        /// MeasureOffset(false) is ignored.
        /// </summary>
        protected void ChangeMeasurementType(MeasurementType measurementType, bool isOn)
        {
            if (_currentMeasurementType == measurementType)
            {
                if (isOn)
                {
                    return;
                }
            }
            else if (!isOn)
            {
                return;
            }

            if (_currentMeasurementType != MeasurementType.None)
            {
                SetActive(false);
                DisableMeasurementUserInput();
            }

            _currentMeasurementType = (isOn) ? measurementType : MeasurementType.None;

            if (_currentMeasurementType != MeasurementType.None)
            {
                SetActive(true);
                EnableMeasurementUserInput();
            }
        }

        /// <summary>
        /// Ignores input unless the pointer is on a valid layer, then dispatches on the selected
        /// tool; None edits an existing ruler instead.
        /// </summary>
        protected virtual void StartMeasurementCreation()
        {
            if (HasPointerHitValidLayer)
            {
                switch (_currentMeasurementType)
                {
                    case MeasurementType.PointToPoint:
                        StartMeasurement();
                        break;

                    case MeasurementType.Offset:
                        StartOffsetMeasurement();
                        break;

                    case MeasurementType.Floor:
                        StartFloorMeasurement();
                        break;

                    case MeasurementType.Position:
                        StartPositionMeasurement();
                        break;

                    case MeasurementType.None:
                        StartModify();
                        break;
                }
            }
        }

        /// <summary>
        /// Ends drawing. If the pointer is still on a valid layer, the ruler announces its position
        /// and completes; off a client an undo action is built from its attach data, and the
        /// listener is told for non-client rulers. If the pointer left the valid layers, the ruler
        /// is discarded. With type None no action is built, so edits are not recorded here.
        /// </summary>
        protected void StopMeasurementCreation()
        {
            if (_activeRuler != null)
            {
                _isRulerActive = false;
                if (HasPointerHitValidLayer)
                {
                    _activeRuler.NotifyPosition();
                    _activeRuler.CreationComplete();

                    if (!IsClient)
                    {
                        IUndoAction action = _currentMeasurementType switch
                        {
                            MeasurementType.PointToPoint => new MeasureAddPointToPointAction(_activeRuler.InstanceId,
                                _activeRuler.AttachmentStartName, _activeRuler.AttachmentStartPosition,
                                _activeRuler.AttachmentEndName, _activeRuler.AttachmentEndPosition),
                            MeasurementType.Offset => new MeasureAddOffsetAction(_activeRuler.InstanceId,
                                _activeRuler.AttachmentStartName, _activeRuler.AttachmentStartPosition,
                                _activeRuler.AttachmentEndName, _activeRuler.AttachmentEndPosition),
                            MeasurementType.Floor => new MeasureAddPointToFloorAction(_activeRuler.InstanceId,
                                _activeRuler.AttachmentStartName, _activeRuler.AttachmentStartPosition),
                            MeasurementType.Position => new MeasureAddPositionAction(_activeRuler.InstanceId,
                                _activeRuler.AttachmentStartName, _activeRuler.AttachmentStartPosition),
                            _ => null,
                        };

                        // A null action (tool None) skips both the undo stack and the listener.
                        if (action != null)
                        {
                            UndoManager.Instance.Add(action);
                            UndoManager.Instance.SetState(true);
                            if (ApplicationManager.Instance.UndoActionListener != null && !_activeRuler.IsClientRuler)
                            {
                                switch (_currentMeasurementType)
                                {
                                    case MeasurementType.PointToPoint:
                                        ApplicationManager.Instance.UndoActionListener.MeasurePointToPoint(_activeRuler.InstanceId,
                                            _activeRuler.AttachmentStartName, _activeRuler.AttachmentStartPosition,
                                            _activeRuler.AttachmentEndName, _activeRuler.AttachmentEndPosition, true);
                                        break;
                                    case MeasurementType.Offset:
                                        ApplicationManager.Instance.UndoActionListener.MeasureOffset(_activeRuler.InstanceId,
                                            _activeRuler.AttachmentStartName, _activeRuler.AttachmentStartPosition,
                                            _activeRuler.AttachmentEndName, _activeRuler.AttachmentEndPosition, true);
                                        break;
                                    case MeasurementType.Floor:
                                        ApplicationManager.Instance.UndoActionListener.MeasurePointToFloor(_activeRuler.InstanceId,
                                            _activeRuler.AttachmentStartName, _activeRuler.AttachmentStartPosition, true);
                                        break;
                                    case MeasurementType.Position:
                                        ApplicationManager.Instance.UndoActionListener.MeasurePosition(_activeRuler.InstanceId,
                                            _activeRuler.AttachmentStartName, _activeRuler.AttachmentStartPosition, true);
                                        break;
                                }
                            }
                        }
                    }
                }
                else
                {
                    _activeRuler.Remove(false);
                }
            }

            _firstPointLayer = -1;
        }

        /// <summary>
        /// Deletes the ruler that owns the focused object and reports whether it did. In measure
        /// mode a client cannot delete another user's ruler (fail sound); otherwise measure mode
        /// allows deletion. Outside measure mode only client rulers can be deleted. Remove(true) is
        /// used so the deletion notifies.
        /// </summary>
        protected bool DeleteMeasurement(GameObject focused)
        {
            bool result = false;
            if (focused != null)
            {
                RulerLine ruler = focused.GetComponentInParent<RulerLine>();
                if (ruler != null)
                {
                    if (_isMeasureModeActive && !ruler.IsClientRuler && IsClient)
                    {
                        AudioFeedbackManager.Instance.Fail(ruler.transform.position);
                    }
                    else if (_isMeasureModeActive || ruler.IsClientRuler)
                    {
                        AudioFeedbackManager.Instance.Tap(ruler.transform.position);
                        ruler.Remove(true);
                        result = true;
                    }
                    else
                    {
                        AudioFeedbackManager.Instance.Fail(ruler.transform.position);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Raises the high mark only for non-client ids: with the mark at 5, id 12 sets it to 12,
        /// while id 10004 is ignored.
        /// </summary>
        void NewMeasurementIndexReceived(int index)
        {
            if (index > _highestReceivedIndex &&
                index < CLIENT_ID_START_INDEX)
            {
                _highestReceivedIndex = index;
            }
        }

        /// <summary>
        /// Retry loop for queued point-to-point messages. It first waits until the application
        /// reports everything loaded, then checks every half second of real time. A request is
        /// applied once both named objects resolve; a request that fails more than 240 checks (the
        /// 241st failure, about two minutes) is dropped. The coroutine ends when the queue is
        /// empty.
        /// </summary>
        IEnumerator ProcessPTPRequests()
        {
            if (_isProcessingPTPRequests) {
                yield break;
            }
            _isProcessingPTPRequests = true;

            // Keys are collected and removed after the foreach, because a dictionary cannot be
            // changed while it is being enumerated.
            List<int> processedPTPRequests = new List<int>();
            Dictionary<int, int> failPTPCounts = new Dictionary<int, int>();
            if (!ApplicationManager.Instance.IsEverythingLoaded) {
                yield return new WaitUntil(() => {
                    return ApplicationManager.Instance.IsEverythingLoaded;
                });
            }
            
            // Messages queued during a wait are picked up, because the queue count is checked
            // again on each pass.
            while (_delayedPTPMeasurements.Count > 0) {
                yield return new WaitForSecondsRealtime(0.5f);
                processedPTPRequests.Clear();
                if (_delayedPTPMeasurements.Count > 0) {
                    foreach (KeyValuePair<int, XRServer.StringVector3Struct[]> kv in _delayedPTPMeasurements) {
                        if ((!string.IsNullOrEmpty(kv.Value[0].StringValue) &&
                            MultiUserManager.Instance.GetComponentManager.GetInstanceObject(kv.Value[0].StringValue) == null) ||
                            (!string.IsNullOrEmpty(kv.Value[1].StringValue) &&
                            MultiUserManager.Instance.GetComponentManager.GetInstanceObject(kv.Value[1].StringValue) == null)) {
                            if (failPTPCounts.ContainsKey(kv.Key)) {
                                failPTPCounts[kv.Key]++;
                            }
                            else {
                                failPTPCounts.Add(kv.Key, 1);
                            }
                        } else {
                            UpdatePointToPoint(kv.Key, kv.Value, false);
                            processedPTPRequests.Add(kv.Key);
                        }
                    }
                }
                // If one of these objects still can't be found after 240 tries
                // then this request should fail
                foreach (int key in failPTPCounts.Keys) {
                    if (failPTPCounts[key] > 240) {
                        processedPTPRequests.Add(key);
                    }
                }
                // Applied and dropped requests leave the queue together with their failure counts.
                foreach (int r in processedPTPRequests) {
                    _delayedPTPMeasurements.Remove(r);
                    if (failPTPCounts.ContainsKey(r)) {
                        failPTPCounts.Remove(r);
                    }
                }
            }

            // Cleared only when the queue is empty, so a later message starts a fresh coroutine
            // with zeroed failure counts.
            _isProcessingPTPRequests = false;
        }

        /// <summary>
        /// Same retry scheme as ProcessPTPRequests, applied to queued offset messages.
        /// </summary>
        IEnumerator ProcessOffsetRequests()
        {
            if (_isProcessingOffsetRequests) {
                yield break;
            }
            _isProcessingOffsetRequests = true;

            List<int> processedOffsetRequests = new List<int>();
            Dictionary<int, int> failOffsetCounts = new Dictionary<int, int>();
            if (!ApplicationManager.Instance.IsEverythingLoaded) {
                yield return new WaitUntil(() => {
                    return ApplicationManager.Instance.IsEverythingLoaded;
                });
            }

            while (_delayedOffsetMeasurements.Count > 0) {
                yield return new WaitForSecondsRealtime(0.5f);
                processedOffsetRequests.Clear();
                if (_delayedOffsetMeasurements.Count > 0) {
                    foreach (KeyValuePair<int, XRServer.StringVector3Struct[]> kv in _delayedOffsetMeasurements) {
                        if ((!string.IsNullOrEmpty(kv.Value[0].StringValue) &&
                            MultiUserManager.Instance.GetComponentManager.GetInstanceObject(kv.Value[0].StringValue) == null) ||
                            (!string.IsNullOrEmpty(kv.Value[1].StringValue) &&
                            MultiUserManager.Instance.GetComponentManager.GetInstanceObject(kv.Value[1].StringValue) == null)) {
                            if (failOffsetCounts.ContainsKey(kv.Key)) {
                                failOffsetCounts[kv.Key]++;
                            }
                            else {
                                failOffsetCounts.Add(kv.Key, 1);
                            }
                        } else {
                            UpdateOffset(kv.Key, kv.Value, false);
                            processedOffsetRequests.Add(kv.Key);
                        }
                    }
                }
                // If one of these objects still can't be found after 240 tries
                // then this request should fail
                foreach (int key in failOffsetCounts.Keys) {
                    if (failOffsetCounts[key] > 240) {
                        processedOffsetRequests.Add(key);
                    }
                }
                foreach (int r in processedOffsetRequests) {
                    _delayedOffsetMeasurements.Remove(r);
                    if (failOffsetCounts.ContainsKey(r)) {
                        failOffsetCounts.Remove(r);
                    }
                }
            }

            _isProcessingOffsetRequests = false;
        }

        /// <summary>
        /// Same retry scheme for floor messages, which need only their single named object to
        /// resolve.
        /// </summary>
        IEnumerator ProcessPTFRequests()
        {
            if (_isProcessingPTFRequests) {
                yield break;
            }
            _isProcessingPTFRequests = true;

            List<int> processedPTFRequests = new List<int>();
            Dictionary<int, int> failPTFCounts = new Dictionary<int, int>();
            if (!ApplicationManager.Instance.IsEverythingLoaded) {
                yield return new WaitUntil(() => {
                    return ApplicationManager.Instance.IsEverythingLoaded;
                });
            }

            while (_delayedPTFMeasurements.Count > 0) {
                yield return new WaitForSecondsRealtime(0.5f);
                processedPTFRequests.Clear();
                if (_delayedPTFMeasurements.Count > 0) {
                    foreach (KeyValuePair<int, XRServer.StringVector3Struct> kv in _delayedPTFMeasurements) {
                        if (!string.IsNullOrEmpty(kv.Value.StringValue) &&
                            MultiUserManager.Instance.GetComponentManager.GetInstanceObject(kv.Value.StringValue) == null) {
                            if (failPTFCounts.ContainsKey(kv.Key)) {
                                failPTFCounts[kv.Key]++;
                            }
                            else {
                                failPTFCounts.Add(kv.Key, 1);
                            }
                        } else {
                            UpdatePointToFloor(kv.Key, kv.Value, false);
                            processedPTFRequests.Add(kv.Key);
                        }
                    }
                }
                // After more than 240 failed checks the floor request is dropped without a log
                // entry.
                foreach (int key in failPTFCounts.Keys) {
                    if (failPTFCounts[key] > 240) {
                        processedPTFRequests.Add(key);
                    }
                }
                foreach (int r in processedPTFRequests) {
                    _delayedPTFMeasurements.Remove(r);
                    if (failPTFCounts.ContainsKey(r)) {
                        failPTFCounts.Remove(r);
                    }
                }
            }

            _isProcessingPTFRequests = false;
        }

        /// <summary>
        /// Same retry scheme for position messages; a timeout here also logs the missing object's
        /// name.
        /// </summary>
        IEnumerator ProcessPositionRequests()
        {
            if (_isProcessingPositionRequests) {
                yield break;
            }
            _isProcessingPositionRequests = true;

            List<int> processedPositionRequests = new List<int>();
            Dictionary<int, int> failPositionCounts = new Dictionary<int, int>();
            if (!ApplicationManager.Instance.IsEverythingLoaded) {
                yield return new WaitUntil(() => {
                    return ApplicationManager.Instance.IsEverythingLoaded;
                });
            }

            while (_delayedPositionMeasurements.Count > 0) {
                yield return new WaitForSecondsRealtime(0.5f);
                processedPositionRequests.Clear();
                if (_delayedPositionMeasurements.Count > 0) {
                    foreach (KeyValuePair<int, XRServer.StringVector3Struct> kv in _delayedPositionMeasurements) {
                        if (!string.IsNullOrEmpty(kv.Value.StringValue) &&
                            MultiUserManager.Instance.GetComponentManager.GetInstanceObject(kv.Value.StringValue) == null) {
                            if (failPositionCounts.ContainsKey(kv.Key)) {
                                failPositionCounts[kv.Key]++;
                            }
                            else {
                                failPositionCounts.Add(kv.Key, 1);
                            }
                        } else {
                            UpdatePosition(kv.Key, kv.Value, false);
                            processedPositionRequests.Add(kv.Key);
                        }
                    }
                }
                // If the object still can't be found after 240 tries
                // then this request should fail
                foreach (int key in failPositionCounts.Keys) {
                    if (failPositionCounts[key] > 240) {
                        // Read before the removal loop below, while the entry still exists.
                        Debug.LogWarning($"[Measurement] request timed out for {_delayedPositionMeasurements[key].StringValue}");
                        processedPositionRequests.Add(key);
                    }
                }
                foreach (int r in processedPositionRequests) {
                    _delayedPositionMeasurements.Remove(r);
                    if (failPositionCounts.ContainsKey(r)) {
                        failPositionCounts.Remove(r);
                    }
                }
            }

            _isProcessingPositionRequests = false;
        }

        /// <summary>
        /// Resolves an attach object by name, trying the multi-user component manager first and the
        /// hide/show manager second. An empty name or a failed lookup returns fallbackParent, with
        /// a warning for an empty name or when neither manager exists.
        /// </summary>
        protected GameObject GetParentByString(string parentValue, GameObject fallbackParent)
        {
            GameObject replacementParent = null;

            if (!string.IsNullOrEmpty(parentValue))
            {
                if (MultiUserManager.Instance != null)
                {
                    replacementParent = MultiUserManager.Instance.GetComponentManager.GetInstanceObject(parentValue);
                }
                else if (BaseHideShowManager.Instance != null)
                {
                    replacementParent = BaseHideShowManager.Instance.GetInstanceObject(parentValue);
                }
                else
                {
                    Debug.LogWarning($"Failed to located transform for {parentValue}");
                }
            }
            else
            {
                Debug.LogWarning("Parent name not set");
            }

            if (replacementParent == null)
            {
                return fallbackParent;
            }

            return replacementParent;
        }

        /// <summary>
        /// Gives the factor that converts received local vectors into the attach object's space.
        /// The value is 1 for null or for this object (the fallback parent). Otherwise it is the
        /// unit scale of the nearest SceneryAssembly's CAD file, then of the nearest
        /// ComponentInstance's CAD file, then of the current base CAD file.
        /// </summary>
        protected float GetScale(GameObject model)
        {
            if (model == null || model == gameObject)
            {
                return 1f;
            }

            SceneryAssembly scenery = model.GetComponentInParent<SceneryAssembly>();
            if (scenery)
            {
                return scenery.CadFile.UnitScale;
            }

            ComponentInstance instance = model.GetComponentInParent<ComponentInstance>();
            if (instance != null)
            {
                return instance.CadFile.UnitScale;
            }

            return ApplicationManager.Instance.CurrentBaseCADFile.UnitScale;
        }

        /// <summary>
        /// Only the combination of a tabletop layout and a floor measurement is refused; every
        /// other case, including when no layout exists, passes.
        /// </summary>
        private bool CanCreateRulerForCurrentTabletopState(MeasurementType measurementType)
        {
            // we can not place floor measurements on TableTop configurations, it does not have a floor to measure to
            if (LayoutBehaviour.Instance != null && LayoutBehaviour.Instance.IsTableTop && measurementType == MeasurementType.Floor)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Registers the singleton, starts in create mode, caches the managers and the indicator's
        /// LineRenderer, and turns vertex snapping on by default.
        /// </summary>
        protected virtual void Awake()
        {
            Instance = this as MeasurementBehaviour;
            Mode = MeasurementMode.CreateNode;
            _appManager = ApplicationManager.Instance;
            _multiUser = MultiUserManager.Instance;
            _vertexSnapIndicatorLineRenderer = vertexSnapIndicator.GetComponent<LineRenderer>();
            _isVertexSnapping = true;
        }

        /// <summary>
        /// Empties the ruler list and clears the singleton; the ruler objects themselves are not
        /// removed here.
        /// </summary>
        protected virtual void OnDestroy()
        {
            _rulers.Clear();

            Instance = null;
        }
    }
}
