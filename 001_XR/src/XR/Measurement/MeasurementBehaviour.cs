/*
 * Drives ruler creation and deletion from the primary controller trigger and the pointer ray.
 * EnableMeasurementUserInput, DisableMeasurementUserInput and MeasureDelete subscribe the trigger
 * handlers and swap the right trigger tooltip. CanCreateRulerOnHit judges each pointer hit, and
 * the Start and Stop overrides remove the active ruler when the pointer is on UI or that check
 * fails. GetPointerData copies the pointer hit into a field that the later snapping and parenting
 * steps read. Ends on scene geometry go to this object, ends on an alternative component go to its
 * original component's mesh node, and other cases go to the base.
 */
using System;
using Solrelia;
using Solrelia.InteractionMenu;
using Solrelia.OpenXR;
using Solrelia.SwapComponent;
using UnityEngine;
using XR.ProductionLayout;
using XR.UI;
using XR.Utility;

namespace XR.Measurement
{
    public class MeasurementBehaviour : BaseMeasurementBehaviour
    {
        /// <summary>
        /// GameObject tag that excludes an otherwise valid hit from ruler placement.
        /// </summary>
        private const string MEASUREMENT_INCOMPATIBLE_TAG = "Measurement Incompatible";

        [SerializeField]
        private LayerMask sceneGeometryLayer;

        [SerializeField]
        private LayerMask _cintooGeometryLayer;

        [SerializeField]
        private LayerMask _ignoreForVertexSnapLayer;

        [SerializeField]
        private LayerMask _CADModelLayer;

        [Header("Controller Tooltip Messages")]
        [SerializeField]
        private ControllerTooltipMessage _rulerCreateMultiPointTooltipMessage;

        [SerializeField]
        private ControllerTooltipMessage _rulerCreateSinglePointTooltipMessage;

        [SerializeField]
        private ControllerTooltipMessage _rulerDeleteTooltipMessage;

        private GestureManager _gestureManager;

        private GazeRayHandler _pointerRayHandler;

        private GameObject _vertexSnapSphereMesh;

        /// <summary>
        /// Last pointer hit, copied in GetPointerData; CanVertexSnap and ParentActiveRulerNode read
        /// it, so they rely on GetPointerData having run first.
        /// </summary>
        private RaycastHit hit;

        private ControllerTooltipsManager _controllerTooltipsManager;

        public override void MeasureDelete(bool isOn)
        {
            base.MeasureDelete(isOn);

            if (isOn)
            {
                // Each call with true adds another handler, so on and off calls must alternate, or
                // one press runs DeleteMeasurement more than once.
                _gestureManager.PrimaryControllerGestureHandler.TriggerPressed += DeleteMeasurement;

                _controllerTooltipsManager.SetControllerTooltipMessage(ControllerHandedness.Right,
                    ControllerTooltipsManager.ControllerTooltipType.Trigger, _rulerDeleteTooltipMessage, false);
            }
            else
            {
                _gestureManager.PrimaryControllerGestureHandler.TriggerPressed -= DeleteMeasurement;

                _controllerTooltipsManager.RestoreDefaultControllerTooltipMessage(ControllerHandedness.Right,
                    ControllerTooltipsManager.ControllerTooltipType.Trigger);
            }
        }

        public override void StartMeasurement()
        {
            base.StartMeasurement();

            // _activeRuler is discarded when the pointer is over UI or on a surface
            // CanCreateRulerOnHit rejects; each Start override below repeats this check.
            if (_pointerRayHandler.IsOnUI || !CanCreateRulerOnHit)
            {
                _activeRuler.Remove(false);
            }
        }

        public override void StartOffsetMeasurement()
        {
            base.StartOffsetMeasurement();
            if (_pointerRayHandler.IsOnUI || !CanCreateRulerOnHit)
            {
                _activeRuler.Remove(false);
            }
        }

        public override void StartFloorMeasurement()
        {
            base.StartFloorMeasurement();
            if (_pointerRayHandler.IsOnUI || !CanCreateRulerOnHit)
            {
                _activeRuler.Remove(false);
            }
        }

        public override void StartPositionMeasurement()
        {
            base.StartPositionMeasurement();
            if (_pointerRayHandler.IsOnUI || !CanCreateRulerOnHit)
            {
                _activeRuler.Remove(false);
            }
        }

        public override void StopMeasurement()
        {
            base.StopMeasurement();

            // A ruler is finalised only if it survives: its position is reported before
            // CreationComplete, and a ruler ending on UI or on a rejected surface is removed
            // instead.
            if (_activeRuler != null)
            {
                if (_pointerRayHandler.IsOnUI || !CanCreateRulerOnHit)
                {
                    _activeRuler.Remove(false);
                }
                else
                {
                    _activeRuler.NotifyPosition();
                    _activeRuler.CreationComplete();
                }
            }
        }

        public override void ForceClearAllRulers()
        {
            base.ForceClearAllRulers();
            // Clearing all rulers also switches the menu's vertex snap toggle back on.
            MenuRowMeasure.Instance.SetVertexSnapToggleState(true);
        }

        public bool IsRulerOnlyAttachedToModels(RulerEndBase startPoint, RulerEndBase endPoint)
        {
            // A missing end, attachment point or parent counts as not attached to models.
            if (startPoint == null || endPoint == null)
            {
                return false;
            }

            if (startPoint.AttachmentPoint == null || endPoint.AttachmentPoint == null)
            {
                return false;
            }

            if (startPoint.AttachmentPoint.parent == null || endPoint.AttachmentPoint.parent == null)
            {
                return false;
            }

            // True only when both ends' parents sit on a CAD model layer; one end on scene
            // geometry yields false.
            return _CADModelLayer.ContainsLayer(startPoint.AttachmentPointParent.layer) && _CADModelLayer.ContainsLayer(endPoint.AttachmentPointParent.layer);
        }

        public bool IsRulerOnlyAttachedToModels(RulerEndBase startPoint)
        {
            if (startPoint == null || startPoint.AttachmentPoint == null || startPoint.AttachmentPoint.parent == null)
            {
                return false;
            }

            return _CADModelLayer.ContainsLayer(startPoint.AttachmentPointParent.layer);
        }


        public void OnExplodeModeToggled(bool explodeMode)
        {
            if (explodeMode)
                OnExplode();
            else
                OnExitExplode();
        }

        public void OnExplode()
        {
            foreach (RulerLine r in _rulers)
                r.gameObject.SetActive(false);
        }

        public void OnExitExplode()
        {
            // Leaving explode mode reactivates only rulers whose ShouldMeasurementBeActive is set,
            // so the rest stay hidden.
            foreach (RulerLine r in _rulers)
            {
                if (r.ShouldMeasurementBeActive)
                    r.gameObject.SetActive(true);
            }
        }

        protected override bool HasPointerHitValidLayer => !_pointerRayHandler.IsOnUI && CanCreateRulerOnHit;

        protected override Transform PointerHitTransform => _pointerRayHandler.FocusedObject == null ? null : _pointerRayHandler.FocusedObject.transform;

        /// <summary>
        /// Unlike PointerHitTransform, the focus is null while the pointer is on UI.
        /// </summary>
        protected override Transform PointerFocusTransform => _pointerRayHandler.IsOnUI ? null : _pointerRayHandler.FocusedObject == null ? null : _pointerRayHandler.FocusedObject.transform;

        protected override bool CanCreateRulerOnHit
        {
            get
            {
                // In table-top layout only CAD model hits are measurable, and the incompatible tag
                // still excludes them.
                if (LayoutBehaviour.Instance != null && LayoutBehaviour.Instance.IsTableTop && _pointerRayHandler.IsHit)
                {
                    return (_CADModelLayer.ContainsLayer(_pointerRayHandler.HitLayer))
                        ? !_pointerRayHandler.Hit.transform.gameObject.CompareTag(MEASUREMENT_INCOMPATIBLE_TAG)
                        : false;
                }

                if (_pointerRayHandler.IsHit)
                {
                    // Outside table-top, a compatible untagged hit also needs a CAD model at one
                    // end or the other. With no first point yet (_firstPointLayer is -1), any such
                    // hit passes. A first and a second point both on scene geometry fail, while a
                    // second point on a CAD layer passes.
                    return (measureCompatibleLayers.ContainsLayer(_pointerRayHandler.HitLayer))
                        ? !_pointerRayHandler.Hit.transform.gameObject.CompareTag(MEASUREMENT_INCOMPATIBLE_TAG) &&
                            (_firstPointLayer == -1 || _CADModelLayer.ContainsLayer(_firstPointLayer) || _CADModelLayer.ContainsLayer(_pointerRayHandler.HitLayer))
                        : false;
                }

                // No hit means there is nothing to attach to.
                return false;
            }
        }

        protected override void ShowQuestion(string questionText, EDialogButtons buttons, Action callback)
        {
            InteractionMenuManager.Instance.QuestionDlg.Show(questionText, buttons, callback, null, null);
        }

        protected override void EnableMeasurementUserInput()
        {
            _gestureManager.PrimaryControllerGestureHandler.TriggerPressed += StartMeasurementCreation;
            _gestureManager.PrimaryControllerGestureHandler.TriggerReleased += StopMeasurementCreation;

            // Position and Floor rulers take a single point, so they get the single-point tooltip;
            // every other type gets the multi-point one.
            bool measuringPoint = _currentMeasurementType == MeasurementType.Position || _currentMeasurementType == MeasurementType.Floor;

            _controllerTooltipsManager.SetControllerTooltipMessage(ControllerHandedness.Right, ControllerTooltipsManager.ControllerTooltipType.Trigger,
                measuringPoint ? _rulerCreateSinglePointTooltipMessage : _rulerCreateMultiPointTooltipMessage, false);
        }

        protected override void DisableMeasurementUserInput()
        {
            // Must mirror EnableMeasurementUserInput, or trigger presses keep starting rulers
            // after input is disabled.
            _gestureManager.PrimaryControllerGestureHandler.TriggerPressed -= StartMeasurementCreation;
            _gestureManager.PrimaryControllerGestureHandler.TriggerReleased -= StopMeasurementCreation;

            _controllerTooltipsManager.RestoreDefaultControllerTooltipMessage(ControllerHandedness.Right,
                    ControllerTooltipsManager.ControllerTooltipType.Trigger);
        }

        protected override Vector3 GetPointerHitPosition()
        {
            return _pointerRayHandler.Position;
        }

        protected override void GetPointerData(out Mesh mesh, out int triangle, out Transform transform, out Vector3 position)
        {
            hit = _pointerRayHandler.Hit;

            // Only a MeshCollider provides a mesh; for other colliders mesh is null and Unity
            // reports -1 as the triangle index.
            mesh = hit.collider is MeshCollider ? ((MeshCollider)hit.collider).sharedMesh : null;
            triangle = hit.triangleIndex;
            transform = hit.collider.transform;
            position = hit.point;
        }

        protected override void AttachRulerEnd(Transform focusedTrans, MeasurementType measurementType)
        {
            // Single-point rulers use the start as the active node and attach no end; Position
            // rulers also take the start's parent as their annotation line parent.
            if (measurementType == MeasurementType.Floor || measurementType == MeasurementType.Position)
            {
                _activeRulerNode = _activeRuler.AttachmentPointStart;

                if (measurementType == MeasurementType.Position)
                {
                    _activeRuler.SetParentAnnotationLine(_activeRuler.AttachmentPointStart.parent);
                }
            }
            else if (focusedTrans != null)
            {
                var component = focusedTrans.GetComponentInParent<AlternativeComponentModel>();
                if (component != null)
                {
                    // An end on an alternative component is attached to its original component's
                    // mesh node, and the end node is flagged through AttachedToOriginalComponent.
                    _activeRuler.AttachmentPointEnd.parent = component.OriginalComponentModel.ComponentInstance.MeshNodeVM.transform;
                    _activeRuler.RulerLineEndNode.AttachedToOriginalComponent = true;
                }
                else
                {
                    _activeRuler.AttachmentPointEnd.parent = focusedTrans;
                }

                // The end is placed on the start, so the line has zero length at first and the end
                // becomes the active node.
                _activeRuler.AttachmentPointEnd.position = _activeRuler.AttachmentPointStart.position;
                _activeRulerNode = _activeRuler.AttachmentPointEnd;
            }
            else
            {
                // With no focus the end is parented to this object, and the active node is left
                // unchanged.
                _activeRuler.AttachmentPointEnd.parent = transform;
            }
        }

        /// <summary>
        /// Reads the cached hit, so layers in _ignoreForVertexSnapLayer never snap, even when the
        /// base allows it.
        /// </summary>
        protected override bool CanVertexSnap => base.CanVertexSnap && !_ignoreForVertexSnapLayer.ContainsLayer(hit.transform.gameObject.layer);

        protected override void ParentActiveRulerNode()
        {
            // Nodes landing on scene geometry or on the second geometry mask are parented to this
            // object instead of to the hit object.
            if (sceneGeometryLayer.ContainsLayer(hit.transform.gameObject.layer)
                || _cintooGeometryLayer.ContainsLayer(hit.transform.gameObject.layer)
            )
            {
                _activeRulerNode.transform.parent = transform;
            }
            else
            {
                base.ParentActiveRulerNode();
            }
        }

        protected override void AttachRulerStart(Transform focusedTrans)
        {
            // focusedTrans is dereferenced without a check, so callers must pass a non-null
            // transform.
            if (sceneGeometryLayer.ContainsLayer(focusedTrans.gameObject.layer) || _cintooGeometryLayer.ContainsLayer(focusedTrans.gameObject.layer))
            {
                _activeRuler.AttachmentPointStart.parent = transform;
            }
            else
            {
                var component = focusedTrans.GetComponentInParent<AlternativeComponentModel>();
                if (component != null)
                {
                    _activeRuler.AttachmentPointStart.parent = component.OriginalComponentModel.ComponentInstance.MeshNodeVM.transform;
                    _activeRuler.RulerLineStartNode.AttachedToOriginalComponent = true;
                }
                else
                {
                    base.AttachRulerStart(focusedTrans);
                }
            }
        }

        /// <summary>
        /// Parameterless form that matches the trigger event; it deletes whatever the pointer
        /// currently focuses.
        /// </summary>
        void DeleteMeasurement()
        {
            DeleteMeasurement(_pointerRayHandler.FocusedObject);
        }

        private void SetVertexSnapIndicatorVisualsActive(bool active)
        {
            // Either indicator part may be missing, so each one is null-checked.
            if (_vertexSnapIndicatorLineRenderer != null)
            {
                _vertexSnapIndicatorLineRenderer.enabled = active;
            }

            if (_vertexSnapSphereMesh != null)
            {
                _vertexSnapSphereMesh.SetActive(active);
            }
        }

        private void OnOverlayMenuActiveStateChanged(bool overlayMenuActive)
        {

            if (overlayMenuActive)
            {
                if (_activeRuler != null)
                {
                    // Opening the overlay menu abandons an in-progress ruler and hides the snap
                    // indicator; closing it only shows the indicator again.
                    _isRulerActive = false;
                    _activeRuler.Remove(false);
                }

                SetVertexSnapIndicatorVisualsActive(false);
            }
            else
            {
                SetVertexSnapIndicatorVisualsActive(true);
            }
        }

        #region Unity event

        protected override void Awake()
        {
            base.Awake();
            _gestureManager = GestureManager.Instance;
            _controllerTooltipsManager = ControllerTooltipsManager.Instance;
            _pointerRayHandler = GazeManager.Instance.PointerRay;

            // Measurement mode is on from the start.
            IsMeasurementModeOn = true;

            OverlayMenuManager.Instance.OverlayMenuActiveStateChanged += OnOverlayMenuActiveStateChanged;

            // The sphere mesh is taken as the indicator's first child, so vertexSnapIndicator
            // needs at least one child.
            _vertexSnapSphereMesh = vertexSnapIndicator.transform.GetChild(0).gameObject;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Unsubscribing keeps the overlay menu manager from calling into this destroyed
            // object.
            OverlayMenuManager.Instance.OverlayMenuActiveStateChanged -= OnOverlayMenuActiveStateChanged;
        }

        #endregion
    }
}
