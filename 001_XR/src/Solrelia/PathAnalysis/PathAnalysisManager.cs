/*
 * Coordinates path analysis in the scene. During Initialise it wires a panel, a recording manager
 * and a display manager together, and while a recording is being monitored it blocks undo,
 * teleport and the tabletop toggle. A recording can start at once, after a countdown coroutine, or
 * on the first component manipulation, and a video capture can run alongside it; that video is
 * attached to the definition when it is saved. Definitions live in three collections: those loaded
 * with the layout, new ones waiting to be saved, and GUIDs of loaded ones marked for deletion.
 * Merging the three gives the set to write back, and the async merge also uploads any pending
 * video bytes. Host changes, CMA mode changes and orthogonal animation mode changes are passed on
 * to the panel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Solrelia.Panels;
using UnityEngine;
using UnityEngine.UI;
using XR.General;
using XR.MediaCapture;
using XR.ProductionLayout;
using XR.MultiUserClient;
using Solrelia.OpenXR;
using XR.External;
using XR.ProductionLayout.ComponentManipulationAnalysis;
using XR.Utility;
using Solrelia.InteractionMenu;
using static System.IO.File;
using System.IO;
using System.Threading.Tasks;
using System.Linq;
using System.Text;
using Solrelia.PathAnalysis.OrthogonalAnimation;
using XR;
using XR.RoomTransition;
using XR.UndoRedo;


namespace Solrelia.PathAnalysis
{
    public class PathAnalysisManager : MonoBehaviour
    {
        public static string XML_FILENAME = "pathAnalysis.xml";
        /// <summary>
        /// PlayerPrefs key behind RecorderPollRate, so the chosen poll rate persists between
        /// sessions on the device.
        /// </summary>
        public static string PREF_KEY_RECORDER_POLL_RATE = "PathAnalysisRecorderPollRate";
        /// <summary>
        /// Appended directly to a PathVideo GUID string in GetFilePathForPathVideo, with no
        /// separator, to form the cached video's file name inside the cache directory.
        /// </summary>
        public static string PATH_VIDEO_FILE_SUFFIX = "PA-Video.mp4";
        public static string DEFAULT_PATH_ANALYSIS_NAME = "Path";
        /// <summary>
        /// Every head view video gets exactly this name. External view videos get a name derived
        /// from the next constant that does not clash with the definition's existing video names.
        /// </summary>
        public static string DEFAULT_PATH_VIDEO_HEAD_VIEW_NAME = "Head View";
        public static string DEFAULT_PATH_VIDEO_EXTERNAL_VIEW_NAME = "External View";
        public static Color DEFAULT_PATH_COLOR = new Color(0.38f, 0.843f, 1f);

        /// <summary>
        /// Used as the requested video length for live captures that run alongside a recording.
        /// Post-recording captures use the path's duration instead.
        /// </summary>
        public const int MAXIMUM_PATH_VIDEO_RECORDING_TIME = 150;   // Max recorded video length is 2 minutes 30 seconds (150 seconds)

        public const int                         PATH_VIDEO_RECORDING_TIMEOUT_TIME   = 30;
        /// <summary>
        /// Seconds that StopRecordingAfterDelay keeps the video capture running after the recorder
        /// group has stopped, when a CMA completion ends a recording that has video.
        /// </summary>
        public const float                       PATH_RECORDING_VIDEO_DELAY          = 0.175f;


        /// <summary>
        /// Assigned by EnsureInstance. If several managers call it, the last caller becomes the
        /// instance.
        /// </summary>
        public static PathAnalysisManager Instance { get; private set; }

        [SerializeField] private PathAnalysisPanel _pathPanel;
        public PathAnalysisPanel Panel => _pathPanel;

        [SerializeField] private PathRecordingManager _recordingManager;
        [SerializeField] private PathDisplayManager _displayManager;

        public bool IsHost => _isHost;
        /// <summary>
        /// Starts true and is updated by OnPresenterStateChanged. The true-to-false transition is
        /// what discards the current recorder group and the unsaved recordings.
        /// </summary>
        private bool _isHost = true;
        /// <summary>
        /// Stays null until SetLinkedCMAManager is called. CMAModeActive reads false while it is
        /// null, and the CMA calls in the recording methods are only reached when
        /// _currentlyManagingCMARecording is true.
        /// </summary>
        private ComponentManipulationAnalysisManager _cmaManager;
        /// <summary>
        /// Stays null until SetLinkedOrthogonalAnimationManager is called. Starting and stopping
        /// recordings check it before starting or resetting animations.
        /// </summary>
        private OrthogonalAnimationManager _orthogAnimManager;
        private TimeAndMotionLicenseManager _tmLicenseManager;
        public TimeAndMotionLicenseManager TMLicenseManager => _tmLicenseManager;

        // State
        private List<PathAnalysisDefinition> _layoutInitialPathAnalysisDefs = new List<PathAnalysisDefinition>();
        /// <summary>
        /// Definitions saved since the last layout save, appended by
        /// SavePathAnalysisDefinitionToLayout. NotifyLayoutSaveCompletedAsync replaces this list
        /// with an empty one.
        /// </summary>
        private List<PathAnalysisDefinition> _newPathAnalysisDefsToSave = new List<PathAnalysisDefinition>();
        /// <summary>
        /// GUIDs of layout-loaded definitions the user deleted. A deleted definition that was still
        /// pending is removed from the pending list instead of being added here.
        /// </summary>
        private List<Guid> _layoutInitialPathAnalysisGuidsToDelete = new List<Guid>();

        /// <summary>
        /// Non-null only while the countdown coroutine runs. It is cleared when the countdown
        /// finishes or is cancelled, and StartNewRecordingAfterDelay refuses to start a second
        /// countdown while it is set.
        /// </summary>
        private Coroutine _startRecordingAfterDelayCoroutine;

        public bool HasUnsavedChanges => UnsavedPathRecordingsCount > 0 || UnsavedDeletionsCount > 0;

        public bool HasStartRecordingAfterDelayCountdown => _startRecordingAfterDelayCoroutine != null;
        /// <summary>
        /// True from StartNewRecordingAfterComponentManipulation until CancelWaitForManipulation,
        /// or until the recording manager changes its own reaction mode.
        /// </summary>
        public bool IsWaitingForManipulationBeforeRecordingStart => _recordingManager.NewTrackerReactionMode == NewTrackerReactionMode.StartOnFirstComponent;

        public bool CMAModeActive => _cmaManager != null ? _cmaManager.InCMAMode : false;
        /// <summary>
        /// Set by RequestCMAPathAnalysis and cleared by either back-out path or by leaving CMA
        /// mode. While it is true, starting a recording moves the CMA state to
        /// ManipulatingComponent, and a successful CMA completion can stop the recording.
        /// </summary>
        private bool _currentlyManagingCMARecording;
        public bool CurrentlyManagingCMARecording => _currentlyManagingCMARecording;

        //VIDEO FIELDS
        #region Video Fields

        private bool _captureVideoNextRecording;
        /// <summary>
        /// Set true by EnablePostRecordingVideoSetup. MonitorVideoRecording reads it to decide
        /// whether to show the processing progress, and OnCurrentCMAStateChanged reads it to choose
        /// the delayed stop.
        /// </summary>
        public bool CaptureVideoNextRecording
        {
            get => _captureVideoNextRecording;
            set => _captureVideoNextRecording = value;
        }

        private bool _isCapturingPostRecordingVideo;
        /// <summary>
        /// Gates SetPostRecordingVideoFilePath. When this is false, a post-recording capture's
        /// filename callback is ignored. SavePathAnalysisDefinitionToLayout clears it.
        /// </summary>
        public bool IsCapturingPostRecordingVideo
        {
            get => _isCapturingPostRecordingVideo;
            set => _isCapturingPostRecordingVideo = value;
        }

        /// <summary>
        /// Passed as the audio flag to every RecordVideo call in StartRecordingVideoCapture.
        /// </summary>
        private bool _captureAudioInVideoRecordings = true;
        public bool CaptureAudioInVideoRecordings
        {
            get => _captureAudioInVideoRecordings;
            set => _captureAudioInVideoRecordings = value;
        }

        /// <summary>
        /// Chooses the camera in StartRecordingVideoCapture and decides whether transitions are
        /// overridden for a live capture. It is also stamped onto the PathVideo created on save.
        /// </summary>
        private PathAnalysisManager.PathVideoType _nextRecordingVideoType;
        public PathAnalysisManager.PathVideoType NextRecordingVideoType
        {
            get => _nextRecordingVideoType;
            set => _nextRecordingVideoType = value;
        }

        /// <summary>
        /// Filled by the capture's filename callback. SavePathAnalysisDefinitionToLayout reads this
        /// file into the new PathVideo's bytes.
        /// </summary>
        private string _currentVideoRecordingFilePath;
        public string CurrentVideoRecordingFilePath
        {
            get => _currentVideoRecordingFilePath;
            set => _currentVideoRecordingFilePath = value;
        }

        /// <summary>
        /// Camera used for every ExternalView capture. Its position is stored as the PathVideo's
        /// ExternalViewPosition on save.
        /// </summary>
        private Camera _currentAlternativeViewCamera;
        public Camera CurrentAlternativeViewCamera
        {
            get => _currentAlternativeViewCamera;
            set => _currentAlternativeViewCamera = value;
        }

        /// <summary>
        /// Instantiated at most once per hand by EnsureUserControllerTransformTrackers, then reused
        /// for later recordings.
        /// </summary>
        [Header("Controller Transform Tracker")]
        [SerializeField] private PathAnalysisControllerTransformTracker _controllerTransformTrackerPrefab;


        /// <summary>
        /// Transition state captured before transitions are forced off for a video. It is handed
        /// back to OnTransitionModeChangedOverride once the video ends.
        /// </summary>
        private bool _transitioningValueBeforeRecordingVideo;
        public bool TransitioningValueBeforeRecordingVideo => _transitioningValueBeforeRecordingVideo;

        /// <summary>
        /// Loop condition for UpdateBlockingPanelProgress. It is true from
        /// EnablePostRecordingVideoSetup until DisablePostRecordingVideoSetup.
        /// </summary>
        private bool _currentlyRecordingPostRecordingVideo;

        public bool IsRecordingInProgress => _pathPanel.CurrentInterfaceState == InterfaceState.RecordingInProgress;

        /// <summary>
        /// Lazily created from the prefab and kept for reuse. Each recording start re-initialises
        /// it against the current gesture handler.
        /// </summary>
        private PathAnalysisControllerTransformTracker _rightHandControllerTransformTracker;
        private PathAnalysisControllerTransformTracker _leftHandControllerTransformTracker;

        /// <summary>
        /// Panels minimised by EnablePostRecordingVideoSetup, passed back to ShowSelectedPanels so
        /// that only those panels are restored.
        /// </summary>
        private List<BasePanelBehaviour> _panelsMinimisedForPostRecordingVideo;
        /// <summary>
        /// Only the displays whose path visuals were visible before the post-recording video. Their
        /// visuals are turned back on afterwards.
        /// </summary>
        private List<PathDisplay> _pathDisplaysHiddenForPostRecordingVideo;

        #endregion // Video Fields

        /// <summary>
        /// Both counts treat a null list as zero. Deleting the same loaded definition twice adds
        /// its GUID twice, and both entries are counted.
        /// </summary>
        public int UnsavedPathRecordingsCount => _newPathAnalysisDefsToSave == null ? 0 : _newPathAnalysisDefsToSave.Count;
        public int UnsavedDeletionsCount => _layoutInitialPathAnalysisGuidsToDelete == null ? 0 : _layoutInitialPathAnalysisGuidsToDelete.Count;

        /// <summary>
        /// Keeps the change-host warning to one showing while not host. It is set when the warning
        /// is acknowledged and reset when this client becomes host again.
        /// </summary>
        private bool _changeHostUnsavedRecordingsWarningHasShown;
        public bool ChangeHostUnsavedRecordingsWarningHasShown => _changeHostUnsavedRecordingsWarningHasShown;

        /// <summary>
        /// Falls back to 0.5 when no value has been stored under the pref key.
        /// </summary>
        public float RecorderPollRate
        {
            get => PlayerPrefs.GetFloat(PREF_KEY_RECORDER_POLL_RATE, 0.5f);
            set => PlayerPrefs.SetFloat(PREF_KEY_RECORDER_POLL_RATE, value);
        }


        /// <summary>
        /// Makes Initialise run once. OnMenuModeChanged also ignores mode changes until this is
        /// set.
        /// </summary>
        private bool _hasInitialised = false;

        // Events
        public Action<bool> HostStatusChanged;
        /// <summary>
        /// Raised at the end of NotifyLayoutSaveCompletedAsync, after the pending and deletion
        /// lists have been reset.
        /// </summary>
        public Action LayoutSaveCompleted;

        // ---------------------------------------------------

        #region Setup/Teardown

        public void EnsureInstance()
        {
            Instance = this;
        }

        /// <summary>
        /// Runs its body only once. The licence manager must be fetched before both the menu mode
        /// handler and SetPanelIsAvailable read it, and _hasInitialised is set only at the very
        /// end.
        /// </summary>
        public void Initialise()
        {
            if (_hasInitialised)
            {
                return;
            }

            // Setup Managers
            EnsureInstance();

            _tmLicenseManager = TimeAndMotionLicenseManager.Instance;

            // Subscribe to presenter state changes
            if (BaseNetworkClientMain.Instance != null)
            {
                // Applies the current presenter state before subscribing. A client that starts as
                // non-host goes through the true-to-false transition, which clears any recorder
                // group and unsaved recordings.
                OnPresenterStateChanged(BaseNetworkClientMain.Instance.IsPresenter);
                BaseNetworkClientMain.Instance.OnPresenterStateChange += OnPresenterStateChanged;
            }


            // Setup UI (where necessary)
            _displayManager.Initialise();

            // The recording manager is initialised before the panel, which receives it. Its start
            // and stop events toggle the monitoring restrictions.
            _recordingManager.Initialise(this);
            _recordingManager.RecorderGroupStarted += OnRecorderGroupStarted;
            _recordingManager.RecorderGroupStopped += OnRecorderGroupStopped;
            
            // The panel starts hidden.
            _pathPanel.Initialise(this, _recordingManager);
            _pathPanel.SetPanelIsShowing(false);

            //Subscribe to mode change events from the InteractionMenuManager
            InteractionMenuManager.Instance.MenuModeChanged += OnMenuModeChanged;
            // _hasInitialised is still false at this point, so this call returns without changing
            // availability. The next statement sets availability from the licence alone.
            OnMenuModeChanged(InteractionMenuManager.Instance.InteractionMenuMode);

            // Availability here depends only on the licence. Later menu mode changes combine the
            // licence with the mode.
            _pathPanel.SetPanelIsAvailable(_tmLicenseManager.TimeAndMotionLicenseAvailable);

            // Temporarily to fix an issue (that needs real fixing), this will prevent the UndoManager becoming available
            // If we shouldn't be able to perform this recording yet
            SetRecordingIsMonitoring(false);

            _hasInitialised = true;
        }

        /// <summary>
        /// Applies the CMA manager's current mode to the panel before subscribing, so the panel
        /// matches the mode without waiting for an event.
        /// </summary>
        public void SetLinkedCMAManager(ComponentManipulationAnalysisManager cmaManager)
        {
            _cmaManager                =   cmaManager;
            OnCMAModeStatusChanged(cmaManager.InCMAMode);
            _cmaManager.InCMAModeStatusChanged              +=  OnCMAModeStatusChanged;
            _cmaManager.CurrentCMAStateChanged              +=  OnCurrentCMAStateChanged;
        }

        /// <summary>
        /// Applies the current orthogonal animation mode to the panel first, then subscribes to
        /// later changes.
        /// </summary>
        public void SetLinkedOrthogonalAnimationManager(OrthogonalAnimationManager orthogAnimManager)
        {
            _orthogAnimManager = orthogAnimManager;
            OnOrthogonalAnimationModeStatusChanged(orthogAnimManager.InOrthogonalAnimationMode);
            _orthogAnimManager.InOrthogonalAnimateModeStatusChanged += OnOrthogonalAnimationModeStatusChanged;
        }

        /// <summary>
        /// Deactivates the PathAnalysisManager before it gets destroyed
        /// </summary>
        void OnDestroy()
        {
            // Deactivate runs first. It restores undo, teleport and the tabletop toggle,
            // unsubscribes from menu mode changes and destroys the panel.
            Deactivate();

            _recordingManager.RecorderGroupStarted -= OnRecorderGroupStarted;
            if (_cmaManager != null)
            {
                _cmaManager.InCMAModeStatusChanged  -=  OnCMAModeStatusChanged;
                _cmaManager.CurrentCMAStateChanged  -=  OnCurrentCMAStateChanged;
            }
            
            

            // Removes the alternative view indicator object so it does not outlive this manager.
            if (_pathPanel.VideoOptionsPanel.CurrentAlternativeViewIndicator != null)
                Destroy(_pathPanel.VideoOptionsPanel.CurrentAlternativeViewIndicator.gameObject);
            // Both singletons are null-checked before unsubscribing, because either may already be
            // gone during teardown.
            if (BaseNetworkClientMain.Instance != null)
                BaseNetworkClientMain.Instance.OnPresenterStateChange -= OnPresenterStateChanged;
            if (InteractionMenuManager.Instance != null)
                InteractionMenuManager.Instance.MenuModeChanged -= OnMenuModeChanged;
        }

        /// <summary>
        /// Also called by OnDestroy. Monitoring is turned off before the panel is destroyed, so the
        /// global restrictions are lifted either way.
        /// </summary>
        public void Deactivate()
        {
            SetRecordingIsMonitoring(false);

            InteractionMenuManager.Instance
                                  .MenuModeChanged -= OnMenuModeChanged;

            _pathPanel.DestroyPanel();
        }

        #endregion // Setup/Teardown


        #region Recording

        /// <summary>
        /// Starts the recording at once. Head and controller trackers are ensured, RecordAny mode
        /// lets every tracker take part, and EnsureTransformTrackersHaveRecorders attaches
        /// recorders. The countdown coroutine calls this when it reaches zero.
        /// </summary>
        public void StartNewUserTransformRecording()
        {
            EnsureUserHeadTransformTracker();
            EnsureUserControllerTransformTrackers();

            _recordingManager.SetNewTrackerReactionMode(NewTrackerReactionMode.RecordAny);
            _recordingManager.EnsureTransformTrackersHaveRecorders();
            // In a managed CMA recording, the CMA flow moves to its manipulation step as soon as
            // recording begins.
            if (_currentlyManagingCMARecording)
            {
                _cmaManager.SetCurrentState(CMAState.ManipulatingComponent);
            }
            // Orthogonal animations run during the recording. StopRecorderGroup calls
            // AllAnimationsToStart afterwards.
            if (_orthogAnimManager != null)
            {
                _orthogAnimManager.StartAnimations();
            }
        }

        /// <summary>
        /// Returns with an error log if a countdown is already running. During the countdown,
        /// StoreInList mode is set and monitoring is already on, so teleport and undo are blocked
        /// before recording starts.
        /// </summary>
        public void StartNewRecordingAfterDelay(float delaySeconds, Action<float> countdownTimerChangedCallback, Action countdownCompleteCallback)
        {
            if (_startRecordingAfterDelayCoroutine != null)
            {
                Debug.LogError("Already waiting for Recording to Start, returning");
                return;
            }

            _recordingManager.SetNewTrackerReactionMode(NewTrackerReactionMode.StoreInList);
            SetRecordingIsMonitoring(true);
            _startRecordingAfterDelayCoroutine = StartCoroutine(StartRecordingAfterTime(delaySeconds, countdownTimerChangedCallback, countdownCompleteCallback));
        }

        /// <summary>
        /// Arms the recording to start on the first component manipulation. Trackers are ensured
        /// and restrictions applied now, but recorders are not attached here.
        /// </summary>
        public void StartNewRecordingAfterComponentManipulation()
        {
            _recordingManager.SetNewTrackerReactionMode(NewTrackerReactionMode.StartOnFirstComponent);
            EnsureUserHeadTransformTracker();
            EnsureUserControllerTransformTrackers();
            SetRecordingIsMonitoring(true);
            if (_currentlyManagingCMARecording)
            {
                _cmaManager.SetCurrentState(CMAState.ManipulatingComponent);
            }
        }

        /// <summary>
        /// Starts a 30 fps capture. Its length is the path duration for a post-recording video,
        /// otherwise MAXIMUM_PATH_VIDEO_RECORDING_TIME. The completion callback differs between
        /// live and post-recording captures, and a monitor coroutine follows the capture to the
        /// end.
        /// </summary>
        public void StartRecordingVideoCapture(bool postRecordingVideo)
        {
            // Example: replaying a 42 second path records 42 seconds, while a live capture
            // requests 150.
            var videoLength = postRecordingVideo ? _pathPanel.OverviewPage.PathDuration : MAXIMUM_PATH_VIDEO_RECORDING_TIME;
            if (postRecordingVideo || _nextRecordingVideoType == PathVideoType.ExternalView)
            {
                // Transitions are forced off for post-recording videos and for every external view
                // capture. A live head view capture leaves them as they are.
                _transitioningValueBeforeRecordingVideo = BaseTransitionInterfaceManager.Instance.TransitioningActive;
                BaseTransitionInterfaceManager.Instance.OnTransitionModeChangedOverride(false);
            }

            if (_nextRecordingVideoType == PathVideoType.HeadView)
            {
                if (postRecordingVideo)
                {
                    Camera headCam = null;
                    // If several active displays track the user, the last one found supplies the
                    // ghost head camera. With no user path, the default camera is used.
                    foreach (var ct in _displayManager.ActivePathDisplays)
                    {
                        if (ct.PathToDisplay.TrackedObjectType == TrackedObjectType.User)
                        {
                            headCam = ct.UserGhostVisuals.HeadCamera;
                        }
                    }
                    if (headCam != null)
                    {
                        _currentVideoCaptureManager = ApplicationManager.Instance.MediaCaptureManager.RecordVideo(videoLength, 
                                    30f, _captureAudioInVideoRecordings, headCam);
                    }
                    else
                    {
                        _currentVideoCaptureManager = ApplicationManager.Instance.MediaCaptureManager.RecordVideo(videoLength,
                                    30f, _captureAudioInVideoRecordings);
                    }
                    
                }
                else
                {
                    _currentVideoCaptureManager = ApplicationManager.Instance.MediaCaptureManager.RecordVideo(videoLength,
                                    30f, _captureAudioInVideoRecordings);
                }
            }
            else
            {
                // Covers ExternalView in both live and post-recording captures. Both use
                // _currentAlternativeViewCamera.
                _currentVideoCaptureManager = ApplicationManager.Instance.MediaCaptureManager.RecordVideo(videoLength,
                            30f, _captureAudioInVideoRecordings, _currentAlternativeViewCamera);
            }

            // Destroys the capture object if the layout unloads. DestroyCurrentVideoCaptureManager
            // removes this subscription itself.
            ProductionLayoutManager.Instance.LayoutUnloadAction += DestroyCurrentVideoCaptureManager;

            // Live captures only store the path and restore transitions. Post-recording captures
            // also tear down the replay setup and drive the blocking panel's progress.
            if (!postRecordingVideo)
            {
                _currentVideoCaptureManager.OnVideoRecordedWithFilename += SetVideoFilePath;
            }
            else
            {
                _currentVideoCaptureManager.OnVideoRecordedWithFilename += SetPostRecordingVideoFilePath;
                StartCoroutine(UpdateBlockingPanelProgress());
            }

            StartCoroutine(MonitorVideoRecording(_currentVideoCaptureManager));
        }

        /// <summary>
        /// Sets the blocking panel's duration once, then copies the overview's path progress into
        /// it every frame. It ends when DisablePostRecordingVideoSetup clears
        /// _currentlyRecordingPostRecordingVideo.
        /// </summary>
        private IEnumerator UpdateBlockingPanelProgress()
        {
            double pathDuration = _pathPanel.OverviewPage.PathDuration;
            _pathPanel.SetCurrentlyRecordingVideoBlockingPanelDuration(pathDuration);

            while (_currentlyRecordingPostRecordingVideo)
            {
                _pathPanel.SetCurrentlyRecordingVideoBlockingPanelProgress(_pathPanel.OverviewPage.PathProgress);
                yield return null;
            }
        }


        /// <summary>
        /// Completion callback for live captures. Transitions are restored only for ExternalView,
        /// because a live head view capture never overrode them.
        /// </summary>
        private void SetVideoFilePath(string filepath)
        {
            _currentVideoRecordingFilePath = filepath;

            if (_nextRecordingVideoType == PathVideoType.ExternalView)
            {
                BaseTransitionInterfaceManager.Instance.OnTransitionModeChangedOverride(_transitioningValueBeforeRecordingVideo);
            }
        }

        /// <summary>
        /// Completion callback for post-recording captures. It is ignored once
        /// _isCapturingPostRecordingVideo is false, for example after the definition has been
        /// saved. Otherwise it stores the path and runs DisablePostRecordingVideoSetup, then
        /// repeats the same UI restoration and shows the overview without the video options.
        /// </summary>
        private void SetPostRecordingVideoFilePath(string filepath)
        {
            if (_isCapturingPostRecordingVideo is false)
            {
                return;
            }

            _currentVideoRecordingFilePath = filepath;
            DisablePostRecordingVideoSetup();

            // The overview is redisplayed in post-recording mode, and both video buttons are
            // hidden, so another video cannot be started from this overview.
            DisplayPathAnalysisDefinitionOverview(_pathPanel.OverviewPage.CurrentPathAnalysisDefinition, true);
            _pathPanel.OverviewPage.VideoOptionsButton.gameObject.SetActive(false);
            _pathPanel.OverviewPage.VideoSelectionButtonContainer.gameObject.SetActive(false);

            InteractionMenuManager.Instance.SetInteractionMenuActiveState(true);
            InteractionMenuManager.Instance.SetPanelsDisplayActiveState(true);

            // Restores the panels minimised in EnablePostRecordingVideoSetup and the saved
            // transition state. This is the same work DisablePostRecordingVideoSetup has just
            // done.
            PanelsManager.Instance.ShowSelectedPanels(_panelsMinimisedForPostRecordingVideo);
            BaseTransitionInterfaceManager.Instance.OnTransitionModeChangedOverride(_transitioningValueBeforeRecordingVideo);
            // Each active display is restored: its parent constraint is detached where needed, its
            // current path-visual setting is re-applied and it is shown. The displays hidden for
            // the video then get their path visuals back.
            foreach (var ct in _displayManager.ActivePathDisplays)
            {
                if (ct.NeedsParentConstraintInPostRecordingVideo)
                    ct.DetachParentConstraint();
                ct.SetPathVisualsVisibility(ct.PathVisualsVisible, true);
                ct.SetVisibility(true);
            }

            foreach (var ct in _pathDisplaysHiddenForPostRecordingVideo)
            {
                ct.SetPathVisualsVisibility(true, true);
            }
        }

        /// <summary>
        /// Prepares the scene for replaying a path on camera. The interaction menu and all panels
        /// except the path panel are hidden, a blocking panel is shown at zero progress, the
        /// overview enters post-recording mode and the capture flags are set. Call this before
        /// StartRecordingVideoCapture(true).
        /// </summary>
        public void EnablePostRecordingVideoSetup()
        {
            InteractionMenuManager.Instance.SetInteractionMenuActiveState(false);
            InteractionMenuManager.Instance.SetPanelsDisplayActiveState(false);

            // The returned list records exactly which panels were minimised, so that only those
            // are restored later.
            _panelsMinimisedForPostRecordingVideo = PanelsManager.Instance.MinimiseAvailablePanels(new List<BasePanelBehaviour> { Instance._pathPanel });
            _pathPanel.SetCurrentlyRecordingVideoBlockingPanelActive(true);
            _pathPanel.SetCurrentlyRecordingVideoBlockingPanelProgress(0f);

            DisplayPathAnalysisDefinitionOverview(_pathPanel.OverviewPage.CurrentPathAnalysisDefinition, true);
            _captureVideoNextRecording = true;
            _isCapturingPostRecordingVideo = true;

            // Keeps UpdateBlockingPanelProgress looping until DisablePostRecordingVideoSetup
            // clears it.
            _currentlyRecordingPostRecordingVideo = true;

            // Each active display is processed in turn. Where needed a parent constraint is
            // attached, path visuals that were visible are hidden and remembered, and the display
            // itself is hidden, so the video shows the replay without path lines.
            var pathDisplaysHidden = new List<PathDisplay>();
            foreach (var ct in _displayManager.ActivePathDisplays)
            {
                if (ct.NeedsParentConstraintInPostRecordingVideo)
                    ct.AttachParentConstraint();
                if (ct.PathVisualsVisible)
                {
                    pathDisplaysHidden.Add(ct);
                    ct.SetPathVisualsVisibility(false, true);
                }
                ct.SetVisibility(false);
            }
            _pathDisplaysHiddenForPostRecordingVideo = pathDisplaysHidden;
            
        }

        /// <summary>
        /// Stops the capture first, then undoes EnablePostRecordingVideoSetup. It needs a live
        /// capture object and a prior Enable call, because both the panel list and the
        /// hidden-display list come from there.
        /// </summary>
        public void DisablePostRecordingVideoSetup()
        {
            _currentVideoCaptureManager.StopRecordingVideo();

            // Clearing this ends the blocking panel progress coroutine on its next frame.
            _currentlyRecordingPostRecordingVideo = false;

            InteractionMenuManager.Instance.SetInteractionMenuActiveState(true);
            InteractionMenuManager.Instance.SetPanelsDisplayActiveState(true);

            PanelsManager.Instance.ShowSelectedPanels(_panelsMinimisedForPostRecordingVideo);

            _pathPanel.SetCurrentlyRecordingVideoBlockingPanelActive(false);

            foreach (var ct in _displayManager.ActivePathDisplays)
            {
                if (ct.NeedsParentConstraintInPostRecordingVideo)
                    ct.DetachParentConstraint();
                // Re-applies each display's own path-visual setting. The loop below re-shows those
                // hidden for the video.
                ct.SetPathVisualsVisibility(ct.PathVisualsVisible, true);
                ct.SetVisibility(true);
            }

            foreach (var ct in _pathDisplaysHiddenForPostRecordingVideo)
            {
                ct.SetPathVisualsVisibility(true, true);
            }

            // Returns transitions to the state captured before the video started.
            BaseTransitionInterfaceManager.Instance.OnTransitionModeChangedOverride(_transitioningValueBeforeRecordingVideo);
        }


        /// <summary>Turns the passed in PathVideo object into the local file path for that given video. Does not check if the file exists on disk, this should be checked before passing a file to the resource managers</summary>
        public string GetFilePathForPathVideo(PathVideo pathVideo)
        {
            // Example: a GUID g and a cache path C give C/gPA-Video.mp4.
            var cacheManager = XR.General.Managers.Get<FileCacheManager>();
            var pathAnalysisFileName = System.IO.Path.Combine(cacheManager.CachePath, pathVideo.PathVideoGUID.ToString() + PATH_VIDEO_FILE_SUFFIX);
            return pathAnalysisFileName;
        }

        /// <summary>
        /// Waits in two stages. First it waits until capture progress reaches 1 or recording stops,
        /// optionally showing a processing message. Then it waits until IsRecording is false. After
        /// that, an error destroys the capture and shows the message, and in either case the
        /// completed interface and full progress are displayed.
        /// </summary>
        private IEnumerator                     MonitorVideoRecording(VideoCaptureManager videoCaptureManager)
        {
            // mp4 recording in progress
            if (videoCaptureManager.IsRecording)
            {
                // Wait until the video is done recording
                while (videoCaptureManager.IsRecording && videoCaptureManager.Progress < 1)
                    yield return null;
                //Display the processing progress only when video is captured with the next recording
                if (CaptureVideoNextRecording)
                {
                    //Start message
                    _pathPanel.ProgressPanel.ShowProgress($"Processing video...", null, true);
                    // This progress panel is shown only for captures flagged through
                    // CaptureVideoNextRecording. The final SetProgress(1f) runs either way.
                    _pathPanel.ProgressPanel.SetProgress(0f, true);
                }

                //Wait until complete
                while (videoCaptureManager.IsRecording)
                    yield return null;
            }

            // If we had an error
            if (videoCaptureManager.RecordingError)
            {
                // After this Destroy, Unity's equality checks treat the capture field as null, so
                // saving then skips attaching a video.
                Destroy(videoCaptureManager.gameObject);
                _pathPanel.ErrorPanel.ShowError("Recording Error", videoCaptureManager.RecordingErrorMessage, true);
            }
            // Shown whether or not the capture failed, using the recording manager's current
            // group.
            _pathPanel.DisplayRecordingCompletedInterface(PathRecordingManager.Instance.CurrentGroup);
            _pathPanel.ProgressPanel.SetProgress(1f, true);
        }

        /// <summary>
        /// Does nothing when no countdown is running. Otherwise it stops the coroutine before its
        /// callbacks fire again and lifts the monitoring restrictions.
        /// </summary>
        public void CancelRecordAfterDelayCountdown()
        {
            if (_startRecordingAfterDelayCoroutine != null)
            {
                StopCoroutine(_startRecordingAfterDelayCoroutine);
                _startRecordingAfterDelayCoroutine = null;
                SetRecordingIsMonitoring(false);
            }
        }

        /// <summary>
        /// Acts only while the recording manager is waiting for the first component. It then sets
        /// None mode and lifts the restrictions.
        /// </summary>
        public void CancelWaitForManipulation()
        {
            if (IsWaitingForManipulationBeforeRecordingStart)
            {
                _recordingManager.SetNewTrackerReactionMode(NewTrackerReactionMode.None);
                SetRecordingIsMonitoring(false);
            }
        }

        #endregion // Recording

        /// <summary>
        /// Central switch for the global restrictions while a recording is armed or running. In CMA
        /// mode the undo state is left untouched. Teleport and the tabletop toggle follow the flag
        /// in every mode.
        /// </summary>
        private void SetRecordingIsMonitoring(bool monitoringRecording)
        {
            if (!CMAModeActive)
                SetUndoManagerAvailable(!monitoringRecording);

            // Teleportation
            NavigationBehaviour.Instance.TeleportIsAllowed = !monitoringRecording;

            // Tabletop View Toggle
            MenuRowLayoutManage.Instance.SetTabletopViewToggleInteractable(!monitoringRecording);
        }

        #region Events/Delegates

        /// <summary>
        /// Called when the recording manager starts a group. It re-applies the restrictions, which
        /// covers groups started by the first component manipulation.
        /// </summary>
        private void OnRecorderGroupStarted(PathRecorderGroup newGroup)
        { 
            SetRecordingIsMonitoring(true);
        }

        /// <summary>
        /// Called for both normal stops and cancellations.
        /// </summary>
        private void OnRecorderGroupStopped(PathRecorderGroup newGroup, bool isCancellation)
        { 
            SetRecordingIsMonitoring(false);
        }

        /// <summary>
        /// The call order differs by direction. Enabling lifts the ignore flag before switching the
        /// undo manager on, and disabling switches it off before setting the flag. In both cases
        /// SetState runs while the flag is off.
        /// </summary>
        public void SetUndoManagerAvailable(bool isAvailable)
        {
            if (isAvailable)
            {
                UndoManager.Instance.SetIsIgnoringActiveStateChanges(false);
                UndoManager.Instance.SetState(true);
            }
            else
            {
                UndoManager.Instance.SetState(false);
                UndoManager.Instance.SetIsIgnoringActiveStateChanges(true);
            }
        }

        /// <summary>
        /// Stops the current group, passing the cancellation flag through. Orthogonal animations
        /// are then reset to their start.
        /// </summary>
        public void StopRecorderGroup(bool isCancellation = false)
        {
            _recordingManager.StopCurrentRecorderGroup(isCancellation);

            if (_orthogAnimManager != null)
            {
                _orthogAnimManager.AllAnimationsToStart();
            }
        }

        /// <summary>
        /// Clears only new, unsaved definitions. Pending deletions stay in their list.
        /// </summary>
        public void ClearUnsavedRecordings()
        {
            Debug.LogWarning("Clearing Unsaved Path Recordings");

            _newPathAnalysisDefsToSave.Clear();
        }

        /// <summary>
        /// Subtracts Time.deltaTime each frame and reports the remaining time, so the last value
        /// reported can be zero or negative. For example, 3 seconds at 60 fps is about 180
        /// callbacks. The field is cleared before countdownCompleteCallback runs, so the callback
        /// sees no countdown active.
        /// </summary>
        private IEnumerator StartRecordingAfterTime(float time, Action<float> countdownTimerChangedCallback, Action countdownCompleteCallback)
        {
            float startRecordingCountdownTime = time;
            while (startRecordingCountdownTime > 0)
            {
                startRecordingCountdownTime -= Time.deltaTime;
                countdownTimerChangedCallback.Invoke(startRecordingCountdownTime);
                yield return null;
            }

            StartNewUserTransformRecording();

            _startRecordingAfterDelayCoroutine = null;

            countdownCompleteCallback.Invoke();
        }

        /// <summary>
        /// Reuses a tracker already on the head object, or adds one and initialises it as User.
        /// Repeated calls therefore never add a second tracker.
        /// </summary>
        private PathAnalysisTransformTracker EnsureUserHeadTransformTracker()
        {
            Transform headTransform = IRPlayerManager.Instance.HeadTransform;
            var transformTracker = headTransform.gameObject.GetComponent<PathAnalysisTransformTracker>();
            if (transformTracker == null)
            {
                transformTracker = headTransform.gameObject.AddComponent<PathAnalysisTransformTracker>();
                transformTracker.Initialise(TrackedObjectType.User);
            }

            return transformTracker;
        }

        /// <summary>
        /// Creates each hand's tracker from the prefab on first use, but re-initialises both on
        /// every call against the current primary (right) and secondary (left) idle transforms. The
        /// returned list holds right then left.
        /// </summary>
        private List<PathAnalysisTransformTracker> EnsureUserControllerTransformTrackers()
        {
            var controllers = new List<PathAnalysisTransformTracker>(2);
            if (_rightHandControllerTransformTracker == null)
            {
                _rightHandControllerTransformTracker = Instantiate(_controllerTransformTrackerPrefab);
            }

            _rightHandControllerTransformTracker.InitialiseController(ControllerHandedness.Right,
                GestureManager.Instance.PrimaryControllerGestureHandler.HandIdleTransformLocation,
                TrackedObjectType.RightHand);

            controllers.Add(_rightHandControllerTransformTracker);

            if (_leftHandControllerTransformTracker == null)
            {
                _leftHandControllerTransformTracker = Instantiate(_controllerTransformTrackerPrefab);
            }

            _leftHandControllerTransformTracker.InitialiseController(ControllerHandedness.Left,
                GestureManager.Instance.SecondaryControllerGestureHandler.HandIdleTransformLocation,
                TrackedObjectType.LeftHand);
            controllers.Add(_leftHandControllerTransformTracker);

            return controllers;
        }

        #endregion // Events/Delegates

        #region Video

        /// <summary>
        /// Set by StartRecordingVideoCapture. Its object is destroyed on save, on layout unload or
        /// on a recording error; the field itself is not cleared.
        /// </summary>
        private VideoCaptureManager _currentVideoCaptureManager;
        public VideoCaptureManager CurrentVideoCaptureManager
        {
            get => _currentVideoCaptureManager;
            set => _currentVideoCaptureManager = value;
        }


        /// <summary>
        /// Unsubscribes first, so the handler runs at most once per subscription made in
        /// StartRecordingVideoCapture.
        /// </summary>
        public void DestroyCurrentVideoCaptureManager()
        {
            ProductionLayoutManager.Instance.LayoutUnloadAction -= DestroyCurrentVideoCaptureManager;
            if (_currentVideoCaptureManager != null)
                Destroy(_currentVideoCaptureManager.gameObject);
        }

        #endregion // Video


        #region Component Manipulation Analysis


        /// <summary>
        /// Shows the CMA start-recording interface and marks this manager as driving the CMA
        /// recording.
        /// </summary>
        public void RequestCMAPathAnalysis()
        {
            _pathPanel.DisplayStartRecordingInterfaceForCMAMode();

            SetManagingCMARecordingState(true);
        }

        /// <summary>
        /// Tells the CMA manager the user left before recording, and drops the managing flag.
        /// </summary>
        public void BackFromCMAStartRecordingRequested()
        {
            _cmaManager.UserBackedOutOfPathAnalysisStartRecording();

            SetManagingCMARecordingState(false);
        }

        /// <summary>
        /// Returns the panel to the CMA interface before notifying the CMA manager, then drops the
        /// managing flag.
        /// </summary>
        public void BackFromCompletedCMARecording()
        {
            _pathPanel.DisplayCMAInterface();

            _cmaManager.UserBackedOutFromCompletedCMARecording();

            SetManagingCMARecordingState(false);
        }


        private void SetManagingCMARecordingState(bool isManagingCMARecording)
        {
            _currentlyManagingCMARecording = isManagingCMARecording;
        }


        /// <summary>
        /// Stops the recording only when all three hold: the CMA state reports success, this
        /// manager is driving the CMA recording, and the CMA manager asks for recordings to end on
        /// completion. With a video pending, the capture is stopped after a short delay.
        /// </summary>
        public void OnCurrentCMAStateChanged(CMAState newState)
        {
            if (newState == CMAState.ManipulationSuccessfullyComplete && _currentlyManagingCMARecording && _cmaManager.EndPathAnalysisRecordingOnCMACompletion)
            {
                if(CaptureVideoNextRecording)
                {
                    StartCoroutine(StopRecordingAfterDelay());
                }
                else
                {
                    StopRecorderGroup();
                }
            }
        }

        /// <summary>
        /// Stops the recorder group, waits PATH_RECORDING_VIDEO_DELAY seconds (0.175), then stops
        /// the capture, so the video runs slightly past the recording's end.
        /// </summary>
        private IEnumerator StopRecordingAfterDelay()
        {
            StopRecorderGroup();
            yield return new WaitForSeconds(PATH_RECORDING_VIDEO_DELAY);
            CurrentVideoCaptureManager.StopRecordingVideo();
        }

        #endregion // Component Manipulation Analysis
        #region Handlers
        public void DisplayPathAnalysisDefinitionOverview(PathAnalysisDefinition definition, bool postRecordingVideo)
        {
            _pathPanel.DisplayPathAnalysisOverview(definition, postRecordingVideo);
        }

        public void DisplayMultiplePathAnalysisDefinitionsOverview(List<PathAnalysisDefinition> definitions)
        {
            _pathPanel.DisplayMultiplePathAnalysisOverviews(definitions);
        }

        /// <summary>
        /// A pending definition is simply dropped, since it was never in the layout. A loaded one
        /// is marked by GUID and filtered out when the definitions are merged.
        /// </summary>
        public void DeletePathAnalysisDefinition(PathAnalysisDefinition definition)
        {
            // If we are needing to delete a path definition that hasn't been saved to the layout yet, don't add it to the deletion list, as it won't be needed
            if (_newPathAnalysisDefsToSave.Contains(definition))
            {
                Debug.LogWarning("Definition with name " + definition.Name + " found in newPathAnalysisDefsToSave, removing");
                _newPathAnalysisDefsToSave.Remove(definition);
            }
            else
            {
                _layoutInitialPathAnalysisGuidsToDelete.Add(definition.GUID);
            }
        }

        /// <summary>Called when the InteractionMenuManager's InteractionMenuMode (i.e whether we're in Layouts or Operator mode) is changed</summary>
        private void OnMenuModeChanged(InteractionMenuMode newMenuMode)
        {
            // Mode changes before Initialise finishes are ignored. This includes the call made
            // from inside Initialise.
            if (!_hasInitialised)
            {
                return;
            }

            // The panel is available in single-user layouts and in both multi-user views. Every
            // other mode makes it unavailable, and the licence is then required on top.
            bool isAvailable = false;

            //Depending on our new MenuMode determine whether the current Panel should be available
            switch (newMenuMode)
            {
                case InteractionMenuMode.SingleUserLayouts:
                    isAvailable = true;
                    break;
                case InteractionMenuMode.MultiUserOperatorView:
                case InteractionMenuMode.MultiUserSupervisorView:
                    isAvailable = true;
                    break;
                default:
                    isAvailable = false;
                    break;
            }

            _pathPanel.SetPanelIsAvailable(isAvailable && _tmLicenseManager.TimeAndMotionLicenseAvailable);
        }

        #endregion // Handlers

        #region Definitions

        /// <summary>
        /// Keeps the caller's list object itself, so later changes to that list affect this
        /// manager. Each definition is initialised from its XML data.
        /// </summary>
        public void SetInitialPathAnalysisDefinitions(List<PathAnalysisDefinition> originalDefinitions)
        {

            Debug.LogWarning($"Loaded Layout contained some Path Analysis Definition data, PathAnalysisManager is storing a reference to these objects");
            _layoutInitialPathAnalysisDefs = originalDefinitions;


            foreach (PathAnalysisDefinition pad in _layoutInitialPathAnalysisDefs)
            {
                pad.InitialiseFromXML();
            }
        }

        /// <summary>
        /// Clears the post-recording flag, gives an empty GUID a new one, and stamps the UTC time
        /// and device platform. If a capture exists, its file is attached as a PathVideo and the
        /// capture object is destroyed. The definition is then queued, and the async merge uploads
        /// the video bytes.
        /// </summary>
        public void SavePathAnalysisDefinitionToLayout(PathAnalysisDefinition definition, Action onComplete)
        {
            _isCapturingPostRecordingVideo = false;

            // Ensure that new definitions are given an ID
            if (definition.GUID == Guid.Empty)
            {
                definition.GUID = Guid.NewGuid();
                Debug.LogWarning("Generated new GUID for Path Analysis definition - " + definition.GUID.ToString());
            }

            definition.LastModifiedTimeUTC = DateTime.UtcNow;
            definition.RecordingPlatform = BaseDeviceManager.Instance.CurrentDevicePlatform;

            // If a video has been recorded and should be linked with this definition
            if (_currentVideoCaptureManager != null)
            {
                // Reads the whole recorded file into memory. The bytes stay on the PathVideo until
                // the upload replaces them with a GUID.
                var pathVideoFileBytes = ReadAllBytes(_currentVideoRecordingFilePath);
                var pathVideo = new PathVideo();
                pathVideo.VideoResolution       = new Vector2Int(_currentVideoCaptureManager.RecordingWidth, _currentVideoCaptureManager.RecordingHeight);
                pathVideo.Type                  = _nextRecordingVideoType;
                pathVideo.VideoBytes            = pathVideoFileBytes;
                List<string> currentPVideoNames = new List<string>();
                if (definition.PathVideos != null)
                    currentPVideoNames = (from o in definition.PathVideos where o.Name != DEFAULT_PATH_VIDEO_HEAD_VIEW_NAME select o.Name).ToList();

                if (pathVideo.Type == PathVideoType.HeadView)
                {
                    pathVideo.Name                  = DEFAULT_PATH_VIDEO_HEAD_VIEW_NAME;
                }
                else
                {
                    pathVideo.Name                  = DEFAULT_PATH_VIDEO_EXTERNAL_VIEW_NAME.GetNextAvailableName(currentPVideoNames);
                }

                if (pathVideo.Type == PathVideoType.ExternalView)
                {
                    // Only external view videos store a camera position. For head view videos it
                    // is left unset.
                    pathVideo.ExternalViewPosition  = _currentAlternativeViewCamera.transform.position;
                }
                if (definition.PathVideos != null)
                {
                    definition.PathVideos.Add(pathVideo);
                }
                else
                {
                    definition.PathVideos = new List<PathVideo>();
                    definition.PathVideos.Add(pathVideo);
                }

                Destroy(_currentVideoCaptureManager.gameObject);
            }

            // Ensure that the newPathAnalysisDefsToSave list exists
            if (_newPathAnalysisDefsToSave == null)
                _newPathAnalysisDefsToSave = new List<PathAnalysisDefinition>();

            // Saving the same definition twice queues it twice. The GUID-keyed merge collapses the
            // repeats into one entry.
            _newPathAnalysisDefsToSave.Add(definition);
            // The merged list is discarded; the call is made for its uploads. ContinueWith runs
            // onComplete on the Unity context even when the task faults.
            GetDefinitionsToSaveToLayoutAsync().ContinueWith(t => onComplete?.Invoke(), TaskScheduler.FromCurrentSynchronizationContext()); // Call this to upload videos if needed
        }

        /// <summary>
        /// Downloads the specified PathVideo from the server's storage account to its local cache file path.
        /// </summary>
        public          IEnumerator             DownloadPathVideo(PathVideo pathVideo)
        {
            // WaitUntil checks the download task every frame. A failed download still completes
            // the wait.
            var downloadMediaTask = WebClientManager.Instance.DownloadNonProcMediaAsync(pathVideo.PathVideoGUID, GetFilePathForPathVideo(pathVideo));
            yield return new WaitUntil(() => downloadMediaTask.IsCompleted);
        }

        public List<PathAnalysisDefinition> GetInstanceDefinitionsToList()
        {
            // Uses the synchronous merge, so no videos are uploaded.
            return GetDefinitionsToSaveToLayout();
        }


        /* This takes the _layoutInitialPathAnalysisDefs, removes all deleted objects, and then adds all of the newPathAnalysisDefsToSave to the list */
        [Obsolete]
        public List<PathAnalysisDefinition> GetDefinitionsToSaveToLayout()
        {
            // Loaded definitions not marked for deletion come first. A pending definition with the
            // same GUID replaces the loaded one. Loaded GUIDs must be distinct, because
            // Dictionary.Add throws on a repeat.
            var definitionsToSave = new Dictionary<Guid, PathAnalysisDefinition>();

            foreach(var pad in _layoutInitialPathAnalysisDefs)
            {
                if(_layoutInitialPathAnalysisGuidsToDelete.Contains(pad.GUID))
                {
                    Debug.LogWarning($"Skipping path analysis def with name {pad.Name}, as it has been marked for deletion");
                    continue;
                }
                definitionsToSave.Add(pad.GUID, pad);
            }

            foreach(var newdef in _newPathAnalysisDefsToSave)
            {
                // Pending video bytes are not uploaded here: GetDefinitionsToSaveToLayoutAsync
                // uploads them when a definition or the layout is saved.

                if (definitionsToSave.ContainsKey(newdef.GUID))
                {
                    definitionsToSave[newdef.GUID] = newdef;
                }
                else
                {
                    definitionsToSave.Add(newdef.GUID, newdef);
                }
            }

            return definitionsToSave.Values.ToList();
        }

        /// <summary>
        /// Performs the same merge as GetDefinitionsToSaveToLayout, but first uploads every pending
        /// video that still holds bytes. The uploads run one at a time.
        /// </summary>
        public async Task<List<PathAnalysisDefinition>> GetDefinitionsToSaveToLayoutAsync()
        {
            var definitionsToSave = new Dictionary<Guid, PathAnalysisDefinition>();

            foreach (var pad in _layoutInitialPathAnalysisDefs)
            {
                if (_layoutInitialPathAnalysisGuidsToDelete.Contains(pad.GUID))
                {
                    Debug.LogWarning($"Skipping path analysis def with name {pad.Name}, as it has been marked for deletion");
                    continue;
                }
                definitionsToSave.Add(pad.GUID, pad);
            }

            foreach (var newdef in _newPathAnalysisDefsToSave)
            {
                // If there are some PathVideos, upload their bytes
                if(newdef.PathVideos != null && newdef.PathVideos.Count > 0)
                {
                    var pvids = newdef.PathVideos;
                    // The loop runs over a copy, so removing a failed video from PathVideos does
                    // not disturb it.
                    foreach (var pathVideo in pvids.ToList())
                    {
                        // If this pathvideo doesn't have its bytes attached (it's already online)
                        if(pathVideo.VideoBytes == null)
                        {
                            continue;
                        }

                        // check file size is valid, raise error and remove video if not
                        (var pathVideoGUID, var error) = await WebClientManager.Instance.ExportNonProcMediaAsync(pathVideo.VideoBytes, "PathAnalysisVideo");
                        if (String.IsNullOrEmpty(error) == false)
                        {
                            InteractionMenuManager.Instance.ErrorDisplayInterface.ShowError("Video Upload Error", "Error occurred while trying to upload video: " + error, true);
                            newdef.PathVideos.Remove(pathVideo);
                            continue;
                        }

                        // if no error, convert bytes back into GUID
                        pathVideo.PathVideoGUID = pathVideoGUID;
                        // Swapping the bytes for the returned GUID means later merges skip this
                        // video instead of uploading it again.
                        pathVideo.VideoBytes = null;
                    }
                }

                if (definitionsToSave.ContainsKey(newdef.GUID))
                {
                    definitionsToSave[newdef.GUID] = newdef;
                }
                else
                {
                    definitionsToSave.Add(newdef.GUID, newdef);
                }
            }

            return definitionsToSave.Values.ToList();
        }

        /// <summary>
        /// Fills in only nodes whose GlobalPosition is exactly zero. Component paths pass their
        /// linked component so its offset is removed. The same list is returned, modified in place.
        /// </summary>
        public List<PathAnalysisDefinition> EnsureDefinitionsContainGlobalPositions(List<PathAnalysisDefinition> definitions)
        {
            foreach (var def in definitions)
            {
                foreach (var path in def.Paths)
                {
                    var tType = path.TrackedObjectType;
                    foreach (var node in path.Nodes)
                    {
                        if (node.GlobalPosition == Vector3.zero)
                        {
                            if (tType == TrackedObjectType.Component)
                            {
                                node.GlobalPosition = GetGlobalPositionForPathNode(node.Position, path.LinkedComponentInstance);
                            }
                            else
                            {
                                node.GlobalPosition = GetGlobalPositionForPathNode(node.Position);
                            }
                        }
                    }
                }
            }

            return definitions;
        }

        /// <summary>
        /// Reverses the node's offsets. For a component, its first child's local position is
        /// subtracted, then the scenery offset, and the result is divided by the CAD unit scale.
        /// Example: node (12,0,4), child offset (2,0,0), scenery (0,0,4), scale 2 gives (5,0,0). A
        /// component needs at least one child.
        /// </summary>
        private Vector3 GetGlobalPositionForPathNode(Vector3 PANodePos, ComponentInstance comp = null)
        {
            if (comp != null)
            {
                Vector3 compOffsetFromGlbPos = comp.transform.GetChild(0).localPosition;
                PANodePos -= compOffsetFromGlbPos;
            }
            var sceneryOffset = BaseComponentManagerBase.Instance.SceneryOffset;
            PANodePos -= sceneryOffset;
            PANodePos /= ApplicationManager.Instance.CurrentBaseCADFile.UnitScale;

            return PANodePos;
        }

        public async Task NotifyLayoutSaveCompletedAsync()
        {
            // The merged result becomes the new loaded list, with any remaining pending videos
            // uploaded. The pending and deletion lists are then replaced, so HasUnsavedChanges
            // becomes false.
            _layoutInitialPathAnalysisDefs = await GetDefinitionsToSaveToLayoutAsync();
            _newPathAnalysisDefsToSave = new List<PathAnalysisDefinition>();
            _layoutInitialPathAnalysisGuidsToDelete = new List<Guid>();

            // Notify any other interested parties
            LayoutSaveCompleted?.Invoke();
        }

        /// <summary>
        /// Membership in the loaded list, as tested by List.Contains. A pending definition reports
        /// false until the layout save completes.
        /// </summary>
        public bool CheckDefinitionIsSavedToLayout(PathAnalysisDefinition definition)
        {
            return _layoutInitialPathAnalysisDefs.Contains(definition);
        }

        /// <summary>
        /// Compares names ignoring case through ToLower, against loaded and pending definitions
        /// minus deletions. A null or empty name becomes "", so it clashes only with an empty-named
        /// definition.
        /// </summary>
        public bool CheckNewInstanceNameIsUnique(string newInstanceName)
        {
            if (!string.IsNullOrEmpty(newInstanceName))
            {
                newInstanceName = newInstanceName.ToLower();
            }
            else
            {
                newInstanceName = "";
            }

            // This covers saved and pending definitions without uploading any videos.
            var allDefs = GetDefinitionsToSaveToLayout();
            foreach (var pad in allDefs)
            {
                if (newInstanceName == pad.Name.ToLower())
                {
                    return false;
                }
            }
            return true;
        }

        #endregion // Definitions

        #region CMA Interactions

        /// <summary>
        /// Entering CMA mode switches the panel to its CMA override. Leaving it also drops the
        /// CMA-recording flag.
        /// </summary>
        private void OnCMAModeStatusChanged(bool inCMAMode)
        {
            if (inCMAMode)
            {
                _pathPanel.EnterCMAOverrideMode();
            }
            else
            {
                SetManagingCMARecordingState(false);
                _pathPanel.ExitCMAOverrideMode();
            }
        }
        #endregion //CMA Events

        #region OrthogonalAnimation Interaction

        /// <summary>
        /// Mirrors the orthogonal animation mode onto the panel.
        /// </summary>
        private void OnOrthogonalAnimationModeStatusChanged(bool inOrthogAnimMode)
        {
            if (inOrthogAnimMode)
            {
                _pathPanel.EnterOrthogonalAnimationMode();
            }
            else
            {
                _pathPanel.ExitOrthogonalAnimationMode();
            }
        }
        #endregion //OrthogonalAnimation Events
        #region Misc

        /// <summary>
        /// Example: 2 recordings and 1 deletion give "2 unsaved Path Analysis recordings and 1
        /// unsaved Path Analysis deletion". With nothing unsaved, the result is an empty string.
        /// </summary>
        public string GetUnsavedContentString()
        {
            var unsavedStringBuilder = new StringBuilder();
            int unsavedNewRecordings = UnsavedPathRecordingsCount;
            int unsavedDeletions = UnsavedDeletionsCount;
            if (unsavedNewRecordings > 0)
            {
                var pluralisedText = unsavedNewRecordings == 1 ? "" : "s";
                var unsavedPathRecordingsText = $"{unsavedNewRecordings} unsaved Path Analysis recording{pluralisedText}";
                unsavedStringBuilder.Append(unsavedPathRecordingsText);
            }
            if (unsavedDeletions > 0)
            {
                var pluralisedText = unsavedDeletions == 1 ? "" : "s";
                var unsavedPathDeletionsText = $"{unsavedDeletions} unsaved Path Analysis deletion{pluralisedText}";
                if (unsavedStringBuilder.Length > 0)
                {
                    unsavedStringBuilder.Append(" and ");
                }
                unsavedStringBuilder.Append(unsavedPathDeletionsText);
            }
            return unsavedStringBuilder.ToString();
        }

        #endregion // Misc

        /// <summary>
        /// Only the host-to-non-host transition discards the current recorder group and the unsaved
        /// new recordings; pending deletions are kept. HostStatusChanged fires on every call, even
        /// when the value has not changed.
        /// </summary>
        private void OnPresenterStateChanged(bool isHost)
        {
            if (_isHost && !isHost)
            {
                _recordingManager.ClearCurrentRecorderGroup();

                ClearUnsavedRecordings();
            }

            _isHost = isHost;
            HostStatusChanged?.Invoke(isHost);

            if (isHost)
            {
                _changeHostUnsavedRecordingsWarningHasShown = false;
            }
        }

        /// <summary>
        /// Logs on every call, but shows the dialog only until it has been acknowledged once. The
        /// acknowledgement callback sets the flag.
        /// </summary>
        public void ShowChangeHostUnsavedRecordingsWarning()
        {
            Debug.LogError("Change Host Requested, but there are unsaved path analysis recordings");
            if (!_changeHostUnsavedRecordingsWarningHasShown)
            {
                _pathPanel.DisplayUnsavedContentWarning(() =>
                {
                    _changeHostUnsavedRecordingsWarningHasShown = true;
                });
            }
        }

        public enum ManipulationSelectionMode
        {
            LaserGrab = 0,
            ProximityGrab = 1,
            ManipulationBox = 2,
        }

        /// <summary>
        /// The value stored on each PathVideo. HeadView uses the user's camera or a ghost head
        /// camera, and ExternalView uses the alternative view camera.
        /// </summary>
        public enum PathVideoType
        {
            HeadView = 0,
            ExternalView = 1,
        }
    }
}
