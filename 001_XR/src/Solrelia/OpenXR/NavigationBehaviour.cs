/*
 * Drives VR locomotion for one rig. Controller gesture events set flags and cache a thumbstick
 * vector, and Update turns that vector each frame into walking, flying, teleport aiming or
 * rotation of the rig. In mixed reality it instead moves or rotates the XROriginManager transform.
 * A menu press cycles the mode, and most mode changes end by calling StartNavigation, which
 * refreshes the right-hand tooltip and shows the mode name. _isActive gates all per-frame
 * movement, and _isInMixedRealityMode decides which of the two mode enums is in force. Handlers
 * are wired in Start and unwired in OnDestroy.
 */
using System;
using System.Collections;
using Solrelia.MixedReality;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Solrelia.OpenXR
{
    public class NavigationBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Rig root that walk, fly and rotate modes move outside mixed reality; in mixed reality it
        /// is the reference point and pivot for teleports. MovePlayer clamps its target position.
        /// </summary>
        [SerializeField] private Transform _xrOrigin;
        /// <summary>
        /// Headset transform. Its forward and right axes steer thumbstick movement, its local
        /// height lowers the fly-mode floor, and its yaw is subtracted when aligning rotation in
        /// mixed-reality teleports.
        /// </summary>
        [SerializeField] private Transform _hmdTransform;
        /// <summary>
        /// Optional: snap turns play it only when it is assigned.
        /// </summary>
        [SerializeField] private AudioSource _snapTurnAudioSource;

        [Header("Gesture Manager")]
        [SerializeField] private GestureManager _gestureManager;

        [Header("Teleportation Manager")]
        [SerializeField] private TeleportationManager _teleportationManager;

        [Header("Navigation Messages")]
        [SerializeField] private ControllerTooltipMessage _walkMessage;
        [SerializeField] private ControllerTooltipMessage _flyMessage;
        [SerializeField] private ControllerTooltipMessage _teleportMessage;
        [SerializeField] private ControllerTooltipMessage _rotateMessage;
        [SerializeField] private ControllerTooltipMessage _cycleModeMessage;
        [SerializeField] private ControllerTooltipMessage _rotateRightMessage;
        [SerializeField] private ControllerTooltipMessage _rotateLeftMessage;

        [Header("Mixed Reality Messages")]
        [SerializeField] private ControllerTooltipMessage _mixedRealityOffMessage;
        [SerializeField] private ControllerTooltipMessage _mixedRealityMoveMessage;
        [SerializeField] private ControllerTooltipMessage _mixedRealityRotateMessage;
        [SerializeField] private ControllerTooltipMessage _mixedRealityCycleModeMessage;
        [SerializeField] private ControllerTooltipMessage _mixedRealityRotateRightMessage;
        [SerializeField] private ControllerTooltipMessage _mixedRealityRotateLeftMessage;

        [Header("MixedRealityManager")]
        [SerializeField] private MixedRealityManager _mixedRealityManager;
        /// <summary>
        /// ShowXROrigin instantiates this lazily under the XROriginManager transform and then
        /// reuses the instance.
        /// </summary>
        [SerializeField] private GameObject _xrOriginVisualsPrefab;

        /// <summary>
        /// SetNavigationBounds raises this with the new bounds.
        /// </summary>
        public Action<Bounds> NavigationBoundsChanged;
        public Action OnTeleportPerformed;
        /// <summary>
        /// Raised on every frame that walk or fly movement is applied, even when clamping leaves
        /// the position unchanged.
        /// </summary>
        public Action OnPositionChanged;
        /// <summary>
        /// Raised by the TeleportIsAllowed setter only when the value actually changes.
        /// </summary>
        public Action<bool> TeleportIsAllowedStateChanged;

        /// <summary>
        /// Raised with true when StartNavigation enters teleport mode and with false when
        /// StopNavigation leaves it, outside mixed reality only.
        /// </summary>
        public event Action<bool> TeleportModeChange;

        /// <summary>
        /// Thumbstick deadzone on the vector magnitude. Update clears the cached value once it is
        /// 0.15 or below: (0.1, 0.1) has magnitude 0.141, so it is cleared after that frame's use.
        /// </summary>
        const float MOVEMENT_THRESHOLD = 0.15f;

        enum MixedRealityMode
        {
            Off,
            MoveOrigin,
            RotateOrigin,
        }

        enum NavigationMode
        {
            Walk,
            Fly,
            Teleport,
            Rotate,
        }

        /// <summary>
        /// StartNavigation sets this and StopNavigation clears it. Update does nothing while it is
        /// false.
        /// </summary>
        bool _isActive = false;
        /// <summary>
        /// Prevents overlapping snap-turn coroutines: a second press during the fade is dropped.
        /// </summary>
        bool _performingSnapTurn = false;

        /// <summary>
        /// A held click quadruples movement speed (8 to 32 units per second) and doubles rotation
        /// speed (8 to 16 degrees per second).
        /// </summary>
        bool _thumbstickClicked = false;
        /// <summary>
        /// Recorded only while _cintooTurboMeshState is true, and passed to the teleport manager
        /// while aiming.
        /// </summary>
        bool _gripState = false;
        /// <summary>
        /// True while a teleport target is being selected. While it is true, SetTeleportMode
        /// redirects the primary controller's trigger and grip presses.
        /// </summary>
        bool _teleportModeActive = false;

        /// <summary>
        /// Last value from the thumbstick event. It persists between frames until a new event
        /// arrives or the deadzone clears it.
        /// </summary>
        Vector2 _thumbstickValue = Vector2.zero;
        /// <summary>
        /// SmoothDamp velocity shared by mixed-reality origin moves and by walk and fly moves.
        /// </summary>
        Vector3 _velocity = Vector3.zero;

        bool _cintooTurboMeshState = false;

        bool _isInMixedRealityMode = false;
        /// <summary>
        /// Mode used outside mixed reality. It is kept while mixed reality is on and resumed when
        /// mixed reality ends.
        /// </summary>
        NavigationMode _navigationMode = NavigationMode.Walk;
        /// <summary>
        /// Reset to Off on entering or leaving mixed reality and on single-mode scene loads.
        /// </summary>
        MixedRealityMode _mixedRealityMode = MixedRealityMode.Off;

        GameObject _xrOriginVisuals;

        /// <summary>
        /// Set in Awake; the last instance to wake wins.
        /// </summary>
        public static NavigationBehaviour Instance { get; private set; }

        public bool IsNavigationActive => _isActive;

        public bool IsTeleportActive => _isActive && _navigationMode == NavigationMode.Teleport;

        public bool IsPerformingTeleportSelection => _teleportModeActive;

        public Bounds MovementBounds { get; private set; }

        /// <summary>
        /// The value is stored on the teleportation manager. The setter fires
        /// TeleportIsAllowedStateChanged only on a real change, so setting the same value twice
        /// fires it once.
        /// </summary>
        public bool TeleportIsAllowed {
            get => _teleportationManager.TeleportIsAllowed;
            set {
                if (_teleportationManager.TeleportIsAllowed != value) {
                    _teleportationManager.TeleportIsAllowed = value;
                    TeleportIsAllowedStateChanged?.Invoke(value);
                }
            }
        }

        /// <summary>
        /// The bounds are relative: MovePlayer offsets their center by the XROriginManager
        /// transform position when that transform exists.
        /// </summary>
        public void SetNavigationBounds(Bounds bounds)
        {
            MovementBounds = bounds;
            NavigationBoundsChanged?.Invoke(bounds);
        }

        /// <summary>
        /// Ignored in mixed reality, where the walk, fly and teleport modes are not in use.
        /// </summary>
        public void ResetNavigationMode()
        {
            if (!_isInMixedRealityMode) {
                SetNavitationMode(NavigationMode.Walk);
            }
        }

        /// <summary>
        /// Marks navigation active, picks the right-hand directional-input tooltip for the current
        /// mode and shows a two-second hint with the mode name. Other methods call it to restart
        /// the current mode after changes, so it must be safe to repeat. Exceptions are logged, not
        /// thrown, so _isActive stays true even if a later step fails.
        /// </summary>
        public void StartNavigation()
        {
            try {
                _isActive = true;
                if (_isInMixedRealityMode) {
                    switch (_mixedRealityMode) {
                        case MixedRealityMode.Off:
                            ControllerTooltipsManager.Instance.SetControllerTooltipMessage(ControllerHandedness.Right,
                                    ControllerTooltipsManager.ControllerTooltipType.DirectionalInput,
                                    _mixedRealityOffMessage, true);
                            break;
                        case MixedRealityMode.MoveOrigin:
                            ControllerTooltipsManager.Instance.SetControllerTooltipMessage(ControllerHandedness.Right,
                                    ControllerTooltipsManager.ControllerTooltipType.DirectionalInput,
                                    _mixedRealityMoveMessage, true);
                            break;
                        case MixedRealityMode.RotateOrigin:
                            ControllerTooltipsManager.Instance.SetControllerTooltipMessage(ControllerHandedness.Right,
                                    ControllerTooltipsManager.ControllerTooltipType.DirectionalInput,
                                    _mixedRealityRotateMessage, true);
                            break;
                        default:
                            break;
                    }

                    ControllerTooltipsManager.Instance.DisplayNavigationModeHint(_mixedRealityMode.ToString(), 2f);

                    // Gesture navigation and the origin visuals are on only while a mixed-reality
                    // mode other than Off is selected.
                    _gestureManager.SetNavigationMode(_mixedRealityMode != MixedRealityMode.Off);
                    ShowXROrigin(_mixedRealityMode != MixedRealityMode.Off);
                }
                else {
                    _gestureManager.SetNavigationMode(true);
                    // On entering teleport, any previous aim is reset before listeners are told
                    // that teleport mode is on.
                    if (_navigationMode == NavigationMode.Teleport) {
                        _teleportationManager.ResetTeleport();
                        TeleportModeChange?.Invoke(true);
                    }

                    switch (_navigationMode) {
                        case NavigationMode.Walk:
                            ControllerTooltipsManager.Instance.SetControllerTooltipMessage(ControllerHandedness.Right,
                                    ControllerTooltipsManager.ControllerTooltipType.DirectionalInput, _walkMessage, true);
                            break;
                        case NavigationMode.Fly:
                            ControllerTooltipsManager.Instance.SetControllerTooltipMessage(ControllerHandedness.Right,
                                    ControllerTooltipsManager.ControllerTooltipType.DirectionalInput, _flyMessage, true);
                            break;
                        case NavigationMode.Teleport:
                            ControllerTooltipsManager.Instance.SetControllerTooltipMessage(ControllerHandedness.Right,
                                    ControllerTooltipsManager.ControllerTooltipType.DirectionalInput, _teleportMessage, true);
                            break;
                        case NavigationMode.Rotate:
                            ControllerTooltipsManager.Instance.SetControllerTooltipMessage(ControllerHandedness.Right,
                                    ControllerTooltipsManager.ControllerTooltipType.DirectionalInput, _rotateMessage, true);
                            break;
                        default:
                            break;
                    }

                    ControllerTooltipsManager.Instance.DisplayNavigationModeHint(_navigationMode.ToString(), 2f);
                }
            }
            catch (Exception e) {
                Debug.Log("[Navigation] Exception: " + e.Message + "\n" + e.StackTrace);
            }
        }

        /// <summary>
        /// Clears the active flag. In teleport mode outside mixed reality it also ends any
        /// selection in progress, restoring the trigger and grip handlers before the teleport
        /// manager ends the teleport. The gesture manager's navigation state is left as it is.
        /// </summary>
        public void StopNavigation()
        {
            _isActive = false;

            if (!_isInMixedRealityMode && _navigationMode == NavigationMode.Teleport) {
                SetTeleportMode(false);
                TeleportModeChange?.Invoke(false);
                _teleportationManager.EndTeleport();
            }
        }

        /// <summary>
        /// Duplicate notifications return early. Turning the state on forces teleport mode and
        /// turning it off returns to walk. When it is off the grip flag is cleared, so a grip held
        /// earlier is not passed on to later teleport aiming.
        /// </summary>
        public void OnTurboMeshStateChanged(bool turboMeshState)
        {
            if (_cintooTurboMeshState == turboMeshState) {
                return;
            }
            else {
                if (turboMeshState) {
                    SetNavitationMode(NavigationMode.Teleport);
                }
                else {
                    SetNavitationMode(NavigationMode.Walk);
                }
                _cintooTurboMeshState = turboMeshState;
            }
            if (!_cintooTurboMeshState) {
                _gripState = false;
            }
        }

        /// <summary>
        /// In mixed reality this moves the XROriginManager transform instead of the rig. It shifts
        /// the transform horizontally by the offset from the target to _xrOrigin and, if a rotation
        /// is given, turns it about _xrOrigin. In other modes the teleport manager does all the
        /// work.
        /// </summary>
        public void TeleportToPoint(PlayerPositioningType positioningType, Vector3 worldPosition, Quaternion? worldRotation = null,
                float? fadeOutTime = null, float? fadeInTime = null, bool matchOrientation = false)
        {
            if (_isInMixedRealityMode) {
                // Example: _xrOrigin at (2, 1, 5) and a target of (4, 0, 1) give (-2, 1, 4), which
                // is flattened to (-2, 0, 4), so the height never changes.
                var adjustment = _xrOrigin.position - worldPosition;
                adjustment.y = 0;
                XR.General.XROriginManager.Transform.localPosition += adjustment;

                if (worldRotation is not null) {
                    // Removes the headset yaw from the requested yaw. A requested 90 degrees with
                    // the head at 30 gives 60, and the transform is then turned by -60 degrees
                    // about the vertical axis.
                    var newRotation = (Quaternion)worldRotation * Quaternion.Euler(0, -_hmdTransform.eulerAngles.y, 0);
                    XR.General.XROriginManager.Transform.RotateAround(_xrOrigin.position, Vector3.up, -newRotation.eulerAngles.y);
                }
            }
            else {
                _teleportationManager.PerformTeleport(positioningType, worldPosition, worldRotation, fadeOutTime, fadeInTime, matchOrientation);
            }
        }

        #region Internal Mechanics

        /// <summary>
        /// Menu-press handler. In mixed reality, and only while navigation is active, it cycles
        /// Off, MoveOrigin, RotateOrigin; without an XROriginManager transform it forces Off and
        /// shows a hint. StartNavigation then runs in either case to refresh the tooltips. Outside
        /// mixed reality the turbo-mesh state pins the mode to Teleport; otherwise the next mode in
        /// the cycle is applied.
        /// </summary>
        void NextNavigationMode()
        {
            if (_isInMixedRealityMode) {
                if (_isActive) {
                    if (XR.General.XROriginManager.Transform != null) {
                        _mixedRealityMode = _mixedRealityMode switch {
                            MixedRealityMode.Off => MixedRealityMode.MoveOrigin,
                            MixedRealityMode.MoveOrigin => MixedRealityMode.RotateOrigin,
                            MixedRealityMode.RotateOrigin => MixedRealityMode.Off,
                            _ => MixedRealityMode.Off
                        };
                    }
                    else {
                        _mixedRealityMode = MixedRealityMode.Off;
                        ControllerTooltipsManager.Instance.DisplayNavigationModeHint("Pass-through navigation is off", 2f);
                    }
                }
                StartNavigation();
            }
            else {
                if (_cintooTurboMeshState) {
                    SetNavitationMode(NavigationMode.Teleport);
                }
                else {
                    SetNavitationMode(GetNextNavigationMode());
                }
            }
        }

        /// <summary>
        /// The cycle is Walk, Fly, Teleport, then back to Walk. Rotate is outside the cycle and
        /// leads to Walk.
        /// </summary>
        NavigationMode GetNextNavigationMode()
        {
            switch (_navigationMode) {
                case NavigationMode.Walk:
                    return NavigationMode.Fly;
                case NavigationMode.Fly:
                    return NavigationMode.Teleport;
                case NavigationMode.Teleport:
                    return NavigationMode.Walk;
                case NavigationMode.Rotate:
                    return NavigationMode.Walk;
                default:
                    Debug.LogError("Unhandled Navigation Mode, returning Walk");
                    return NavigationMode.Walk;
            }
        }

        /// <summary>
        /// The current mode is stopped before the switch so its teleport cleanup runs under the old
        /// mode. Navigation then starts again to refresh the tooltips and the hint.
        /// </summary>
        void SetNavitationMode(NavigationMode navigationMode)
        {
            if (_isActive) {
                StopNavigation();
                _navigationMode = navigationMode;
            }
            StartNavigation();
        }

        void ThumbstickValueChanged(Vector2 value)
        {
            _thumbstickValue = value;
        }

        void ThumbstickClickStarted()
        {
            _thumbstickClicked = true;
        }

        /// <summary>
        /// Releasing a thumbstick click in teleport mode commits the teleport.
        /// </summary>
        void ThumbstickClickStopped()
        {
            _thumbstickClicked = false;

            if (!_isInMixedRealityMode && _navigationMode == NavigationMode.Teleport) {
                _teleportationManager.PerformTeleport();
            }
        }

        /// <summary>
        /// Touching starts teleport selection only if neither the trigger nor the grip is held on
        /// the primary controller, so a touch during another interaction does not take over those
        /// buttons. BeginTeleport runs on each touch while selection is active.
        /// </summary>
        void ThumbstickTouchStarted()
        {
            if (!_isInMixedRealityMode && _navigationMode == NavigationMode.Teleport) {
                if (!_teleportModeActive
                        && !_gestureManager.PrimaryControllerGestureHandler.TriggerHeld && !_gestureManager.PrimaryControllerGestureHandler.GripHeld) {
                    SetTeleportMode(true);
                }
                if (_teleportModeActive) {
                    _teleportationManager.BeginTeleport();
                }
            }
        }

        /// <summary>
        /// Lifting off the thumbstick ends selection. The handler swap is undone before
        /// EndTeleport.
        /// </summary>
        void ThumbstickTouchStopped()
        {
            if (!_isInMixedRealityMode && _navigationMode == NavigationMode.Teleport && _teleportModeActive) {
                SetTeleportMode(false);
                _teleportationManager.EndTeleport();
            }
        }

        void GripValueChanged(bool gripState)
        {
            if (_cintooTurboMeshState) {
                _gripState = gripState;
            }
        }

        /// <summary>
        /// Returns where _xrOrigin would go after moveVector, clamped per axis to MovementBounds
        /// placed relative to the XROriginManager transform. It moves nothing itself; Update
        /// smooths toward the result.
        /// </summary>
        Vector3 MovePlayer(Vector3 moveVector)
        {
            Vector3 newPosition = _xrOrigin.position + moveVector;

            var movementBounds = new Bounds(XR.General.XROriginManager.Transform != null
                    ? XR.General.XROriginManager.Transform.position + MovementBounds.center : MovementBounds.center, MovementBounds.size);
            Vector3 movementMin = movementBounds.min;
            Vector3 movementMax = movementBounds.max;

            // Flying lowers the minimum height by the headset's local height. With a bounds floor
            // of 0 and a headset local height of 1.6, the rig may descend to -1.6.
            if (_navigationMode == NavigationMode.Fly) {
                movementMin.y -= _hmdTransform.localPosition.y;
            }

            newPosition.x = Mathf.Clamp(newPosition.x, movementMin.x, movementMax.x);
            newPosition.y = Mathf.Clamp(newPosition.y, movementMin.y, movementMax.y);
            newPosition.z = Mathf.Clamp(newPosition.z, movementMin.z, movementMax.z);

            return newPosition;
        }

        /// <summary>
        /// Ignored while a turn is running; otherwise starts a 90-degree turn to the right about
        /// the vertical axis.
        /// </summary>
        void SnapTurnRight()
        {
            if (!_performingSnapTurn) {
                if (_snapTurnAudioSource != null) {
                    _snapTurnAudioSource.Play();
                }
                StartCoroutine(PerformSnapTurn(90.0f));
            }
        }

        void SnapTurnLeft()
        {
            if (!_performingSnapTurn) {
                if (_snapTurnAudioSource != null) {
                    _snapTurnAudioSource.Play();
                }
                StartCoroutine(PerformSnapTurn(-90.0f));
            }
        }

        /// <summary>
        /// Outside mixed reality the screen fades to black over 0.1 s, the player transform turns
        /// around the main camera's position so the camera position stays the same, and the screen
        /// fades back. In mixed reality the XROriginManager transform turns at once and sectioning
        /// is refreshed. The guard flag is cleared at the end in both cases.
        /// </summary>
        IEnumerator PerformSnapTurn(float angle)
        {
            _performingSnapTurn = true;

            if (_isInMixedRealityMode) {
                if (XR.General.XROriginManager.Transform != null) {
                    XR.General.XROriginManager.Transform.Rotate(Vector3.up, angle);
                    RefreshSectioning();
                }
            }
            else {
                CameraFadeManager.Instance.FadeToColorOverTime(Color.black, 0.1f, null);
                yield return new WaitForSeconds(0.1f);
                ApplicationManager.Instance.PlayerTransform.RotateAround(Camera.main.transform.position, Vector3.up, angle);
                CameraFadeManager.Instance.FadeToColorOverTime(Color.clear, 0.1f, null);
            }

            _performingSnapTurn = false;
        }

        /// <summary>
        /// Acts only on a change, which keeps the replace and restore calls paired. Entering
        /// selection sends the primary controller's trigger and grip presses to this class; leaving
        /// selection restores the previous handlers.
        /// </summary>
        void SetTeleportMode(bool teleportMode)
        {
            if (_teleportModeActive != teleportMode) {
                _teleportModeActive = teleportMode;
                if (_teleportModeActive) {
                    _gestureManager.PrimaryControllerGestureHandler.ReplaceTriggerPressed(PointerTriggerPressed);
                    _gestureManager.PrimaryControllerGestureHandler.ReplacePointerGripPressed(PointerGripPressed);
                }
                else {
                    _gestureManager.PrimaryControllerGestureHandler.RestoreTriggerPressed(PointerTriggerPressed);
                    _gestureManager.PrimaryControllerGestureHandler.RestorePointerGripPressed(PointerGripPressed);
                }
            }
        }

        void PointerTriggerPressed()
        {
        }

        void PointerGripPressed()
        {
        }

        /// <summary>
        /// Acts only on a real change. When entering mixed reality, navigation is stopped while
        /// _isInMixedRealityMode is still false, so StopNavigation still runs its teleport cleanup.
        /// Both directions reset the mixed-reality mode to Off and swap the menu and rotate
        /// tooltips.
        /// </summary>
        void OnMixedRealityModeChanged(bool usingMixedReality)
        {
            try {
                if (_isInMixedRealityMode != usingMixedReality) {
                    if (usingMixedReality && _isActive) {
                        StopNavigation();
                    }
                    _isInMixedRealityMode = usingMixedReality;
                    _mixedRealityMode = MixedRealityMode.Off;
                    if (_isInMixedRealityMode) {
                        ControllerTooltipsManager.Instance.SetControllerTooltipMessage(ControllerHandedness.Right,
                                ControllerTooltipsManager.ControllerTooltipType.MenuButton, _mixedRealityCycleModeMessage, false);
                        ControllerTooltipsManager.Instance.SetControllerTooltipMessage(ControllerHandedness.Right,
                                ControllerTooltipsManager.ControllerTooltipType.AdditionalButton, _mixedRealityRotateRightMessage, false);
                        ControllerTooltipsManager.Instance.SetControllerTooltipMessage(ControllerHandedness.Left,
                                ControllerTooltipsManager.ControllerTooltipType.AdditionalButton, _mixedRealityRotateLeftMessage, false);
                        StartNavigation();
                    }
                    else {
                        ShowXROrigin(false);
                        ControllerTooltipsManager.Instance.SetControllerTooltipMessage(ControllerHandedness.Right,
                                ControllerTooltipsManager.ControllerTooltipType.MenuButton, _cycleModeMessage, false);
                        ControllerTooltipsManager.Instance.SetControllerTooltipMessage(ControllerHandedness.Right,
                                ControllerTooltipsManager.ControllerTooltipType.AdditionalButton, _rotateRightMessage, false);
                        ControllerTooltipsManager.Instance.SetControllerTooltipMessage(ControllerHandedness.Left,
                                ControllerTooltipsManager.ControllerTooltipType.AdditionalButton, _rotateLeftMessage, false);
                        // Rotate mode is replaced by Walk. When navigation is inactive the mode is
                        // stored without starting navigation.
                        if (_navigationMode == NavigationMode.Rotate) {
                            if (_isActive) {
                                SetNavitationMode(NavigationMode.Walk);
                            }
                            else {
                                _navigationMode = NavigationMode.Walk;
                            }
                        }
                        else {
                            StartNavigation();
                        }
                    }
                }
            }
            catch (Exception e) {
                Debug.Log("[Navigation] Exception: " + e.Message);
            }
        }

        /// <summary>
        /// While the gesture manager overrides navigation it is paused, and afterward the current
        /// mode resumes.
        /// </summary>
        void NavigationOverridden(bool isOverridden)
        {
            if (isOverridden) {
                StopNavigation();
            }
            else {
                StartNavigation();
            }
        }

        /// <summary>
        /// The visuals are created on the first show. Later shows reparent the existing object
        /// under the current XROriginManager transform with worldPositionStays false, so it keeps
        /// its local placement even if that transform has been replaced.
        /// </summary>
        void ShowXROrigin(bool isShowing)
        {
            if (isShowing) {
                if (_xrOriginVisuals == null) {
                    _xrOriginVisuals = Instantiate(_xrOriginVisualsPrefab, XR.General.XROriginManager.Transform);
                }
                else {
                    _xrOriginVisuals.transform.SetParent(XR.General.XROriginManager.Transform, false);
                }
                _xrOriginVisuals.SetActive(true);
            }
            else if  (_xrOriginVisuals != null) {
                _xrOriginVisuals.SetActive(false);
            }
        }

        /// <summary>
        /// After a single-mode scene load, an active mixed-reality mode is reset to Off;
        /// StartNavigation then hides the origin visuals and turns off gesture navigation. Additive
        /// loads are ignored.
        /// </summary>
        void SceneChange(Scene scene, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single && _isInMixedRealityMode && _mixedRealityMode != MixedRealityMode.Off) {
                _mixedRealityMode = MixedRealityMode.Off;
                StartNavigation();
            }
        }

        /// <summary>
        /// Called after each change to the XROriginManager transform so the section box follows it,
        /// but only when manipulation is on.
        /// </summary>
        void RefreshSectioning()
        {
            if (ManipulationManager.Instance != null && ManipulationManager.Instance.ManipulationOn) {
                ManipulationManager.Instance.SectionBoxUpdater.UpdateSectioning();
            }
        }

        #endregion

        void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// Subscribes to the gesture manager's primary and secondary handlers, the mixed-reality
        /// manager and the static sceneLoaded event. OnDestroy removes these subscriptions.
        /// </summary>
        void Start()
        {
            _gestureManager.PrimaryControllerGestureHandler.MenuPressed += NextNavigationMode;
            _gestureManager.PrimaryControllerGestureHandler.TouchStarted += ThumbstickTouchStarted;
            _gestureManager.PrimaryControllerGestureHandler.TouchStopped += ThumbstickTouchStopped;
            _gestureManager.PrimaryControllerGestureHandler.TouchPressed += ThumbstickClickStarted;
            _gestureManager.PrimaryControllerGestureHandler.TouchReleased += ThumbstickClickStopped;
            _gestureManager.PrimaryControllerGestureHandler.TouchValueChanged += ThumbstickValueChanged;
            _gestureManager.PrimaryControllerGestureHandler.GripStateChanged += GripValueChanged;
            _gestureManager.NavigationOverridden += NavigationOverridden;
            _gestureManager.PrimaryControllerGestureHandler.RotatePressed += SnapTurnRight;
            _gestureManager.SecondaryControllerGestureHandler.RotatePressed += SnapTurnLeft;
            _mixedRealityManager.MixedRealityModeChanged += OnMixedRealityModeChanged;
            SceneManager.sceneLoaded += SceneChange;
        }

        void OnDestroy()
        {
            _gestureManager.PrimaryControllerGestureHandler.MenuPressed -= NextNavigationMode;
            _gestureManager.PrimaryControllerGestureHandler.TouchPressed -= ThumbstickClickStarted;
            _gestureManager.PrimaryControllerGestureHandler.TouchReleased -= ThumbstickClickStopped;
            _gestureManager.PrimaryControllerGestureHandler.TouchValueChanged -= ThumbstickValueChanged;
            _gestureManager.PrimaryControllerGestureHandler.GripStateChanged -= GripValueChanged;
            _gestureManager.NavigationOverridden -= NavigationOverridden;
            _gestureManager.PrimaryControllerGestureHandler.RotatePressed -= SnapTurnRight;
            _gestureManager.SecondaryControllerGestureHandler.RotatePressed -= SnapTurnLeft;
            _mixedRealityManager.MixedRealityModeChanged -= OnMixedRealityModeChanged;
            SceneManager.sceneLoaded -= SceneChange;
        }

        /// <summary>
        /// Applies the cached thumbstick vector each frame while navigation is active.
        /// </summary>
        void Update()
        {
            if (!_isActive) {
                return;
            }

            try {
                if (_thumbstickValue != Vector2.zero) {
                    if (_isInMixedRealityMode) {
                        if (XR.General.XROriginManager.Transform != null) {
                            switch (_mixedRealityMode) {
                                case MixedRealityMode.MoveOrigin:
                                    // Speed is 8 units per second, or 32 with the stick clicked,
                                    // scaled by frame time. At 90 fps a full forward push gives
                                    // about 0.089 units along the headset's forward axis.
                                    float speedMoveModifier = (_thumbstickClicked ? 32 : 8) * Time.deltaTime;
                                    var moveAmount = _thumbstickValue.y * speedMoveModifier * _hmdTransform.forward
                                            + _thumbstickValue.x * speedMoveModifier * _hmdTransform.right;
                                    // Height is dropped, so the origin only slides horizontally.
                                    moveAmount.y = 0;
                                    var targetPosition = XR.General.XROriginManager.Transform.position + moveAmount;
                                    // SmoothDamp with a 0.05 s smooth time eases toward the target
                                    // instead of jumping.
                                    XR.General.XROriginManager.Transform.position = Vector3.SmoothDamp(XR.General.XROriginManager.Transform.position, targetPosition, ref _velocity, 0.05f);
                                    RefreshSectioning();
                                    break;
                                case MixedRealityMode.RotateOrigin:
                                    float speedRotateModifier = (_thumbstickClicked ? 16 : 8) * Time.deltaTime;
                                    float angleRotate = _thumbstickValue.x * speedRotateModifier;
                                    // Per-frame angles of 0.05 degrees or less are skipped. At 90
                                    // fps and 8 degrees per second, a full push gives 0.089 and
                                    // turns, while a half push gives 0.044 and does not.
                                    if (Math.Abs(angleRotate) > 0.05f) {
                                        XR.General.XROriginManager.Transform.Rotate(Vector3.up, angleRotate);
                                        RefreshSectioning();
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                    else {
                        switch (_navigationMode) {
                            case NavigationMode.Walk:
                            case NavigationMode.Fly:
                                float speedMoveModifier = (_thumbstickClicked ? 32 : 8) * Time.deltaTime;
                                var moveAmount = _thumbstickValue.y * speedMoveModifier * _hmdTransform.forward
                                        + _thumbstickValue.x * speedMoveModifier * _hmdTransform.right;
                                // Walking keeps the height constant; flying follows the headset's
                                // pitch.
                                if (_navigationMode == NavigationMode.Walk) {
                                    moveAmount.y = 0;
                                }
                                var targetPosition = MovePlayer(moveAmount);
                                _xrOrigin.position = Vector3.SmoothDamp(_xrOrigin.position, targetPosition, ref _velocity, 0.05f);
                                // Snaps the final centimeter so SmoothDamp does not leave the rig
                                // creeping toward the target.
                                if (Vector3.Distance(_xrOrigin.position, targetPosition) < 0.01f) {
                                    _xrOrigin.position = targetPosition;
                                }
                                OnPositionChanged?.Invoke();
                                break;
                            case NavigationMode.Teleport:
                                // The aim updates only while selection is active, and it is passed
                                // the grip flag used for turbo-mesh teleports.
                                if (_teleportModeActive) {
                                    _teleportationManager.UpdateTeleportParameters(_thumbstickValue, _gripState);
                                }
                                break;
                            case NavigationMode.Rotate:
                                float speedRotateModifier = (_thumbstickClicked ? 16 : 8) * Time.deltaTime;
                                float angleRotate = _thumbstickValue.x * speedRotateModifier;
                                if (Math.Abs(angleRotate) > 0.05f) {
                                    _xrOrigin.RotateAround(_xrOrigin.position, Vector3.up, angleRotate);
                                }
                                break;
                            default:
                                break;
                        }
                    }
                }
                // The deadzone check runs after the move, so a small value is used for one frame
                // before it is cleared. Larger values persist until the next thumbstick event.
                if (_thumbstickValue.magnitude <= MOVEMENT_THRESHOLD) {
                    _thumbstickValue = Vector2.zero;
                }
            }
            catch (Exception e) {
                Debug.Log("[Navigation] Exception: " + e.Message + "\n" + e.StackTrace);
            }
        }
    }
}
