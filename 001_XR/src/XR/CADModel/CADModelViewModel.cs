/*
 * Drives a CAD model's transform each frame from the shared gesture manager: timed scale
 * transitions, zoom, moves, axis translations and rotations, gaze-ray positioning and following.
 * Update runs at most one gesture branch per frame, in priority order, and uses base-class helpers
 * and state such as _isScaling, _scaleFrom/_scaleTo and _isPositioning. Continuous gestures open
 * an undo entry on their first frame and close it in a later frame once the gesture flag clears,
 * then forward it to the network listener. Awake and Start must run before ShowModel or Reset,
 * because those read the position behaviour and application manager fetched there.
 */
namespace XR.CADModel
{
    using General;
    using MultiUserClient;
    using Solrelia.Minimap;
    using Solrelia.OpenXR;
    using UnityEngine;
    using XR.Assembly;
    using XR.UndoRedo;
    using XR.Utility;

    /// <summary>
    /// The CADModelViewModel.
    /// </summary>
    public class CADModelViewModel : BaseCADModelViewModel
    {
        #region Private Fields

        #region Internal Variables

        /// <summary>
        /// Scale saved by ResetScale before it resets to one, so that a second call made at unit
        /// scale animates back to it.
        /// </summary>
        private Vector3 _previousScale = Vector3.one;
        /// <summary>
        /// Last x scale reported through OnScaleChanged; Update raises the event only when the x
        /// scale differs from it.
        /// </summary>
        private float _previousScaleX = 1f;

        #endregion

        #region Internal References

        // Application Manager
        private ApplicationManager _appManager;

        // Position Model Behaviour
        private PositionModelBehaviour _positionModel;

        // Action to show the Select Menu
        private System.Action _showSelectMenuAction;

        #endregion

        #region Movement & Animation Parameters

        /// <summary>
        /// True while StartDropToFloor is subscribed to GripReleased; it keeps the subscription to
        /// one and lets OnDestroy remove it.
        /// </summary>
        private bool _isGripDropping = false;
        /// <summary>
        /// Gesture position from the previous moving frame; Update resets it to zero whenever no
        /// move gesture is active.
        /// </summary>
        private Vector3 _lastMovePosition;
        private Vector3 _rotate;
        private float _modelDistance;
        private float _adjustBaseScale;

        #endregion

        #region Positioning Parameters

        //Raycast Info
        private RaycastHit _hitInfo;

        //Layer Mask
        private int _positionMask;

        //New Position
        private Vector3 _position;

        //Angle to Face
        private float _angle;

        //Turn Speed
        private float _rotateVelocity;

        //Scale Factor
        private Vector3 _scaleVelocity;
        #endregion

        #region UndoRedo

        /// <summary>
        /// Undo entry opened by a continuous gesture that is still running; while it is non-null,
        /// no other gesture opens a new entry.
        /// </summary>
        private IUndoAction _undoAction;

        #endregion

        #endregion

        #region Action Fields

        /// <summary>
        /// Called when the scale the CADModelViewModel changes.
        /// </summary>
        public System.Action<float> OnScaleChanged;
        #endregion

        #region Public Methods

        /// <summary>
        /// Shows the Model.
        /// </summary>
        public override void ShowModel()
        {
            // The base call sets the minimum zoom scale from the current file's diameter before
            // Reset restores unit scale.
            base.ShowModel();
            // Reset uses _appManager, which is assigned in Start.
            Reset();
            // With a fixed origin the model is pinned to its parent's origin and the
            // PositionModelBehaviour is disabled; otherwise that behaviour is enabled.
            if (ApplicationManager.Instance.IsFixedOrigin)
            {
                transform.localPosition = Vector3.zero;
                _positionModel.enabled = false;
            }
            else
            {
                _positionModel.enabled = true;
            }
        }

        /// <summary>
        /// Resets the model.
        /// </summary>
        public void ResetModel()
        {
            // Unlike ShowModel, this leaves the minimum scale and the PositionModelBehaviour
            // untouched.
            Reset();
            if (ApplicationManager.Instance.IsFixedOrigin)
            {
                transform.localPosition = Vector3.zero;
            }
        }

        /// <summary>
        /// Sets the view.
        /// </summary>
        /// <param name="view">The ViewDirection.</param>
        /// <returns>A bool indicating whether or not the camera is rotating.</returns>
        public override bool SetView(ViewDirection view)
        {
            // Each case only sets the target orientation; base.SetView animates from the current
            // rotation to it. A value not listed keeps the previous _endRotation.
            switch (view)
            {
                case ViewDirection.Front:
                    _endRotation = Quaternion.identity;
                    break;

                case ViewDirection.Right:
                    _endRotation = Quaternion.Euler(0f, 90f, 0f);
                    break;

                case ViewDirection.Back:
                    _endRotation = Quaternion.Euler(0f, 180f, 0f);
                    break;

                case ViewDirection.Left:
                    _endRotation = Quaternion.Euler(0f, 270f, 0f);
                    break;

                // Top and Bottom are opposite quarter turns about X, where the side views are
                // quarter turns about Y.
                case ViewDirection.Top:
                    _endRotation = Quaternion.Euler(270f, 0f, 0f);
                    break;

                case ViewDirection.Bottom:
                    _endRotation = Quaternion.Euler(90f, 0f, 0f);
                    break;
            }

            // The base returns false and adds no undo entry when the model already faces the
            // target.
            return base.SetView(view);
        }

        /// <summary>
        /// Sets the Model.
        /// </summary>
        public void SetModel()
        {
            // Sets unit scale at once, with no animation and no undo entry.
            _scaleFactor = 1f;
            this.transform.localScale = Vector3.one;
        }

        /// <summary>
        /// Sets the actions.
        /// </summary>
        /// <param name="showSelectMenuAction">The action to show select menu.</param>
        public void SetActions(System.Action showSelectMenuAction)
        {
            // Stored for ShowSelectMenu, which invokes it without a null check, so this must be
            // called first.
            _showSelectMenuAction = showSelectMenuAction;
        }

        /// <summary>
        /// Hides the Menu.
        /// </summary>
        public void HideMenu()
        {
            _appManager.SetInteractionMenuActive(false);
        }

        /// <summary>
        /// Shows the Menu.
        /// </summary>
        public void ShowMenu(bool hasCarousel)
        {
            _appManager.SetInteractionMenuActive(true);
            Debug.LogError("SetVisualisationState was called here, not sure why, now commented out");
        }

        /// <summary>
        /// Switches to model view.
        /// </summary>
        public void SwitchToModelView()
        {
            InteractionMenuManager.Instance.SetInteractionMenuMode(InteractionMenuMode.SelectModel);
        }

        /// <summary>
        /// Clears this instance.
        /// </summary>
        public void Clear()
        {
            ApplicationManager.Instance.SetInteractionMenuActive(false);
        }

        /// <summary>
        /// Shows the select menu.
        /// </summary>
        public void ShowSelectMenu()
        {
            _appManager.SetInteractionMenuActive(false);
            _showSelectMenuAction();
        }

        /// <summary>
        /// Resets the Scale.
        /// </summary>
        public void ResetScale()
        {
            // Toggles between unit scale and the saved scale, and is ignored while a transition
            // runs. For example, at scale 2.5 it saves 2.5 and animates to 1; a second call at 1
            // animates back to 2.5.
            if (!_isScaling)
            {
                if (this.transform.localScale != Vector3.one)
                {
                    _previousScale = this.transform.localScale;
                    _scaleTo = Vector3.one;
                }
                else
                {
                    _scaleTo = _previousScale;
                }

                _scaleFrom = this.transform.localScale;
                _scaleTime = Time.time;
                // Starting point used by UpdateDistanceToScale to shift the model as its scale
                // changes.
                _autoScaleStart = _scaleFrom.x;
                // Update then calls SmoothScale each frame, which reaches the target one second
                // after _scaleTime.
                _isScaling = true;
                // Only the x components are recorded, because the scale is treated as uniform.
                UndoManager.Instance.Add(new VisualisationResetScaleAction(_scaleFrom.x, _scaleTo.x));
                ApplicationManager.Instance.UndoActionListener?.VisualisationResetScale(_scaleFrom.x, _scaleTo.x);

                var transf = this.transform;

                //search through CAD file looking for single child meshes - reset scale with children
                while (transf.childCount == 1)
                {
                    transf = transf.GetChild(0);

                    var model = transf.GetComponent<MeshNodeViewModel>();
                    if (model != null)
                    {
                        model.FitToOriginalScale(1);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Resets the Transform.
        /// </summary>
        public void ResetTransform()
        {
            // An immediate reset with no animation, no undo entry and no section-box refresh.
            transform.localPosition = Vector3.zero;
            transform.localScale = Vector3.one;
            transform.localRotation = Quaternion.identity;
        }

        /// <summary>
        /// Transitions to Scale.
        /// </summary>
        /// <param name="scaleFactor">The scale factor to transition to.</param>
        public void TransitionToScale(float scaleFactor)
        {
            // _originalScale starts as the x scale captured in OnAwake and compounds across calls.
            // From 1, calls with 2 and then 0.5 target scales 2 and then 1. No undo entry is
            // recorded.
            _originalScale *= scaleFactor;
            _scaleFrom = this.transform.localScale;
            _scaleTo = Vector3.one * _originalScale;
            _scaleTime = Time.time;
            _autoScaleStart = _scaleFrom.x;
            _isScaling = true;
        }

        /// <summary>
        /// Resets the Orientation.
        /// </summary>
        public void ResetOrientation()
        {
            // The undo entry records the Euler angles from before the reset, so it has to be
            // created before the rotation changes.
            UndoManager.Instance.Add(new VisualisationResetRotationAction(this.transform.localEulerAngles, Vector3.zero));
            ApplicationManager.Instance.UndoActionListener?.VisualisationResetRotation(this.transform.localEulerAngles, Vector3.zero);
            this.transform.localRotation = Quaternion.identity;

            // The section box is refreshed only when a ManipulationManager exists.
            if (ManipulationManager.Instance != null)
            {
                ManipulationManager.Instance.SectionBoxUpdater.UpdateSectioning();
            }
        }

        /// <summary>
        /// Called when the model is selected.
        /// </summary>
        /// <param name="rayHandler">The ray handler.</param>
        public override void OnSelect(IGazeRay rayHandler = null)
        {
            // The base ends any positioning or following and hides the frame; the ray handler is
            // not passed on.
            base.OnSelect();
            Debug.LogError("ShowOptionsMenu was called here, not sure why, now commented out");
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Drops to the floor.
        /// </summary>
        /// <returns>The <see cref="System.Collections.IEnumerator"/>.</returns>
        System.Collections.IEnumerator DropToFloor()
        {
            // Lowers the model by its bounds' minimum y. For example, a min.y of 0.3 gives a
            // target 0.3 lower. With no root node the default Bounds has a min.y of zero, so the
            // target equals the current position.
            Vector3 velocity = Vector3.zero;
            Vector3 target = gameObject.transform.position;
            Bounds bounds = new Bounds();

            // If Mesh Node
            MeshNodeViewModel meshNode = AssemblyManager.Instance.RootNode;
            if (meshNode != null)
            {
                // This local shadows the component's transform property inside this block only.
                Transform transform = meshNode.transform;
                bool parent = true;
                bounds = UnityHelpers.GetCADModelAABB(transform, bounds, ref parent);
            }

            target.y -= bounds.min.y;

            // The undo entry and network message are sent before the motion starts, with both end
            // points already known.
            UndoManager.Instance.Add(new VisualisationDropAction(gameObject.transform.position, target));
            UndoManager.Instance.SetState(true);
            ApplicationManager.Instance.UndoActionListener?.VisualisationDrop(gameObject.transform.position, target);

            // Eases with a 0.4 s smoothing time until it is within 0.002 units of the target
            // height, then snaps. Only y is compared because x and z are already at the target.
            while (Mathf.Abs(gameObject.transform.position.y - target.y) > 0.002f)
            {
                gameObject.transform.position = Vector3.SmoothDamp(gameObject.transform.position, target, ref velocity, 0.4f);
                yield return null;
            }

            gameObject.transform.position = target;

            // Unity's bool conversion treats a destroyed manager as absent.
            if (NavigationManager.Instance)
            {
                NavigationManager.Instance.RefreshMeshes();
            }

            yield break;
        }

        /// <summary>
        /// Starts drop to floor.
        /// </summary>
        private void StartDropToFloor()
        {
            // Each grip release starts a new coroutine, so repeated releases can run several drops
            // at once.
            StartCoroutine(DropToFloor());
        }

        /// <summary>
        /// Reset the volume to default position.
        /// </summary>
        private void Reset()
        {
            // Set values back to defaults
            _scaleFactor = 1f;
            // Position is left unchanged; ShowModel and ResetModel handle it for a fixed origin.
            transform.localScale = Vector3.one;
            transform.localRotation = Quaternion.identity;
            // Needs _appManager from Start.
            _appManager.SetInteractionMenuActive(true);
        }

        #endregion

        #region MonoBehaviour Methods

        /// <summary>
        /// Unity method awake.
        /// </summary>
        void Awake()
        {
            // Caches the main camera, the starting x scale and the pointer ray before the position
            // behaviour is fetched.
            OnAwake();
            _positionModel = GetComponent<PositionModelBehaviour>();
        }

        /// <summary>
        /// Unity method start.
        /// </summary>
        void Start()
        {
            OnStart();
            // The positioning raycast hits only layer 31.
            _positionMask = 1 << 31;
            _appManager = ApplicationManager.Instance;
        }

        /// <summary>
        /// Unity method update.
        /// </summary>
        void Update()
        {
            // Set by any branch that moves, rotates or scales the model; it triggers a navigation
            // mesh refresh at the end of the frame.
            bool wasChanged = false;

            // Closes the open undo entry once its gesture has ended. The current transform is
            // stored as redo data, the undo manager is re-enabled, the entry is sent to the
            // network listener, and the field is cleared so the next gesture can open a new entry.
            if (_undoAction != null)
            {
                switch (_undoAction)
                {
                    case VisualisationScaleAction _:
                        {
                            if (!_gestureManager.IsZooming)
                            {
                                ((VisualisationScaleAction)_undoAction).SetRedoData(transform.localScale.x);
                                // Pairs with the SetState(false) made when the entry was opened.
                                UndoManager.Instance.SetState(true);
                                if (ApplicationManager.Instance.UndoActionListener != null)
                                {
                                    (_undoAction as VisualisationScaleAction)?.NetworkUndoAction(ApplicationManager.Instance.UndoActionListener);
                                }
                                _undoAction = null;
                            }

                            break;
                        }

                    case VisualisationMoveAction _:
                        {
                            if (!_gestureManager.IsFollowing)
                            {
                                ((VisualisationMoveAction)_undoAction).SetRedoData(transform.localPosition);
                                UndoManager.Instance.SetState(true);
                                if (ApplicationManager.Instance.UndoActionListener != null)
                                {
                                    (_undoAction as VisualisationMoveAction)?.NetworkUndoAction(ApplicationManager.Instance.UndoActionListener);
                                }
                                _undoAction = null;
                            }

                            break;
                        }

                    case VisualisationRevolveAction _:
                        {
                            if (!_gestureManager.IsRotatingAboutY)
                            {
                                ((VisualisationRevolveAction)_undoAction).SetRedoData(transform.localPosition, transform.localRotation);
                                UndoManager.Instance.SetState(true);
                                if (ApplicationManager.Instance.UndoActionListener != null)
                                {
                                    (_undoAction as VisualisationRevolveAction)?.NetworkUndoAction(ApplicationManager.Instance.UndoActionListener);
                                }
                                _undoAction = null;
                            }

                            break;
                        }

                    case VisualisationRotateAction _:
                        {
                            if (!_gestureManager.IsRotating)
                            {
                                ((VisualisationRotateAction)_undoAction).SetRedoData(transform.localPosition, transform.localRotation);
                                UndoManager.Instance.SetState(true);
                                if (ApplicationManager.Instance.UndoActionListener != null)
                                {
                                    (_undoAction as VisualisationRotateAction)?.NetworkUndoAction(ApplicationManager.Instance.UndoActionListener);
                                }
                                _undoAction = null;
                            }

                            break;
                        }
                }
            }

            // Drop-to-floor is bound to grip release only while an unowned follow gesture is
            // current, and unbound as soon as it is not.
            if (_gestureManager.CurrentGesture == GestureAction.Follow
                && _gestureManager.GestureOwner == null)
            {
                if (!_isGripDropping)
                {
                    _gestureManager.PrimaryControllerGestureHandler.GripReleased += StartDropToFloor;
                    _isGripDropping = true;
                }
            }
            else if (_isGripDropping)
            {
                _gestureManager.PrimaryControllerGestureHandler.GripReleased -= StartDropToFloor;
                _isGripDropping = false;
            }

            // This else-if chain runs one branch per frame; a scale transition takes priority over
            // every gesture below it.
            if (_isScaling)
            {
                SmoothScale();
                wasChanged = true;
            }
            else if (_gestureManager.IsZooming && _gestureManager.GestureOwner == null)
            {
                // Only the first zoom frame opens an entry, holding the starting x scale.
                if (_undoAction == null)
                {
                    _undoAction = new VisualisationScaleAction(transform.localScale.x);
                    UndoManager.Instance.Add(_undoAction);
                    UndoManager.Instance.SetState(false);
                }
                // The result is clamped between _minScale and 1000.
                HandleZoomGesture();
                wasChanged = true;
            }
            else if (_gestureManager.IsMoving)
            {
                // Moves by the gesture position's change since the last frame.
                transform.localPosition += (_gestureManager.GesturePosition - _lastMovePosition);
                _lastMovePosition = _gestureManager.GesturePosition;
                wasChanged = true;
            }
            else if (_gestureManager.IsTranslatingX
                     && _gestureManager.GestureOwner == null)
            {
                // Translate defaults to local space, so the axis follows the model's own rotation;
                // the amount is GestureValue units per second.
                transform.Translate(_gestureManager.GestureValue * Time.deltaTime, 0, 0);
                wasChanged = true;
            }
            else if (_gestureManager.IsTranslatingY
                     && _gestureManager.GestureOwner == null)
            {
                transform.Translate(0, _gestureManager.GestureValue * Time.deltaTime, 0);
                wasChanged = true;
            }
            else if (_gestureManager.IsTranslatingZ
                     && _gestureManager.GestureOwner == null)
            {
                transform.Translate(0, 0, _gestureManager.GestureValue * Time.deltaTime);
                wasChanged = true;
            }
            else if (_gestureManager.IsRotatingAboutX)
            {
                // Rotates about world X at GestureValue × rotationSensitivity degrees per second;
                // at the default of 180, a value of 1 held for 0.5 s turns 90°. No undo entry is
                // recorded.
                _rotate = new Vector3(_gestureManager.GestureValue * rotationSensitivity * Time.deltaTime, 0f, 0f);
                transform.Rotate(_rotate, Space.World);
                wasChanged = true;
            }
            else if (_gestureManager.IsRotatingAboutY)
            {
                // The revolve entry opens only once the gesture value is non-zero, so an idle
                // gesture does not create one.
                if (_undoAction == null
                    && _gestureManager.GestureValue != 0)
                {
                    _undoAction = new VisualisationRevolveAction(transform.localPosition, transform.localRotation, XR_General.EAxis.Y);
                    UndoManager.Instance.Add(_undoAction);
                    UndoManager.Instance.SetState(false);
                }

                _rotate = new Vector3(0f, -_gestureManager.GestureValue * rotationSensitivity * Time.deltaTime, 0f);
                transform.Rotate(_rotate, Space.World);
                wasChanged = true;
            }
            else if (_gestureManager.IsRotatingAboutZ)
            {
                _rotate = new Vector3(0f, 0f, -_gestureManager.GestureValue * rotationSensitivity * Time.deltaTime);
                transform.Rotate(_rotate, Space.World);
                wasChanged = true;
            }
            else if (_gestureManager.IsRotating)
            {
                if (_undoAction == null)
                {
                    _undoAction = new VisualisationRotateAction(transform.localPosition, transform.localRotation);
                    UndoManager.Instance.Add(_undoAction);
                    UndoManager.Instance.SetState(false);
                }
                // Gesture y becomes a turn about the camera's right axis and negated x a turn
                // about its up axis; TransformVector converts this to a world axis whose length
                // scales the angle.
                _rotate = _camera.TransformVector(new Vector3(_gestureManager.GesturePosition.y, -_gestureManager.GesturePosition.x, 0)) * (rotationSensitivity * Time.deltaTime);
                transform.Rotate(_rotate, Space.World);
                wasChanged = true;
            }
            else if (_gestureManager.IsPositioning
                     && _gestureManager.GestureOwner == null)
            {
                // On the first frame the frame is shown and _adjustBaseScale = scale / (d × (0.18
                // + 0.004d)). At scale 1 and d = 2 this gives 1/0.376 ≈ 2.66; at d = 4 the scale
                // line below yields 2.66 × 0.784 ≈ 2.09.
                if (!_isPositioning)
                {
                    _isPositioning = true;
                    modelFrame.SetActive(true);
                    _modelDistance = Vector3.Magnitude(_camera.position - transform.position);
                    _adjustBaseScale = transform.localScale.x / (_modelDistance * (0.18f + (0.004f * _modelDistance)));
                }
                // Casts from the camera along its forward direction for up to 10 units.
                if (Physics.Raycast(_camera.position, _camera.forward, out _hitInfo, 10f, _positionMask))
                {
                    // Offsets the model from the surface by 0.52 × its world x scale along the
                    // normal, and turns it to the normal's yaw; a normal of (1,0,0) gives
                    // atan2(1,0), which is 90°.
                    _position = _hitInfo.point + (_hitInfo.normal * (0.52f * transform.lossyScale.x));
                    _angle = Mathf.Atan2(_hitInfo.normal.x, _hitInfo.normal.z) * Mathf.Rad2Deg;
                }
                else
                {
                    // With no hit, the current distance is kept along the camera's forward
                    // direction and the model is turned 180° from the camera's yaw.
                    _followDistance = Vector3.Magnitude(_camera.position - transform.position);
                    _position = _camera.position + (_camera.forward * _followDistance);
                    _angle = 180f + _camera.eulerAngles.y;
                }

                // Position and yaw ease with a 0.2 s smoothing time; pitch and roll are forced to
                // zero.
                transform.SetPositionAndRotation(Vector3.SmoothDamp(transform.position, _position, ref _moveVelocity, 0.2f), Quaternion.Euler(0f, Mathf.SmoothDampAngle(transform.eulerAngles.y, _angle, ref _rotateVelocity, 0.2f), 0f));

                // Outside full-scale mode the scale follows the distance formula, so the apparent
                // size stays close to what it was when positioning began.
                if (!ApplicationManager.Instance.IsFullScale)
                {
                    _modelDistance = Vector3.Magnitude(_camera.position - transform.position);
                    _scale = Vector3.one * (_adjustBaseScale * (_modelDistance * (0.18f + (0.004f * _modelDistance))));
                    transform.localScale = Vector3.SmoothDamp(transform.localScale, _scale, ref _scaleVelocity, 0.2f);
                    UpdateScale();
                }

                wasChanged = true;
            }
            else if (_gestureManager.IsFollowing
                     && _gestureManager.GestureOwner == null)
            {
                // On the first follow frame the local position is recorded, and StartFollowing
                // measures the distance from the pointer origin.
                if (!_isFollowing)
                {
                    // Records the local position, the same space used when the entry is
                    // finished.
                    _undoAction = new VisualisationMoveAction(transform.localPosition);
                    UndoManager.Instance.Add(_undoAction);
                    UndoManager.Instance.SetState(false);
                    StartFollowing();
                }

                // A follow-Z gesture pushes or pulls the model along the ray.
                if (_gestureManager.IsFollowZ)
                {
                    _followDistance += _gestureManager.GestureValue * followSensitivity * Time.deltaTime;
                }

                // Keeps the model at least 0.75 units from the pointer origin.
                if (_followDistance < 0.75f)
                {
                    _followDistance = 0.75f;
                }

                _position = _pointerRayHandler.Origin + (_pointerRayHandler.GazeDirection * _followDistance);
                transform.position = Vector3.SmoothDamp(transform.position, _position, ref _moveVelocity, 0.2f);
                wasChanged = true;
            }
            else if (_isPositioning
                     || _isFollowing)
            {
                // Runs once after positioning or following ends: both flags clear, the frame hides
                // and the minimap is redrawn.
                _isPositioning = false;
                _isFollowing = false;
                modelFrame.SetActive(false);
                MinimapManager.Instance.UpdateMapRender();
            }

            if (!_gestureManager.IsMoving
                && _lastMovePosition != Vector3.zero)
            {
                _lastMovePosition = Vector3.zero;
            }

            if (wasChanged
                && NavigationManager.Instance != null)
            {
                NavigationManager.Instance.RefreshMeshes();
            }

            // Raises OnScaleChanged only when the x scale differs from the last value reported.
            if (transform.hasChanged
                && transform.localScale.x != _previousScaleX
                && OnScaleChanged != null)
            {
                _previousScaleX = transform.localScale.x;
                OnScaleChanged.Invoke(_previousScaleX);
            }
        }

        /// <summary>
        /// Unity method on destroy.
        /// </summary>
        void OnDestroy()
        {
            // Removes the grip handler so the gesture manager does not call into a destroyed
            // object, then ends any gesture.
            if (_isGripDropping)
            {
                _gestureManager.PrimaryControllerGestureHandler.GripReleased -= StartDropToFloor;
                _isGripDropping = false;
            }
            _gestureManager.EndGesture(false);
        }
        #endregion
    }
}
