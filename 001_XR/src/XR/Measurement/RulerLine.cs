/*
 * Draws one measurement ruler, which can run from point to point, from a point down to the floor,
 * show one point's position, or show per-axis offsets, and keeps its line geometry and text label
 * in step with the points it is attached to. Awake subscribes to the annotation handler's update
 * and popup events and to tabletop mode changes. On each update the attachment positions are
 * compared with cached copies, and the line and label are rebuilt only when a point has moved, or
 * the label alone when the display units change. NotifyPosition sends the endpoints to the
 * measurement action listener as a CAD instance name plus a unit-scaled local position. Remove
 * sends an emptied message, records an undo action for user deletes, unsubscribes and destroys the
 * object, and the _isRemoved flag makes it run only once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using TMPro;
using UnityEngine;
using XR.Assembly;
using XR.General;
using XR.MultiUserClient;
using XR.ProductionLayout;
using XR.Utility;
using XR.UndoRedo;

namespace XR.Measurement
{
    public class RulerLine : MonoBehaviour
    {
        /// <summary>
        /// Chosen per prefab in the inspector and mapped one-to-one onto the public MeasurementType
        /// by the MeasurementType property.
        /// </summary>
        private enum RulerType
        {
            PointToPoint,
            PointToFloor,
            Position,
            Offset
        }

        [Header("Ruler")]
        [SerializeField]
        private RulerType rulerType;
        [SerializeField]
        private Transform _rulerLine;
        [SerializeField]
        private RulerEndBase _rulerLineStartNode;
        [SerializeField]
        private RulerEndBase _rulerLineEndNode;

        [Header("Label")]
        [SerializeField]
        private TextMeshProUGUI rulerText;
        [SerializeField]
        private UIColliderBehaviour _textCollider;

        [Header("Visuals")]
        [SerializeField]
        private UnityEngine.UI.Image _labelBackgroundImage;
        [SerializeField]
        private List<Renderer> _mainRulerLineRenderers;
        [SerializeField]
        private List<Renderer> _labelAnnotationLineRenderers;

        [SerializeField]
        private DraggableAnnotationHandler _draggableAnnotationHandler;
        [SerializeField]
        private UnityEngine.XR.Interaction.Toolkit.UI.TrackedDeviceGraphicRaycaster _trackedDeviceGraphicRaycaster;

        [Header("Offset Type Ruler Only")]
        [SerializeField]
        private Transform[] offsetAxis;

        [Header("Serialized for Debug")]
        [SerializeField]
        private int _instanceId = -1;

        /// <summary>
        /// Set by Remove before Destroy, so the second Remove call that comes from OnDestroy does
        /// nothing.
        /// </summary>
        private bool _isRemoved;
        /// <summary>
        /// Set by UpdateLabelText; the text collider is resized at the start of the following
        /// OnDraggableAnnotationUpdated call instead of straight away.
        /// </summary>
        private bool _updateTextColliderNextFrame;
        private const float LABEL_POSITION_ALONG_LINE = 0.5f;
        /// <summary>
        /// World-space distance a point must move before the ruler is rebuilt; for example a move
        /// of 0.0000005 is ignored, a move of 0.00001 is not.
        /// </summary>
        private const float CHANGE_THRESHOLD = 0.000001f;

        private RulerDisplayManager m_RDM;

        private MeasurementBehaviour _measurementBehaviour;
        private IMeasurementActionListener _actionListener;

        /// <summary>
        /// Units the label was last written in, compared against
        /// MeasurementConfiguration.DimensionUnits to catch unit changes while nothing moves.
        /// </summary>
        private MeasurementUnitType _units;
        /// <summary>
        /// Positions seen at the last rebuild; both start at Vector3.zero in Awake, so the first
        /// update triggers a rebuild unless the points lie within the threshold of the origin.
        /// </summary>
        private Vector3 _startPosition, _endPosition;

        [SerializeField]
        private bool _isClientRuler;
        /// <summary>
        /// Recomputed by every UpdateRulerLine call and read by IsRulerValidInTabletop.
        /// </summary>
        [SerializeField]
        private bool _isOnlyAttachedToModels;

        /// <summary>
        /// World-space end of the ruler. PointToFloor drops the start point to the floor: a start
        /// at (1.2, 3, -0.5) with WorldFloorLevel 0.1 gives (1.2, 0.1, -0.5), and the floor is
        /// taken as y = 0 when no BaseComponentManagerBase exists. Position returns the start
        /// itself, and the other types return the end point, or Vector3.zero when there is none.
        /// </summary>
        public Vector3 AttachmentPointEndPosition
        {
            get
            {
                if (rulerType == RulerType.PointToFloor)
                {
                    if (BaseComponentManagerBase.Instance != null)
                    {
                        return new Vector3(_rulerLineStartNode.AttachmentPoint.position.x, BaseComponentManagerBase.Instance.WorldFloorLevel, _rulerLineStartNode.AttachmentPoint.position.z);
                    }

                    return new Vector3(_rulerLineStartNode.AttachmentPoint.position.x, 0, _rulerLineStartNode.AttachmentPoint.position.z);
                }

                if (rulerType == RulerType.Position)
                {
                    return _rulerLineStartNode.AttachmentPoint.position;
                }

                if (_rulerLineEndNode == null || _rulerLineEndNode.AttachmentPoint == null)
                {
                    return Vector3.zero;
                }

                return _rulerLineEndNode.AttachmentPoint.position;
            }
        }

        public bool IsClientRuler
        {
            get { return _isClientRuler; }
        }

        public Transform AttachmentPointStart
        {
            get { return _rulerLineStartNode.AttachmentPoint; }
        }

        public Transform AttachmentPointEnd
        {
            get
            {
                if (_rulerLineEndNode == null)
                {
                    return null;
                }

                return _rulerLineEndNode.AttachmentPoint;
            }
        }

        public RulerEndBase RulerLineStartNode => _rulerLineStartNode;

        public RulerEndBase RulerLineEndNode => _rulerLineEndNode;

        public int InstanceId
        {
            get
            {
                return _instanceId;
            }
        }

        /// <summary>
        /// Unknown enum values fall through to MeasurementType.None.
        /// </summary>
        public MeasurementType MeasurementType
        {
            get
            {
                MeasurementType type;
                switch (rulerType)
                {
                    case RulerType.PointToPoint:
                        type = MeasurementType.PointToPoint;
                        break;
                    case RulerType.Offset:
                        type = MeasurementType.Offset;
                        break;
                    case RulerType.PointToFloor:
                        type = MeasurementType.Floor;
                        break;
                    case RulerType.Position:
                        type = MeasurementType.Position;
                        break;
                    default:
                        type = MeasurementType.None;
                        break;
                }
                return type;
            }
        }

        /// <summary>
        /// True when the start point is active in the hierarchy and, if the ruler has an end point,
        /// that one is active too.
        /// </summary>
        public bool ShouldMeasurementBeActive
        {
            get
            {
                if (AttachmentPointEnd == null)
                {
                    return AttachmentPointStart.gameObject.activeInHierarchy;
                }

                return AttachmentPointStart.gameObject.activeInHierarchy && AttachmentPointEnd.gameObject.activeInHierarchy;
            }
        }

        /// <summary>
        /// Identifies the instance the start point sits on: the MeshNodeViewModel's InstanceName,
        /// or its parent's when that is empty, with the attachment point's parent name appended
        /// inside a SceneryAssembly. It stays empty when no MeshNodeViewModel is found above the
        /// point, and it matches the naming built in NotifyPosition.
        /// </summary>
        public string AttachmentStartName
        {
            get
            {
                string name = string.Empty;
                if (AttachmentPointStart != null)
                {
                    MeshNodeViewModel meshNodeViewModel = AttachmentPointStart.transform.GetComponentInParent<MeshNodeViewModel>();
                    if (meshNodeViewModel != null)
                    {
                        if (!string.IsNullOrEmpty(meshNodeViewModel.InstanceName))
                        {
                            name = meshNodeViewModel.InstanceName;
                        }
                        else
                        {
                            name = meshNodeViewModel.transform.parent.GetComponent<MeshNodeViewModel>().InstanceName;
                        }

                        if (meshNodeViewModel.GetComponentInParent<SceneryAssembly>())
                        {
                            name = name + AttachmentPointStart.parent.name;
                        }
                    }
                }
                return name;
            }
        }

        /// <summary>
        /// Same naming rule as AttachmentStartName, applied to the end point; empty when there is
        /// no end point.
        /// </summary>
        public string AttachmentEndName
        {
            get
            {
                string name = string.Empty;
                if (AttachmentPointEnd != null)
                {
                    MeshNodeViewModel meshNodeViewModel = AttachmentPointEnd.transform.GetComponentInParent<MeshNodeViewModel>();
                    if (meshNodeViewModel != null)
                    {
                        if (!string.IsNullOrEmpty(meshNodeViewModel.InstanceName))
                        {
                            name = meshNodeViewModel.InstanceName;
                        }
                        else
                        {
                            name = meshNodeViewModel.transform.parent.GetComponent<MeshNodeViewModel>().InstanceName;
                        }
                        if (meshNodeViewModel.GetComponentInParent<SceneryAssembly>())
                        {
                            name = name + AttachmentPointEnd.parent.name;
                        }
                    }
                }

                return name;
            }
        }

        /// <summary>
        /// Start point's local position divided by the unit scale of the CAD file it belongs to,
        /// looked up in the SceneryAssembly first, then the enclosing ComponentInstance, then the
        /// current base CAD file. For example, (500, 0, 250) with UnitScale 1000 gives (0.5, 0,
        /// 0.25). Without a MeshNodeViewModel the scale stays 1, and it returns zero when there is
        /// no start point.
        /// </summary>
        public Vector3 AttachmentStartPosition
        {
            get
            {
                if (AttachmentPointStart != null)
                {
                    float unitScale = 1;
                    MeshNodeViewModel meshNodeViewModel = AttachmentPointStart.transform.GetComponentInParent<MeshNodeViewModel>();
                    if (meshNodeViewModel != null)
                    {
                        XR.External.CADFile cadFile;
                        SceneryAssembly sceneryAssembly = meshNodeViewModel.GetComponentInParent<SceneryAssembly>();
                        if (sceneryAssembly)
                        {
                            cadFile = sceneryAssembly.CadFile;
                        }
                        else
                        {
                            ComponentInstance componentInstance = meshNodeViewModel.GetComponentInParent<ComponentInstance>();
                            cadFile = componentInstance != null ? componentInstance.CadFile : ApplicationManager.Instance.CurrentBaseCADFile;
                        }
                        unitScale = cadFile.UnitScale;
                    }

                    return AttachmentPointStart.localPosition / unitScale;
                }
                else
                {
                    return Vector3.zero;
                }
            }
        }

        /// <summary>
        /// Same scaling lookup as AttachmentStartPosition, applied to the end point.
        /// </summary>
        public Vector3 AttachmentEndPosition
        {
            get
            {
                if (AttachmentPointEnd != null)
                {
                    float unitScale = 1;
                    MeshNodeViewModel meshNodeViewModel = AttachmentPointEnd.transform.GetComponentInParent<MeshNodeViewModel>();
                    if (meshNodeViewModel != null)
                    {
                        XR.External.CADFile cadFile;
                        SceneryAssembly sceneryAssembly = meshNodeViewModel.GetComponentInParent<SceneryAssembly>();
                        if (sceneryAssembly)
                        {
                            cadFile = sceneryAssembly.CadFile;
                        }
                        else
                        {
                            ComponentInstance componentInstance = meshNodeViewModel.GetComponentInParent<ComponentInstance>();
                            cadFile = componentInstance != null ? componentInstance.CadFile : ApplicationManager.Instance.CurrentBaseCADFile;
                        }
                        unitScale = cadFile.UnitScale;
                    }

                    return AttachmentPointEnd.localPosition / unitScale;
                }
                else
                {
                    return Vector3.zero;
                }
            }
        }

        /// <summary>
        /// The id keys both network messages and undo actions; a negative id suppresses network
        /// messages.
        /// </summary>
        public void SetInstance(int instanceId)
        {
            _instanceId = instanceId;
        }

        /// <summary>
        /// Each node's CanModify receives the same flag, and the end node is skipped when the ruler
        /// has none.
        /// </summary>
        public void SetSelectable(bool isSelectable)
        {
            _rulerLineStartNode.CanModify(isSelectable);
            if (_rulerLineEndNode != null)
            {
                _rulerLineEndNode.CanModify(isSelectable);
            }
        }

        /// <summary>
        /// User-facing delete entry point; passing true makes Remove record an undo action.
        /// </summary>
        public void OnRemove()
        {
            Remove(true);
        }

        /// <summary>
        /// Removes the measurement ruler in a networked environment.
        /// </summary>
        /// <param name="isInvokedByUser"></param>
        public void Remove(bool isInvokedByUser = false)
        {

            // Guards against running twice, because Destroy leads to OnDestroy, which calls Remove
            // again.
            if (!_isRemoved)
            {
                if (_actionListener != null)
                {
                    if (_instanceId >= 0)
                    {
                        // Only the presenter broadcasts removal, and only for rulers it owns. The
                        // removal is sent as an ordinary measurement message with empty names and
                        // zero vectors.
                        if (BaseNetworkClientMain.Instance.IsPresenter && !_isClientRuler)
                        {
                            switch (rulerType)
                            {
                                case RulerType.Offset:
                                    _actionListener.MeasurementOffset(_instanceId, "", Vector3.zero, "", Vector3.zero);
                                    break;
                                case RulerType.PointToFloor:
                                    _actionListener.MeasurementPointToFloor(_instanceId, "", Vector3.zero);
                                    break;
                                case RulerType.PointToPoint:
                                    _actionListener.MeasurementPointToPoint(_instanceId, "", Vector3.zero, "", Vector3.zero);
                                    break;
                                case RulerType.Position:
                                    _actionListener.MeasurementPosition(_instanceId, "", Vector3.zero);
                                    break;

                            }
                        }
                    }
                }

                // The undo record reads names and positions from the live attachment points, so it
                // has to be built before the object is destroyed below.
                if (isInvokedByUser)
                {
                    // Offset and PointToPoint store both endpoints; PointToFloor and Position
                    // store only the start. Any other type yields null and records nothing.
                    IUndoAction deleteMeasurementAction = rulerType switch
                    {
                        RulerType.Offset => new MeasureDeleteOffsetAction(_instanceId, AttachmentStartName, AttachmentStartPosition, AttachmentEndName, AttachmentEndPosition),
                        RulerType.PointToPoint => new MeasureDeletePointToPointAction(_instanceId, AttachmentStartName, AttachmentStartPosition, AttachmentEndName, AttachmentEndPosition),
                        RulerType.PointToFloor => new MeasureDeletePointToFloorAction(_instanceId, AttachmentStartName, AttachmentStartPosition),
                        RulerType.Position => new MeasureDeletePositionAction(_instanceId, AttachmentStartName, AttachmentStartPosition),
                        _ => null
                    };

                    if (deleteMeasurementAction != null)
                    {
                        UndoManager.Instance.Add(deleteMeasurementAction);
                        UndoManager.Instance.SetState(true);

                        // Reports the same names and positions as the undo action, with false as
                        // the last argument; this happens only when an undo action was created.
                        if (ApplicationManager.Instance.UndoActionListener != null)
                        {
                            switch (rulerType)
                            {
                                case RulerType.PointToPoint:
                                    ApplicationManager.Instance.UndoActionListener.MeasurePointToPoint(_instanceId, AttachmentStartName, AttachmentStartPosition, AttachmentEndName, AttachmentEndPosition, false);
                                    break;
                                case RulerType.Offset:
                                    ApplicationManager.Instance.UndoActionListener.MeasureOffset(_instanceId, AttachmentStartName, AttachmentStartPosition, AttachmentEndName, AttachmentEndPosition, false);
                                    break;
                                case RulerType.PointToFloor:
                                    ApplicationManager.Instance.UndoActionListener.MeasurePointToFloor(_instanceId, AttachmentStartName, AttachmentStartPosition, false);
                                    break;
                                case RulerType.Position:
                                    ApplicationManager.Instance.UndoActionListener.MeasurePosition(_instanceId, AttachmentStartName, AttachmentStartPosition, false);
                                    break;

                            }
                        }
                    }
                }

                // Set before Destroy so the Remove call made by OnDestroy returns at once.
                _isRemoved = true;
                if (LayoutBehaviour.Instance != null)
                {
                    // Undoes the subscription made in Awake so a destroyed ruler no longer
                    // receives tabletop mode changes.
                    LayoutBehaviour.Instance.OnTabletopModeChanged -= TabletopModeResponder;
                }
                // Falls back to the global measurement behaviour when SetIsClient never cached
                // one.
                if (_measurementBehaviour == null)
                {
                    _measurementBehaviour = BaseMeasurementBehaviour.Instance;
                }
                if (_measurementBehaviour != null)
                {
                    _measurementBehaviour.RemoveRuler(this);
                }
                if (gameObject != null)
                {
                    Destroy(gameObject);
                }
            }
        }

        /// <summary>
        /// Sends the ruler's current endpoints to the action listener, but only for non-client
        /// rulers with a listener and an instance id of zero or more. Each endpoint's mesh is found
        /// with GetComponentInParent; failing that, a node marked AttachedToOriginalComponent uses
        /// the MeshNodeViewModel on the attachment point's parent. Names and unit scales follow the
        /// same rules as the Attachment name and position properties.
        /// </summary>
        public void NotifyPosition()
        {
            if (!_isClientRuler)
            {
                if (_actionListener != null)
                {
                    if (_instanceId >= 0)
                    {
                        MeshNodeViewModel meshStart = AttachmentPointStart == null ? null : AttachmentPointStart.transform.GetComponentInParent<MeshNodeViewModel>();
                        if (meshStart == null)
                        {
                            if (AttachmentPointStart != null && _rulerLineStartNode.AttachedToOriginalComponent)
                            {
                                meshStart = AttachmentPointStart.parent.GetComponent<MeshNodeViewModel>();
                            }
                        }

                        MeshNodeViewModel meshEnd = AttachmentPointEnd == null ? null : AttachmentPointEnd.transform.GetComponentInParent<MeshNodeViewModel>();
                        if (meshEnd == null)
                        {
                            if (AttachmentPointEnd != null && _rulerLineEndNode.AttachedToOriginalComponent)
                            {
                                meshEnd = AttachmentPointEnd.parent.GetComponent<MeshNodeViewModel>();
                            }
                        }

                        // Defaults for a point that is not on any mesh: an empty name and a scale
                        // of 1.
                        string startCADFileInstanceName = "";
                        string endCADFileInstanceName = "";
                        float unitScaleStart = 1;
                        float unitScaleEnd = 1;

                        if (meshStart != null)
                        {
                            // If the meshes does not have instance name, polycloud, we need to get the name from the parent
                            if (!string.IsNullOrEmpty(meshStart.InstanceName))
                            {
                                startCADFileInstanceName = meshStart.InstanceName;
                            }
                            else
                            {
                                startCADFileInstanceName = meshStart.transform.parent.GetComponent<MeshNodeViewModel>().InstanceName;
                            }

                            SceneryAssembly sceneryAssembly = meshStart.GetComponentInParent<SceneryAssembly>();
                            if (sceneryAssembly)
                            {
                                startCADFileInstanceName = startCADFileInstanceName + AttachmentPointStart.parent.name;
                                unitScaleStart = sceneryAssembly.CadFile.UnitScale;
                            }
                            else
                            {
                                ComponentInstance componentInstance = meshStart.GetComponentInParent<ComponentInstance>();
                                unitScaleStart = componentInstance != null ? componentInstance.CadFile.UnitScale : ApplicationManager.Instance.CurrentBaseCADFile.UnitScale;
                            }
                        }

                        if (meshEnd != null)
                        {
                            // If the meshes does not have instance name, polycloud, we need to get the name from the parent
                            if (!string.IsNullOrEmpty(meshEnd.InstanceName))
                            {
                                endCADFileInstanceName = meshEnd.InstanceName;
                            }
                            else
                            {
                                endCADFileInstanceName = meshEnd.transform.parent.GetComponent<MeshNodeViewModel>().InstanceName;
                            }

                            SceneryAssembly sceneryAssembly = meshEnd.GetComponentInParent<SceneryAssembly>();
                            if (sceneryAssembly)
                            {
                                endCADFileInstanceName = endCADFileInstanceName + AttachmentPointEnd.parent.name;
                                unitScaleEnd = sceneryAssembly.CadFile.UnitScale;
                            }
                            else
                            {
                                ComponentInstance componentInstance = meshEnd.GetComponentInParent<ComponentInstance>();
                                unitScaleEnd = componentInstance != null ? componentInstance.CadFile.UnitScale : ApplicationManager.Instance.CurrentBaseCADFile.UnitScale;
                            }
                        }

                        // For Offset and PointToPoint, an endpoint with an empty name is sent as
                        // its world position, for example (2, 0, 1) unchanged, while a named
                        // endpoint is sent as local position divided by its unit scale.
                        // PointToFloor and Position always send the scaled local start position.
                        switch (rulerType)
                        {
                            case RulerType.Offset:
                                _actionListener.MeasurementOffset(_instanceId, startCADFileInstanceName, !string.IsNullOrEmpty(startCADFileInstanceName) ? AttachmentPointStart.localPosition / unitScaleStart : AttachmentPointStart.position, endCADFileInstanceName, !string.IsNullOrEmpty(endCADFileInstanceName) ? AttachmentPointEnd.localPosition / unitScaleEnd : AttachmentPointEnd.position);
                                break;
                            case RulerType.PointToFloor:
                                _actionListener.MeasurementPointToFloor(_instanceId, startCADFileInstanceName, AttachmentPointStart.localPosition / unitScaleStart);
                                break;
                            case RulerType.PointToPoint:
                                _actionListener.MeasurementPointToPoint(_instanceId, startCADFileInstanceName, !string.IsNullOrEmpty(startCADFileInstanceName) ? AttachmentPointStart.localPosition / unitScaleStart : AttachmentPointStart.position, endCADFileInstanceName, !string.IsNullOrEmpty(endCADFileInstanceName) ? AttachmentPointEnd.localPosition / unitScaleEnd : AttachmentPointEnd.position);
                                break;
                            case RulerType.Position:
                                _actionListener.MeasurementPosition(_instanceId, startCADFileInstanceName, AttachmentPointStart.localPosition / unitScaleStart);
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Picks passive materials and colour for client rulers and host ones otherwise. The global
        /// measurement behaviour is cached here and reused by Remove and UpdateRulerLine.
        /// </summary>
        public void SetIsClient(bool isClientRuler)
        {
            if (_measurementBehaviour == null)
            {
                _measurementBehaviour = BaseMeasurementBehaviour.Instance;
            }

            _isClientRuler = isClientRuler;

            // sharedMaterial assigns the material asset itself to each renderer rather than a
            // per-renderer copy.
            foreach (Renderer renderer in _mainRulerLineRenderers)
            {
                renderer.sharedMaterial = _isClientRuler ? _measurementBehaviour.PassiveMainMat : _measurementBehaviour.HostMainMat;
            }

            foreach (Renderer renderer in _labelAnnotationLineRenderers)
            {
                renderer.sharedMaterial = _isClientRuler ? _measurementBehaviour.PassiveLabelOffsetMat : _measurementBehaviour.HostLabelOffsetMat;
            }

            _labelBackgroundImage.color = _isClientRuler ? _measurementBehaviour.PassiveColour : _measurementBehaviour.HostColour;
        }

        /// <summary>
        /// Called once placement is finished. For Position rulers the annotation line is anchored
        /// on the measured point, and the raycaster is enabled so the label can be interacted with.
        /// </summary>
        public void CreationComplete()
        {
            if (rulerType == RulerType.Position)
            {
                _draggableAnnotationHandler.AnnotationLineStart.position = AttachmentPointStart.position;
            }

            if (_trackedDeviceGraphicRaycaster != null)
            {
                _trackedDeviceGraphicRaycaster.enabled = true;
            }
        }

        public void SetParentAnnotationLine(Transform parent)
        {
            _draggableAnnotationHandler.AnnotationLineStart.transform.SetParent(parent);
        }

        /// <summary>
        /// Returns true only for PointToPoint, Offset and Position rulers whose ends are all on
        /// models, as last computed by UpdateRulerLine; PointToFloor rulers always return false.
        /// </summary>
        public bool IsRulerValidInTabletop()
        {
            if (rulerType == RulerType.PointToPoint ||
                rulerType == RulerType.Offset ||
                rulerType == RulerType.Position)
            {
                if (!_isOnlyAttachedToModels)
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Switches every hit target of the ruler together: the nodes, the line collider, the label
        /// collider, the annotation raycast blocking and the tracked-device raycaster.
        /// </summary>
        public void SetCollidable(bool isCollidable)
        {
            _rulerLineStartNode.SetCollidable(isCollidable);
            if (_rulerLineEndNode != null)
            {
                _rulerLineEndNode.SetCollidable(isCollidable);
            }

            if (_rulerLine != null)
            {
                _rulerLine.GetComponent<Collider>().enabled = isCollidable;
            }

            if (_textCollider != null)
            {
                _textCollider.SetCollidable(isCollidable);
            }

            _draggableAnnotationHandler.BlockRaycasts(isCollidable);
            if (_trackedDeviceGraphicRaycaster != null)
            {
                _trackedDeviceGraphicRaycaster.enabled = isCollidable;
            }
        }

        /// <summary>
        /// Rebuilds the label from world positions converted with ToXRSpace, where the label's Y
        /// shows the converted z and its Z shows the converted y. Offset shows absolute per-axis
        /// differences and the straight distance: points (0,0,0) and (3,0,4) give X = 3, Y = 4, Z =
        /// 0 and (5). The distance types show one value and turn the canvas so its right axis runs
        /// along the line.
        /// </summary>
        private void UpdateLabelText()
        {
            if (rulerType == RulerType.Position)
            {
                Vector3 aP = AttachmentPointStart.position.ToXRSpace();
                rulerText.text = $"Position:\nX = {m_RDM.GetDistanceString(aP.x)}\nY = {m_RDM.GetDistanceString(aP.z)}\nZ = {m_RDM.GetDistanceString(aP.y)}";
                _draggableAnnotationHandler.TextCanvas.up = Vector3.up;
            }
            else if (rulerType == RulerType.Offset)
            {
                Vector3 aP = AttachmentPointStart.position.ToXRSpace();
                Vector3 ePos = AttachmentPointEndPosition.ToXRSpace();

                rulerText.text = $"Offset:\n<color=red>X</color> = {m_RDM.GetDistanceString(Mathf.Abs(ePos.x - aP.x))}\n" +
                    $"<color=blue>Y</color> = {m_RDM.GetDistanceString(Mathf.Abs(ePos.z - aP.z))}\n" +
                    $"<color=green>Z</color> = {m_RDM.GetDistanceString(Mathf.Abs(ePos.y - aP.y))}\n" +
                    $"({m_RDM.GetDistanceString(Vector3.Distance(aP, ePos))})";
                _draggableAnnotationHandler.TextCanvas.up = Vector3.up;
            }
            else
            {
                _draggableAnnotationHandler.TextCanvas.right = AttachmentPointEndPosition - AttachmentPointStart.position;
                rulerText.text = m_RDM.GetDistanceString(Vector3.Distance(AttachmentPointStart.position, AttachmentPointEndPosition));
            }

            if (_textCollider != null)
            {
                // The resize is deferred to the next annotation update.
                _updateTextColliderNextFrame = true;
            }
        }

        /// <summary>
        /// For Position, only the start node follows the point. Otherwise the root moves to the
        /// midpoint, the line's parent turns to face along the direction, and the nodes sit at the
        /// ends. The line's y scale is half the gap left between the nodes, in parent units: a
        /// length of 1.0, node scales of 0.05 each and a parent scale of 1 give (1 - 0.1) / 2 =
        /// 0.45. The start node goes to y = -0.45 and the end node to y = 0.45.
        /// </summary>
        private void UpdateRulerLine()
        {
            if (rulerType == RulerType.Position)
            {
                _rulerLineStartNode.transform.position = AttachmentPointStart.position;
                _isOnlyAttachedToModels = _measurementBehaviour.IsRulerOnlyAttachedToModels(_rulerLineStartNode);
            }
            else
            {
                Vector3 direction = AttachmentPointEndPosition - AttachmentPointStart.position;
                Vector3 scl = _rulerLine.localScale;
                Vector3 middlePos = (AttachmentPointStart.position + (direction / 2.0f));
                float startScl = _rulerLineStartNode.transform.localScale.y;
                float endScl = _rulerLineEndNode.transform.localScale.y;
                float parentScl = (_rulerLine.parent != null ? _rulerLine.parent.lossyScale.x : 1);
                // A zero lossy scale would divide by zero in the scale formula, so it is treated
                // as 1.
                if (parentScl == 0)
                {
                    parentScl = 1;
                }

                scl.y = (direction.magnitude - ((startScl + endScl) * parentScl)) / (2 * parentScl);
                // Clamps to zero when the nodes are larger than the distance between the points,
                // which would otherwise give a negative scale.
                if (scl.y < 0)
                {
                    scl.y = 0;
                }
                _rulerLine.localScale = scl;
                _rulerLine.parent.up = direction;
                transform.position = middlePos;
                Vector3 localP = _rulerLine.localPosition;
                localP.y = (startScl - endScl) / 2.0f;
                _rulerLine.localPosition = localP;
                localP = _rulerLineStartNode.transform.localPosition;
                localP.y = (startScl - (direction.magnitude / 2.0f));
                _rulerLineStartNode.transform.localPosition = localP;
                localP.y = ((direction.magnitude / 2.0f) - endScl);
                _rulerLineEndNode.transform.localPosition = localP;
                _isOnlyAttachedToModels = _measurementBehaviour.IsRulerOnlyAttachedToModels(_rulerLineStartNode, _rulerLineEndNode);

                // Each axis bar is scaled to half of its direction component and offset so the
                // three bars trace a path between the ends. For a direction of (2, 4, 0) and
                // parent scale 1, halfDir is (1, 2, 0); the bars get scales 1, 2 and 0 and
                // positions (-2,0,0), (0,-1,0) and (2,-1,0).
                if (rulerType == RulerType.Offset)
                {
                    Vector3 halfDir = direction / (2 * parentScl);
                    for (int i = 0; i < 3; i++)
                    {
                        scl = offsetAxis[i].localScale;
                        scl.y = Mathf.Abs(halfDir[i]);
                        offsetAxis[i].localScale = scl;
                    }

                    offsetAxis[0].localPosition = new Vector3(-halfDir[1], 0, -halfDir[2]);
                    offsetAxis[1].localPosition = new Vector3(0, -halfDir[0], -halfDir[2]);
                    offsetAxis[2].localPosition = new Vector3(halfDir[1], -halfDir[0], 0);
                }
            }
        }

        /// <summary>
        /// Rulers that are not valid in tabletop mode are hidden while it is on and shown again
        /// when it ends; valid rulers are left alone.
        /// </summary>
        private void TabletopModeResponder(bool isTabletopMode)
        {
            if (!IsRulerValidInTabletop())
            {
                gameObject.SetActive(!isTabletopMode);
            }
        }

        /// <summary>
        /// Runs on each annotation update and does the expensive work only when needed. The end
        /// point is checked only when the start has not moved, since either move is enough to
        /// trigger a rebuild. The label is rebuilt on a move or a unit change, the label rotation
        /// is updated on every call, and the line geometry is rebuilt only on a move.
        /// </summary>
        private void OnDraggableAnnotationUpdated()
        {
            if (AttachmentPointStart == null)
            {
                return;
            }

            bool ignoreLabelAndUnitsCheck = false;
            // Applies the collider resize requested by the previous UpdateLabelText, after the new
            // text has been set.
            if (_updateTextColliderNextFrame)
            {
                _updateTextColliderNextFrame = false;
                _textCollider.ReSize();
            }

            if (Vector3.Distance(AttachmentPointStart.position, _startPosition) > CHANGE_THRESHOLD)
            {
                ignoreLabelAndUnitsCheck = true;
            }
            else if (Vector3.Distance(AttachmentPointEndPosition, _endPosition) > CHANGE_THRESHOLD)
            {
                ignoreLabelAndUnitsCheck = true;
            }

            if (ignoreLabelAndUnitsCheck)
            {
                if (rulerType == RulerType.Position)
                {
                    _draggableAnnotationHandler.AnnotationLineStart.position = AttachmentPointStart.position;
                }
                // Caches the new positions so the next update compares against this rebuild.
                _startPosition = AttachmentPointStart.position;
                _endPosition = AttachmentPointEndPosition;
            }

            if (ignoreLabelAndUnitsCheck || _units != MeasurementConfiguration.DimensionUnits)
            {
                _units = MeasurementConfiguration.DimensionUnits;
                UpdateLabelText();
            }

            _draggableAnnotationHandler.UpdateLabelRotation();
            if (ignoreLabelAndUnitsCheck)
            {
                UpdateRulerLine();
            }
        }

        /// <summary>
        /// During collaboration the popup opens for the presenter, or for a non-presenter only on
        /// their own client rulers; outside collaboration it always opens. The text collider is
        /// then resized to match.
        /// </summary>
        private void OnPopUpActivated()
        {
            if (ApplicationManager.Instance.IsInCollaboration)
            {
                if (BaseNetworkClientMain.Instance.IsPresenter || (!BaseNetworkClientMain.Instance.IsPresenter && IsClientRuler))
                {
                    _draggableAnnotationHandler.SetPopupVisibility(true);
                }
            }
            else
            {
                _draggableAnnotationHandler.SetPopupVisibility(true);
            }

            if (_textCollider != null)
            {
                _textCollider.ReSize();
            }
        }

        /// <summary>
        /// Caches the singletons and subscribes to events; OnDestroy and Remove undo these
        /// subscriptions. The label collider falls back to one found on the text object when none
        /// is assigned in the inspector.
        /// </summary>
        private void Awake()
        {
            m_RDM = RulerDisplayManager.Instance;
            _startPosition = Vector3.zero;
            _endPosition = Vector3.zero;

            if (_textCollider == null)
            {
                _textCollider = rulerText.GetComponent<UIColliderBehaviour>();
            }

            _actionListener = ApplicationManager.Instance.MeasurementActionListener;
            if (_textCollider != null)
            {
                _textCollider.ReSize();
            }

            _draggableAnnotationHandler.DraggableAnnotationUpdated += OnDraggableAnnotationUpdated;

            _draggableAnnotationHandler.PopUpActivated += OnPopUpActivated;
            if (LayoutBehaviour.Instance != null)
            {
                LayoutBehaviour.Instance.OnTabletopModeChanged += TabletopModeResponder;
            }
        }

        /// <summary>
        /// Removing the handler subscriptions first keeps callbacks from reaching a half-destroyed
        /// ruler. The Remove call then does nothing if the ruler was already removed.
        /// </summary>
        private void OnDestroy()
        {
            _actionListener = null; //Prevent OnDestroy being called with a reference to the _actionListener.
            _draggableAnnotationHandler.DraggableAnnotationUpdated -= OnDraggableAnnotationUpdated;
            _draggableAnnotationHandler.PopUpActivated -= OnPopUpActivated;
            Remove();
        }
    }
}
