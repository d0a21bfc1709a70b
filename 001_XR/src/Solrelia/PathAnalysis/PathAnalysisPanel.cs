/*
 * Runs the path-analysis menu panel. A single interface-state value decides which page GameObject
 * is active, what the title says and whether the back button shows, and back presses are routed by
 * a switch on that same state. Initialise wires the panel to the path-analysis and recording
 * managers and to the layout's events, then opens mode selection; recording start and stop events
 * later move the panel to the in-progress, completed or start pages. A second part keeps the
 * panel's manipulation dropdown (laser, proximity, two-handed and box toggles) in step with the
 * layout's global grab toggles, mostly through ChangeGrabSelectionMode. Recording and reviewing
 * are both gated behind a licence check.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using XR.ProductionLayout;
using XR.UI;
using XR.ProductionLayout.ComponentManipulationAnalysis;
using XR.General;
using XR.External;
using Solrelia.OpenXR;
using Solrelia.PathAnalysis.OrthogonalAnimation;
using PathAnalysisOrthogAnimModeInterface = Solrelia.PathAnalysis.OrthogonalAnimation.PathAnalysisOrthogAnimModeInterface;
using PathAnalysisOrthogAnimControlInterface = Solrelia.PathAnalysis.OrthogonalAnimation.PathAnalysisOrthogAnimControlInterface;
using Solrelia.PathAnalysis.UI;

namespace Solrelia.PathAnalysis
{
    /// <summary>
    /// Builds on BasePanelBehaviour: it calls InitialisePanel once, overrides DestroyPanel to
    /// detach layout events, and reacts to interaction-menu override changes.
    /// </summary>
    public class PathAnalysisPanel : BasePanelBehaviour
    {
        [Header("Path Analysis Specific Fields")]

        [SerializeField]
        private TextMeshProUGUI _pageTitleText = default;
        [SerializeField]
        private GameObject _pageBackButton = default;

        [Header("Select Mode Page")]
        [SerializeField]
        private GameObject _selectModePage = default;
        /// <summary>
        /// Each panel is shown while the local user is not host and hidden once they become host; a
        /// null array is skipped.
        /// </summary>
        [SerializeField]
        private GameObject[] _notHostBlockingPanels = default;
        /// <summary>
        /// This button and the next two are interactable only while the local user is host, as set
        /// in OnHostStatusChanged.
        /// </summary>
        [SerializeField]
        private ButtonBehaviour _recordNewButton = default;
        [SerializeField]
        private ButtonBehaviour _recordCMAButton = default;
        [SerializeField]
        private ButtonBehaviour _componentAnimationsButton = default;

        [Header("UI Pages")]
        [SerializeField]
        private PathAnalysisPageStartRecording _startRecordingPage = default;
        [SerializeField]
        private PathAnalysisPageMonitorRecording _recordingInProgressPage = default;
        [SerializeField]
        private PathAnalysisInstanceSelection _instanceSelectionPage = default;
        [SerializeField]
        private PathAnalysisOverviewInterface _pathOverviewPage = default;
        [SerializeField]
        private PathAnalysisCMAModeInterface _cmaPage = default;
        [SerializeField]
        private PathAnalysisOrthogAnimModeInterface _orthogAnimPage = default;
        [SerializeField]
        private PathAnalysisOrthogAnimControlInterface _orthogControlPage = default;

        [Header("Overlay Panels")]
        [SerializeField]
        private QuestionDialogViewModel _questionDialog = default;
        /// <summary>
        /// Used only by DisplayUnsavedContentWarning, separate from the general question dialog
        /// that other code reads through QuestionDialog.
        /// </summary>
        [SerializeField]
        private QuestionDialogViewModel _unsavedRecordingsWarningQDVM = default;
        [SerializeField]
        private MessagePanelViewModel _messagePanel = default;
        [SerializeField]
        private ProgressPanelViewModel _progressPanel = default;
        [SerializeField]
        private ErrorPanelViewModel _errorPanel = default;
        /// <summary>
        /// Shown exactly while the layout is in tabletop mode, following OnTabletopModeChanged.
        /// </summary>
        [SerializeField]
        private GameObject _inTableTopModeBlockingPanel = default;
        /// <summary>
        /// Shown on the recording-in-progress page only when at least one orthogonal animation is
        /// active at the moment that page opens.
        /// </summary>
        [SerializeField]
        private GameObject _animationsViewButton = default;
        /// <summary>
        /// Shown, hidden and updated only through the three SetCurrentlyRecordingVideoBlockingPanel
        /// methods.
        /// </summary>
        [SerializeField]
        private PathAnalysisVideoRecordingBlockingPanel _currentlyRecordingVideoBlockingPanel = default;
        [SerializeField]
        private PathAnalysisPageVideoOptions _videoOptionsPanel = default;
        [SerializeField]
        private PathAnalysisColorPickerPanel _colorPickerPanel = default;

        [Header("Manipulation Mode Toggles")]
        [SerializeField]
        private Toggle _manipulationModeToggle = default;
        [SerializeField]
        private Image _manipulationModeImage = default;
        [SerializeField]
        private TextMeshProUGUI _manipulationModeText = default;
        [SerializeField]
        private Sprite _laserGrabModeSprite = default;
        [SerializeField]
        private Sprite _proximityGrabModeSprite = default;
        /// <summary>
        /// Used as the main icon in box mode, while grab modes take their icon from the layout's
        /// GetSpriteForGrabMode.
        /// </summary>
        [SerializeField]
        private Sprite _manipulationBoxModeSprite = default;
        [SerializeField]
        private Toggle _laserGrabModeToggle = default;
        [SerializeField]
        private Toggle _proximityGrabModeToggle = default;
        /// <summary>
        /// Usually set silently here so that it mirrors the layout's two-handed toggle without
        /// raising its own callback.
        /// </summary>
        [SerializeField]
        private Toggle _twoHandedGrabModeToggle = default;
        [SerializeField]
        private Image _twoHandedGrabModeImage = default;
        [SerializeField]
        private Toggle _manipulationBoxModeToggle = default;

        [Header("Manipulation Dropdown Backings")]
        [SerializeField]
        private RectTransform _manipulationDropdownBackingImageRectTransform = default;
        [SerializeField]
        private RectTransform _manipulationDropdownSelectableBackingRectTransform = default;

        /// <summary>
        /// Starts as Undefined so the first SetInterfaceState call does not treat the panel as
        /// leaving an overview and call ExitOverview.
        /// </summary>
        private InterfaceState _currentInterfaceState = InterfaceState.Undefined;

        private PathAnalysisManager _manager;
        private PathRecordingManager _recordingManager;
        private LayoutBehaviour _layoutBehaviour;
        /// <summary>
        /// Last chosen manipulation mode; it survives the main toggle being switched off so that
        /// switching it on again restores the same mode.
        /// </summary>
        private PathAnalysisManager.ManipulationSelectionMode _currentlySelectedManipulationMode;

        /// <summary>
        /// Makes Initialise act only on its first call; repeated calls do not subscribe events
        /// twice.
        /// </summary>
        private bool _hasInitialised = false;
        /// <summary>
        /// Height given to both dropdown backings when the box toggle is hidden; only the y size
        /// changes, the widths are kept.
        /// </summary>
        private const int MANIPULATION_DRODPDOWN_EXCLUDING_MANIP_BOX_HEIGHT = 265;

        #region Accessors

        public InterfaceState CurrentInterfaceState
        {
            get { return _currentInterfaceState; }
        }

        public QuestionDialogViewModel QuestionDialog
        {
            get { return _questionDialog; }
        }

        public MessagePanelViewModel MessagePanel
        {
            get { return _messagePanel; }
        }

        public ProgressPanelViewModel ProgressPanel
        {
            get { return _progressPanel; }
        }

        public ErrorPanelViewModel ErrorPanel
        {
            get { return _errorPanel; }
        }

        public PathAnalysisCMAModeInterface CMAPage
        {
            get { return _cmaPage; }
        }

        public PathAnalysisOverviewInterface OverviewPage
        {
            get { return _pathOverviewPage; }
        }

        public PathAnalysisPageVideoOptions VideoOptionsPanel
        {
            get { return _videoOptionsPanel; }
        }

        public PathAnalysisColorPickerPanel ColorPickerPanel
        {
            get { return _colorPickerPanel; }
        }

        #endregion // Accessors

        /// <summary>
        /// Order matters here: the managers are stored before OnHostStatusChanged runs, because a
        /// non-host start calls DisplayModeSelection, which reaches SetInterfaceState and reads
        /// _manager and the pages.
        /// </summary>
        public void Initialise(PathAnalysisManager pathAnalysisManager, PathRecordingManager recordingManager)
        {
            if (!_hasInitialised)
            {
                InitialisePanel();

                _manager = pathAnalysisManager;
                _recordingManager = recordingManager;

                // Cached from the singleton; DestroyPanel checks this field for null, so a panel
                // never initialised skips unsubscribing.
                _layoutBehaviour = LayoutBehaviour.Instance;

                _recordingManager.RecorderGroupStarted += OnRecordingGroupStarted;
                _recordingManager.RecorderGroupStopped += OnRecordingGroupStopped;
                // Called once by hand before subscribing, so the buttons and blocking panels match
                // the current host status rather than waiting for the next change.
                OnHostStatusChanged(_manager.IsHost);
                _manager.HostStatusChanged += OnHostStatusChanged;
                _manager.LayoutSaveCompleted += OnLayoutSaveCompleted;
                _layoutBehaviour.OnTabletopModeChanged += OnTabletopModeChanged;

                _layoutBehaviour.OnGrabTogglePressed += OnGrabToggled;
                _layoutBehaviour.OnGrabModeLaserManipulationTogglePressed += LaserGrabSelectionMode;
                _layoutBehaviour.OnGrabModeProximityManipulationTogglePressed += ProximityGrabSelectionMode;
                _layoutBehaviour.OnGrabModeTwoHandedTogglePressed += TwoHandedGrabSelectionMode;
                _layoutBehaviour.OnManipulationBoxTogglePressed += ManipulationBoxSelectionMode;

                // Reads the box preference once; a later change to the preference does not resize
                // the dropdown again.
                SetupManipulationToggleDropdown();

                // The event only reports changes, so the current tabletop state is applied
                // directly once here.
                OnTabletopModeChanged(_layoutBehaviour.IsTableTop);

                // Initialise pages
                _startRecordingPage.Initialise();
                _recordingInProgressPage.Initialise();
                _instanceSelectionPage.Initialise();
                _pathOverviewPage.Initialise();
                _videoOptionsPanel.Initialise();

                // Runs after the pages are initialised because SetInterfaceState activates them
                // and may call into the overview page.
                DisplayModeSelection();

                // Sets the dropdown toggles silently from the stored grab mode, so no layout
                // toggle events fire during start-up.
                InitialisePreviousGrabMode(ApplicationManager.Instance.PreviousGrabMode);

                // Set last, so the guard at the top only closes once every subscription and page
                // setup above has run.
                _hasInitialised = true;
            }
        }

        /// <summary>
        /// Detaches only the layout events; the layout is a singleton that outlives this panel, so
        /// leaving them attached would keep calling into a destroyed panel.
        /// </summary>
        public override void DestroyPanel()
        {
            if (_layoutBehaviour != null)
            {
                _layoutBehaviour.OnTabletopModeChanged -= OnTabletopModeChanged;
                _layoutBehaviour.OnGrabTogglePressed -= OnGrabToggled;
                _layoutBehaviour.OnGrabModeLaserManipulationTogglePressed -= LaserGrabSelectionMode;
                _layoutBehaviour.OnGrabModeProximityManipulationTogglePressed -= ProximityGrabSelectionMode;
                _layoutBehaviour.OnGrabModeTwoHandedTogglePressed -= TwoHandedGrabSelectionMode;
                _layoutBehaviour.OnManipulationBoxTogglePressed -= ManipulationBoxSelectionMode;
            }

            // Base teardown runs after the handlers are detached.
            base.DestroyPanel();
        }

        private void DisplayModeSelection()
        {
            SetInterfaceState(InterfaceState.SelectMode);
        }

        /// <summary>
        /// Used when a recording is cancelled; it lets the start page choose its own view, unlike
        /// DisplayStartRecordingInterface, which forces the default view.
        /// </summary>
        private void DisplayCorrectStartRecordingInterface()
        {
            // The state is set first so the page GameObject is active before it is configured.
            SetInterfaceState(InterfaceState.StartRecording);
            _startRecordingPage.DisplayCorrectInterface();
        }

        public void DisplayStartRecordingInterface()
        {
            SetInterfaceState(InterfaceState.StartRecording);
            _startRecordingPage.DisplayDefault();
        }

        /// <summary>
        /// Same page as DisplayStartRecordingInterface, but set up through DisplayWithLinkedCMA for
        /// a recording tied to component motion analysis.
        /// </summary>
        public void DisplayStartRecordingInterfaceForCMAMode()
        {
            SetInterfaceState(InterfaceState.StartRecording);
            _startRecordingPage.DisplayWithLinkedCMA();
        }

        private void DisplayRecordingInProgressInterface(PathRecorderGroup recorderGroup)
        {
            SetInterfaceState(InterfaceState.RecordingInProgress);
            // Tells the monitor page whether this recording belongs to a CMA session, read from
            // the manager at this moment.
            _recordingInProgressPage.MonitorRecorderGroup(recorderGroup, _manager.CurrentlyManagingCMARecording);

            List<OrthogonalAnimationComponent> orthogonalAnimations = OrthogonalAnimationManager.Instance.ActiveOrthogonalAnimations;

            // Null and an empty list both hide the button; for example, two active animations show
            // it.
            _animationsViewButton.SetActive(orthogonalAnimations != null && orthogonalAnimations.Count > 0);
        }

        /// <summary>
        /// Called when a recorder group stops without being cancelled; while a video capture is
        /// still recording it returns at once and leaves the current page unchanged.
        /// </summary>
        public void DisplayRecordingCompletedInterface(PathRecorderGroup recorderGroup)
        {
            bool recordingVideo = _manager.CurrentVideoCaptureManager != null;
            if (recordingVideo && _manager.CurrentVideoCaptureManager.IsRecording)
            {
                return;
            }

            // A null group also leaves the state unchanged, so the panel stays on whatever page it
            // was showing.
            if (recorderGroup != null)
            {
                SetInterfaceState(InterfaceState.RecordingCompleted);
                _pathOverviewPage.DisplayCompletedRecording(recorderGroup);
            }
        }

        /// <summary>
        /// Rebuilds the list from the manager on every call, which is why OnLayoutSaveCompleted
        /// calls it again to refresh the list.
        /// </summary>
        private void DisplayInstanceSelection()
        {
            SetInterfaceState(InterfaceState.SelectPathAnalysisInstance);
            _instanceSelectionPage.DisplayInstanceSelection(_manager.GetInstanceDefinitionsToList(), false);
        }

        /// <summary>
        /// The flag is handed on to the overview page, which decides how to display a path reached
        /// after a post-recording video.
        /// </summary>
        public void DisplayPathAnalysisOverview(PathAnalysisDefinition pathDefinition, bool postRecordingVideo)
        {
            SetInterfaceState(InterfaceState.PathOverview);
            _pathOverviewPage.DisplayPathAnalysisInstance(pathDefinition, postRecordingVideo);
        }

        public void DisplayMultiplePathAnalysisOverviews(List<PathAnalysisDefinition> pathDefinitions)
        {
            SetInterfaceState(InterfaceState.PathOverview);
            _pathOverviewPage.DisplayMultiplePathAnalysisInstances(pathDefinitions);
        }

        /// <summary>
        /// Returns from an individual PathOverview entry to a previously viewed multiple-path overview
        /// </summary>
        public void ReturnToMultiplePathOverview()
        {
            // The state is set again even when it is already PathOverview; SetInterfaceState then
            // calls ExitOverview before the page returns to its multiple view.
            SetInterfaceState(InterfaceState.PathOverview);
            _pathOverviewPage.ReturnToMultiplePathOverview();
        }

        /// <summary>
        /// The video options panel is an overlay and is not part of the interface state, so page
        /// switches do not hide it.
        /// </summary>
        public void ShowVideoOptionsPanel()
        {
            _videoOptionsPanel.Show();
        }

        public void SetCurrentlyRecordingVideoBlockingPanelActive(bool active)
        {
            _currentlyRecordingVideoBlockingPanel.gameObject.SetActive(active);
        }

        public void SetCurrentlyRecordingVideoBlockingPanelProgress(float progress)
        {
            _currentlyRecordingVideoBlockingPanel.UpdateProgress(progress);
        }

        public void SetCurrentlyRecordingVideoBlockingPanelDuration(double duration)
        {
            _currentlyRecordingVideoBlockingPanel.UpdateDuration(duration);
        }

        /// <summary>
        /// Discards the new recording: it clears the recorder group and destroys any video capture
        /// manager, then returns to the CMA flow through the manager or to mode selection. It is
        /// passed as the callback to the overview page's PageBackRequested prompts.
        /// </summary>
        public void BackFromNewRecordingAction()
        {
            _recordingManager.ClearCurrentRecorderGroup();

            if (_manager.CurrentVideoCaptureManager != null)
            {
                _manager.DestroyCurrentVideoCaptureManager();
            }

            if (_manager.CurrentlyManagingCMARecording)
            {
                _manager.BackFromCompletedCMARecording();
            }
            else
            {
                DisplayModeSelection();
            }
        }

        public void DisplayCMAInterface()
        {
            SetInterfaceState(InterfaceState.CMASetUp);
        }

        public void DisplayOrthogonalAnimationInterface()
        {
            SetInterfaceState(InterfaceState.OrthogAnimSetup);
        }

        /// <summary>
        /// The control page is an overlay switched by its own GameObject, outside the interface
        /// state, so SetInterfaceState never hides it; it is activated before Initialise and
        /// DisplayAnimations run.
        /// </summary>
        public void DisplayOrthogonalControlsInterface()
        {
            _orthogControlPage.gameObject.SetActive(true);
            _orthogControlPage.Initialise();
            _orthogControlPage.DisplayAnimations();
        }

        /// <summary>
        /// The animation manager's component is cleared before the page is hidden.
        /// </summary>
        public void CloseOrthogonalControlsInterface()
        {
            OrthogonalAnimationManager.Instance.ClearComponent();
            _orthogControlPage.gameObject.SetActive(false);
        }

        /// <summary>
        /// Central page switch. Leaving PathOverview or RecordingCompleted always calls
        /// ExitOverview, even when the new state is the same one. The post-recording video flag is
        /// cleared for every state except PathOverview. The manipulation toggle is hidden first and
        /// shown again only by the cases that need it.
        /// </summary>
        public void SetInterfaceState(InterfaceState newInterfaceState)
        {
            // Captured before the field is overwritten; for example, going from RecordingCompleted
            // to SelectMode exits the overview first and then hides its page.
            InterfaceState oldInterfaceState = _currentInterfaceState;
            if (oldInterfaceState == InterfaceState.PathOverview || oldInterfaceState == InterfaceState.RecordingCompleted)
            {
                _pathOverviewPage.ExitOverview();
            }

            if (newInterfaceState != InterfaceState.PathOverview)
            {
                _manager.IsCapturingPostRecordingVideo = false;
            }

            SetGrabModeToggleVisibility(false);

            _currentInterfaceState = newInterfaceState;
            // At most one page is active; the overview page serves both RecordingCompleted and
            // PathOverview, and Undefined or NoHostSelectedPath leave every page hidden.
            _selectModePage.SetActive(newInterfaceState == InterfaceState.SelectMode);
            _instanceSelectionPage.gameObject.SetActive(newInterfaceState == InterfaceState.SelectPathAnalysisInstance);
            _startRecordingPage.gameObject.SetActive(newInterfaceState == InterfaceState.StartRecording);
            _recordingInProgressPage.gameObject.SetActive(newInterfaceState == InterfaceState.RecordingInProgress);
            _pathOverviewPage.gameObject.SetActive(newInterfaceState == InterfaceState.RecordingCompleted || newInterfaceState == InterfaceState.PathOverview);
            _cmaPage.gameObject.SetActive(newInterfaceState == InterfaceState.CMASetUp);
            _orthogAnimPage.gameObject.SetActive(newInterfaceState == InterfaceState.OrthogAnimSetup);

            // The back button is shown by default and hidden only for SelectMode,
            // RecordingInProgress and CMASetUp.
            bool enablePageBackButton = true;
            _pageBackButton.SetActive(true);

            switch (newInterfaceState)
            {
                case InterfaceState.SelectMode:
                    _pageTitleText.text = "Select Mode";
                    enablePageBackButton = false;
                    break;
                case InterfaceState.SelectPathAnalysisInstance:
                    _pageTitleText.text = "Select Instance";

                    // A multi-path overview left over from an earlier review is cleared on
                    // returning to instance selection, so a later single-path back press does not
                    // return to it.
                    if (_pathOverviewPage.CurrentPathAnalysisDefinitions != null)
                    {
                        _pathOverviewPage.ClearMultiplePathOverview();
                    }
                    break;
                case InterfaceState.StartRecording:
                    _pageTitleText.text = "Start Recording";

                    // Deactivate alternative view if toggle is on and alternative view is active
                    if (_startRecordingPage.RecordVideoToggleValue && _videoOptionsPanel.AlternativeViewToggleValue)
                    {
                        _videoOptionsPanel.OnAlternativeViewToggleValueChanged(true);
                    }
                    break;
                case InterfaceState.RecordingInProgress:
                    _pageTitleText.text = "Recording in Progress";
                    enablePageBackButton = false;

                    // Bring back the grab mode toggles so grabbing can start by this point if a CMA recording is being started
                    if (_manager.CurrentlyManagingCMARecording)
                    {
                        // Outside a CMA recording the toggle stays hidden for the rest of this
                        // page.
                        SetGrabModeToggleVisibility(true);
                    }
                    break;
                case InterfaceState.RecordingCompleted:
                    _pageTitleText.text = "Review Recorded Path";

                    // A fresh recording clears any multi-path overview, so the back button on the
                    // completed page does not fall back into an older set of paths.
                    if (_pathOverviewPage.CurrentPathAnalysisDefinitions != null)
                    {
                        _pathOverviewPage.ClearMultiplePathOverview();
                    }
                    break;
                case InterfaceState.PathOverview:
                    _pageTitleText.text = "Path Analysis";

                    break;
                case InterfaceState.CMASetUp:
                    _pageTitleText.text = "Component Motion Analysis";
                    enablePageBackButton = false;

                    // CMA setup is the other state that shows the manipulation toggle, so
                    // components can be grabbed while the analysis is set up.
                    SetGrabModeToggleVisibility(true);
                    break;
                case InterfaceState.OrthogAnimSetup:
                    _pageTitleText.text = "Component Animations";

                    break;

            }
            // Applied once here after the switch has decided the value.
            _pageBackButton.SetActive(enablePageBackButton);
        }

        /// <summary>
        /// Each state decides what back means; SelectMode, NoHostSelectedPath and any other state
        /// do nothing.
        /// </summary>
        public void OnPageBackButtonPressed()
        {
            switch (_currentInterfaceState)
            {
                case InterfaceState.SelectMode:
                    break;
                case InterfaceState.SelectPathAnalysisInstance:
                    DisplayModeSelection();
                    break;
                case InterfaceState.StartRecording:
                    // Clean up after alternative view if it has been selected
                    if (_videoOptionsPanel.CurrentAlternativeViewIndicator != null)
                    {
                        _videoOptionsPanel.CurrentAlternativeViewIndicator.gameObject.SetActive(false);
                    }


                    // In CMA mode the CMA page is shown first and the manager is then told that
                    // the start of the recording was backed out of.
                    if (_manager.CMAModeActive)
                    {
                        DisplayCMAInterface();
                        _manager.BackFromCMAStartRecordingRequested();
                    }
                    else
                    {
                        DisplayModeSelection();
                    }

                    break;
                case InterfaceState.RecordingCompleted:
                    // The overview page asks the question and receives BackFromNewRecordingAction
                    // as the callback that throws the recording away.
                    _pathOverviewPage.PageBackRequested("Do you want this Path Analysis to be saved to this Layout?", BackFromNewRecordingAction);
                    break;
                case InterfaceState.PathOverview:
                    // After a post-recording video, going back asks about keeping the video rather
                    // than moving through the overviews.
                    if (_manager.IsCapturingPostRecordingVideo)
                    {
                        _pathOverviewPage.PageBackRequested("Do you want the newly recorded Video to be saved?", BackFromNewRecordingAction);
                    }
                    else
                    {
                        // If multiple path viewing is active. return to overview, otherwise display instance selection
                        if (_pathOverviewPage.CurrentPathAnalysisDefinitions != null && !_pathOverviewPage.IsInMultiplePathOverview)
                        {
                            ReturnToMultiplePathOverview();
                        }
                        else
                        {
                            DisplayInstanceSelection();
                        }
                    }
                    break;
                case InterfaceState.CMASetUp:
                    // CMA setup hides the shared back button, so this case runs only when the
                    // method is called directly; the CMA page handles it.
                    _cmaPage.PageBackRequested();
                    break;
                case InterfaceState.OrthogAnimSetup:
                    // The orthogonal animation page handles its own back step, such as leaving the
                    // mode.
                    _orthogAnimPage.PageBackPressed();
                    break;
                case InterfaceState.NoHostSelectedPath:
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// The title is overwritten on the next SetInterfaceState call, while a color set through
        /// SetPanelTitleColor is not reset there.
        /// </summary>
        public void SetPanelTitleText(string title)
        {
            _pageTitleText.text = title;
        }

        public void SetPanelTitleColor(Color color)
        {
            _pageTitleText.color = color;
        }

        /// <summary>
        /// Saving only marks the recording for saving with the layout, so the user is told to save
        /// the layout; routing then matches BackFromNewRecordingAction, but the recorder group is
        /// not cleared and the video manager is not destroyed.
        /// </summary>
        public void OnNewRecordingSaved()
        {
            _messagePanel.ShowMessage("Recording Save Requested", "Path Analysis Recordings are saved when their related Layout is saved. Please save the Layout to ensure this recording is retained.");

            if (_manager.CurrentlyManagingCMARecording)
            {
                _manager.BackFromCompletedCMARecording();
            }
            else
            {
                DisplayModeSelection();
            }
        }

        /// <summary>
        /// Warns about unsaved recordings and deletions before a presenter change; the callback is
        /// handed to a dialog that offers only a Yes button.
        /// </summary>
        public void DisplayUnsavedContentWarning(System.Action warningDismissedCallback)
        {
            int pathRecordingCount = _manager.UnsavedPathRecordingsCount;
            int deletionsCount = _manager.UnsavedDeletionsCount;

            // Singular wording only for a total of exactly one: 1 recording and 0 deletions gives
            // "this change is", while 2 and 1 (total 3) or a total of 0 gives "these changes are".
            string singularPluralTextPart = pathRecordingCount + deletionsCount == 1 ? "this change is" : "these changes are"; 
            string warningMessage = "You are attempting to change presenter, but have " + _manager.GetUnsavedContentString() + "\nSave the current Layout to ensure " + singularPluralTextPart + " retained";
            _unsavedRecordingsWarningQDVM.Show(warningMessage, EDialogButtons.Yes, warningDismissedCallback);
        }

        /// <summary>
        /// The CMA page is set to its initial view before the state switch activates it.
        /// </summary>
        public void EnterCMAOverrideMode()
        {
            _cmaPage.DisplayInitialView();
            DisplayCMAInterface();
        }

        /// <summary>
        /// Leaving CMA or orthogonal animation mode always lands on mode selection, whatever page
        /// was showing before.
        /// </summary>
        public void ExitCMAOverrideMode()
        {
            DisplayModeSelection();
        }

        public void EnterOrthogonalAnimationMode()
        {
            // Same order as the CMA entry: the page is reset to its initial view first, then the
            // state switch activates it.
            _orthogAnimPage.DisplayInitialView();
            DisplayOrthogonalAnimationInterface();
        }

        public void ExitOrthogonalAnimationMode()
        {
            DisplayModeSelection();
        }

        #region Ioc Action Events

        /// <summary>
        /// The blocking panel covers the menu only while tabletop mode is on and is removed when it
        /// turns off.
        /// </summary>
        private void OnTabletopModeChanged(bool isTabletopMode)
        {
            _inTableTopModeBlockingPanel.SetActive(isTabletopMode);
        }

        #endregion // Ioc Action Events

        #region Manipulation Selection Toggles
			
	    /// <summary>
	    /// When the preference hides the box toggle, both backing rects are shortened to the fixed
	    /// height so no empty slot is left; when it is shown, the editor sizes stay.
	    /// </summary>
	    private void SetupManipulationToggleDropdown()
	    {
	        bool showManipulationBoxButton = PreferenceManager.Instance.ShowManipulationBox;
	        _manipulationBoxModeToggle.gameObject.SetActive(showManipulationBoxButton);
	        if(!showManipulationBoxButton)
	        {
		        _manipulationDropdownBackingImageRectTransform.sizeDelta = new Vector2(_manipulationDropdownBackingImageRectTransform.sizeDelta.x, MANIPULATION_DRODPDOWN_EXCLUDING_MANIP_BOX_HEIGHT);
                _manipulationDropdownSelectableBackingRectTransform.sizeDelta = new Vector2(_manipulationDropdownSelectableBackingRectTransform.sizeDelta.x, MANIPULATION_DRODPDOWN_EXCLUDING_MANIP_BOX_HEIGHT);
	        }
	    }

        /// <summary>
        /// Shows a progress message and asks the licence manager for a licence; the action runs
        /// only on success, and on failure nothing else happens here, with the progress and error
        /// panels handed over for the manager to use.
        /// </summary>
        public void CheckLicenseBeforeAction(System.Action onLicenseConfirmed)
        {
            _progressPanel.SetMessage("Acquiring Time and Motion License...");
            _manager.TMLicenseManager.TryGetTimeAndMotionLicense((bool successful) =>
            {
                if (successful)
                {
                    onLicenseConfirmed();
                }
            }, _progressPanel, _errorPanel);
        }

        #region Toggle Button Callbacks

        /// <summary>
        /// Opening the recording page and the review list both require a licence first.
        /// </summary>
        public void OnRecordNewPathButtonPressed()
		{
            CheckLicenseBeforeAction(() =>
            {
                DisplayStartRecordingInterface();
            });
        }

        public void OnReviewPathsButtonPressed()
        {
            CheckLicenseBeforeAction(() =>
            {
                DisplayInstanceSelection();
            });
        }

        /// <summary>
        /// Callback for the main submenu component analysis button
        /// </summary>
        public void OnEnterComponentManipulationAnalysisModeButtonPressed()
        {
            // The CMA manager decides whether the mode can be entered; this panel does not change
            // its own state here.
            ComponentManipulationAnalysisManager.Instance.TryEnterCMAMode();
        }

        public void OnEnterOrthogonalAnimationModeButtonPressed()
        {
            OrthogonalAnimationManager.Instance.TryEnterOrthogonalAnimationMode();
        }

		/// <summary>
		/// Controls changing the manipulation toggle between whatever mode is currently selected and no mode
		/// </summary> 
		/// <param name="isOn">Flag on whether to toggle this off or on</param>
		public void OnManipulationButtonPressed(bool isOn)
		{
            // Reapplies the remembered mode with the button state; with isOn false the mode is
            // kept, but all three mode toggles become interactable and the layout grab or box
            // toggle is switched off.
            ChangeGrabSelectionMode(_currentlySelectedManipulationMode, isOn);
		}

        /// <summary>
        /// Mirrors the layout's global grab toggle. When it turns on and the remembered mode is
        /// laser or proximity, only that toggle is ticked silently; otherwise, for example after
        /// box mode, the mode is taken from the layout's laser toggle and applied in full. Turning
        /// off changes only the main toggle.
        /// </summary>
        public void OnGrabToggled(bool isOn)
        {
            _manipulationModeToggle.SetIsOnWithoutNotify(isOn);

            if (isOn)
            {
                if (_currentlySelectedManipulationMode == PathAnalysisManager.ManipulationSelectionMode.LaserGrab)
                {
                    _laserGrabModeToggle.SetIsOnWithoutNotify(isOn);
                }
                else if (_currentlySelectedManipulationMode == PathAnalysisManager.ManipulationSelectionMode.ProximityGrab)
                {
                    _proximityGrabModeToggle.SetIsOnWithoutNotify(isOn);
                }
                else
                {
                    // The layout's laser toggle decides the mode; if it is off, proximity is
                    // chosen.
                    if (_layoutBehaviour.GrabModeLaserManipulationToggle.isOn)
                    {
                        _currentlySelectedManipulationMode = PathAnalysisManager.ManipulationSelectionMode.LaserGrab;
                    }
                    else
                    {
                        _currentlySelectedManipulationMode = PathAnalysisManager.ManipulationSelectionMode.ProximityGrab;
                    }
                    ChangeGrabSelectionMode(_currentlySelectedManipulationMode);
                }
            }
        }

        /// <summary>
        /// Only the on edge is handled; turning off is ignored because the other grab toggle
        /// turning on drives the change.
        /// </summary>
        public void LaserGrabSelectionMode(bool isOn)
        {
            if (isOn)
            {
                ChangeGrabSelectionMode(PathAnalysisManager.ManipulationSelectionMode.LaserGrab);
            }
        }
		
        public void ProximityGrabSelectionMode(bool isOn)
        {
            if (isOn)
            {
                ChangeGrabSelectionMode(PathAnalysisManager.ManipulationSelectionMode.ProximityGrab);
            }
        }
		
        /// <summary>
        /// Pushes the two-handed value to the layout toggle and the panel toggle, then updates the
        /// main icon for the current source. In box mode it drops back to a grab mode.
        /// </summary>
        public void TwoHandedGrabSelectionMode(bool isOn)
        {
            if (_layoutBehaviour.GrabModeTwoHandedToggle != null)
            {
                _layoutBehaviour.GrabModeTwoHandedToggle.isOn = isOn;
            }

            _twoHandedGrabModeToggle.SetIsOnWithoutNotify(isOn);

            // The source follows the panel's laser toggle; when it is off, proximity is assumed.
            var source = _laserGrabModeToggle.isOn ? GazeManager.FocusedObjectSource.LaserSourced : GazeManager.FocusedObjectSource.ProximitySourced;
            _manipulationModeImage.sprite = _layoutBehaviour.GetSpriteForGrabMode(_layoutBehaviour.GetGrabMode(source, isOn));

            // If box mode, cannot leave without a grab mode selected, so revert to a grab mode
            if (_manipulationBoxModeToggle.isOn)
            {
                // Both a missing layout laser toggle and one that is off lead to proximity.
                if (_layoutBehaviour.GrabModeLaserManipulationToggle != null && _layoutBehaviour.GrabModeLaserManipulationToggle.isOn)
                {
                    _currentlySelectedManipulationMode = PathAnalysisManager.ManipulationSelectionMode.LaserGrab;
                }
                else
                {
                    _currentlySelectedManipulationMode = PathAnalysisManager.ManipulationSelectionMode.ProximityGrab;
                }

                ChangeGrabSelectionMode(_currentlySelectedManipulationMode);
            }
            //LayoutBehaviour grab toggle should only ever be off when in box mode, so turn it back on when coming out of that mode
            else if (_layoutBehaviour.GrabModeToggle != null)
            {
                _layoutBehaviour.GrabModeToggle.LinkedToggle.isOn = true;
            }
        }

        /// <summary>
        /// Turning box mode off re-enables the box toggle and clears it and the main toggle
        /// silently, but leaves the remembered mode as ManipulationBox until OnGrabToggled or
        /// another toggle picks a grab mode.
        /// </summary>
        public void ManipulationBoxSelectionMode(bool isOn)
        {
            _manipulationModeToggle.SetIsOnWithoutNotify(isOn);
            if (isOn)
            { 
                ChangeGrabSelectionMode(PathAnalysisManager.ManipulationSelectionMode.ManipulationBox);
            }
            else
            {
                _manipulationBoxModeToggle.SetIsOnWithoutNotify(false);
                _manipulationBoxModeToggle.interactable = true;
                _manipulationModeToggle.SetIsOnWithoutNotify(false);
            }
        }

        #endregion // Toggle Button Callbacks

        /// <summary>
        /// Applies one mode everywhere: the remembered mode, the panel's three mode toggles, their
        /// interactable state, the layout's global toggles and the main icon and label. The mode
        /// toggles are set through isOn, so their own value-changed listeners fire, unlike the
        /// silent setters used elsewhere.
        /// </summary>
        private void ChangeGrabSelectionMode(PathAnalysisManager.ManipulationSelectionMode manipulationSelectionMode, bool manipulationButtonOn = true)
        {
            _currentlySelectedManipulationMode = manipulationSelectionMode;

            // Actual laser/proximity/box manipulation toggling that is controlling user interaction
            _laserGrabModeToggle.isOn = manipulationSelectionMode == PathAnalysisManager.ManipulationSelectionMode.LaserGrab;
            _proximityGrabModeToggle.isOn = manipulationSelectionMode == PathAnalysisManager.ManipulationSelectionMode.ProximityGrab;
            _manipulationBoxModeToggle.isOn = manipulationSelectionMode == PathAnalysisManager.ManipulationSelectionMode.ManipulationBox;

            // Visible icons
            _laserGrabModeToggle.interactable = manipulationSelectionMode != PathAnalysisManager.ManipulationSelectionMode.LaserGrab || !manipulationButtonOn;
            _proximityGrabModeToggle.interactable = manipulationSelectionMode != PathAnalysisManager.ManipulationSelectionMode.ProximityGrab || !manipulationButtonOn;
            _manipulationBoxModeToggle.interactable = manipulationSelectionMode != PathAnalysisManager.ManipulationSelectionMode.ManipulationBox || !manipulationButtonOn;

            // Two Handed Grab
            if (manipulationSelectionMode != PathAnalysisManager.ManipulationSelectionMode.ManipulationBox)
            {
                // Ensure that toggle layout showing on/off is reflected in this toggle when exiting box mode
                if (_layoutBehaviour.GrabModeTwoHandedToggle.isOn)
                {
                    _twoHandedGrabModeToggle.SetIsOnWithoutNotify(true);
                }
            }

            // Align global Layout Toggles
            switch (manipulationSelectionMode)
            {
                case PathAnalysisManager.ManipulationSelectionMode.LaserGrab:
                    if (_layoutBehaviour.ManipulationBoxModeToggle.LinkedToggle != null)
                    {
                        _layoutBehaviour.ManipulationBoxModeToggle.LinkedToggle.isOn = false;
                    }

                    if (_layoutBehaviour.GrabModeProximityManipulationToggle != null)
                    {
                        _layoutBehaviour.GrabModeProximityManipulationToggle.isOn = false;
                    }

                    if (_layoutBehaviour.GrabModeLaserManipulationToggle != null)
                    {
                        _layoutBehaviour.GrabModeLaserManipulationToggle.isOn = true;
                    }

                    if (_layoutBehaviour.GrabModeToggle != null)
                    {
                        _layoutBehaviour.GrabModeToggle.LinkedToggle.isOn = manipulationButtonOn;
                    }

                    // The two-handed icon always shows the double-grab sprite for this source,
                    // while the main icon uses the current two-handed state.
                    _twoHandedGrabModeImage.sprite = _layoutBehaviour.GetSpriteForGrabMode(_layoutBehaviour.GetGrabMode(GazeManager.FocusedObjectSource.LaserSourced, true));
                    _manipulationModeImage.sprite = _layoutBehaviour.GetSpriteForGrabMode(_layoutBehaviour.GetGrabMode(GazeManager.FocusedObjectSource.LaserSourced, _twoHandedGrabModeToggle.isOn));
                    _manipulationModeText.text = "Grab";
                    break;
                case PathAnalysisManager.ManipulationSelectionMode.ProximityGrab:
                    if (_layoutBehaviour.ManipulationBoxModeToggle.LinkedToggle != null)
                    {
                        _layoutBehaviour.ManipulationBoxModeToggle.LinkedToggle.isOn = false;
                    }

                    if (_layoutBehaviour.GrabModeLaserManipulationToggle != null)
                    {
                        _layoutBehaviour.GrabModeLaserManipulationToggle.isOn = false;
                    }

                    if (_layoutBehaviour.GrabModeProximityManipulationToggle != null)
                    {
                        _layoutBehaviour.GrabModeProximityManipulationToggle.isOn = true;
                    }

                    if (_layoutBehaviour.GrabModeToggle != null)
                    {
                        _layoutBehaviour.GrabModeToggle.LinkedToggle.isOn = manipulationButtonOn;
                    }

                    _twoHandedGrabModeImage.sprite = _layoutBehaviour.GetSpriteForGrabMode(_layoutBehaviour.GetGrabMode(GazeManager.FocusedObjectSource.ProximitySourced, true));
                    _manipulationModeImage.sprite = _layoutBehaviour.GetSpriteForGrabMode(_layoutBehaviour.GetGrabMode(GazeManager.FocusedObjectSource.ProximitySourced, _twoHandedGrabModeToggle.isOn));
                    _manipulationModeText.text = "Grab";
                    break;
                case PathAnalysisManager.ManipulationSelectionMode.ManipulationBox:
                    // Box mode switches the layout's grab toggle off; TwoHandedGrabSelectionMode
                    // relies on that toggle being off only in box mode.
                    if (_layoutBehaviour.GrabModeToggle != null)
                    {
                        _layoutBehaviour.GrabModeToggle.LinkedToggle.isOn = false;
                    }

                    if (_layoutBehaviour.ManipulationBoxModeToggle != null)
                    {
                        _layoutBehaviour.ManipulationBoxModeToggle.LinkedToggle.isOn = manipulationButtonOn;
                    }

                    // Two-handed grab is cleared silently on entering box mode, so no two-handed
                    // callback fires.
                    if (_twoHandedGrabModeToggle.isOn)
                    {
                        _twoHandedGrabModeToggle.SetIsOnWithoutNotify(false);
                    }

                    _manipulationModeImage.sprite = _manipulationBoxModeSprite;
                    _manipulationModeText.text = "Box";
                    break;
                default:
                    // Any other mode only logs this warning; the toggles set above still apply and
                    // the main toggle is still updated below.
                    Debug.LogWarning("ManipulationSelectionMode: " + manipulationSelectionMode.ToString() + " not currently handled in ChangeGrabSelectionMode.");
                    break;
            }
            // Set silently so the main toggle does not call OnManipulationButtonPressed and
            // re-enter this method.
            _manipulationModeToggle.SetIsOnWithoutNotify(manipulationButtonOn);
        }

        public void SetGrabModeToggleVisibility(bool visible)
        {
            _manipulationModeToggle.gameObject.SetActive(visible);
        }

        /// <summary>
        /// Maps the stored grab mode onto the panel toggles: LaserSingle ticks laser only,
        /// ProximityDouble ticks proximity and two-handed, and any other value leaves all three
        /// unticked. It updates neither the remembered mode nor the layout toggles.
        /// </summary>
        private void InitialisePreviousGrabMode(GrabManager.GrabMode grabMode)
        {
            _laserGrabModeToggle.SetIsOnWithoutNotify(grabMode == GrabManager.GrabMode.LaserSingle || grabMode == GrabManager.GrabMode.LaserDouble);
            _proximityGrabModeToggle.SetIsOnWithoutNotify(grabMode == GrabManager.GrabMode.ProximitySingle || grabMode == GrabManager.GrabMode.ProximityDouble);
            _twoHandedGrabModeToggle.SetIsOnWithoutNotify(grabMode == GrabManager.GrabMode.LaserDouble || grabMode == GrabManager.GrabMode.ProximityDouble);
            _manipulationModeImage.sprite = LayoutBehaviour.Instance.GetSpriteForGrabMode(grabMode);
        }

        #endregion // Manipulation Selection Toggles

        private void OnRecordingGroupStarted(PathRecorderGroup group)
        {
            DisplayRecordingInProgressInterface(group);
        }

        /// <summary>
        /// A cancelled recording goes back to the start page in its own chosen view; a finished one
        /// goes to the completed page, which may still return early during a video capture.
        /// </summary>
        private void OnRecordingGroupStopped(PathRecorderGroup group, bool isCancelled)
        {
            if (isCancelled)
            {
                DisplayCorrectStartRecordingInterface();
            }
            else
            {
                DisplayRecordingCompletedInterface(group);
            }
        }

        /// <summary>
        /// Host-only buttons follow the flag; the video options button is re-shown only when
        /// becoming host on the path overview and is not hidden here on losing host.
        /// </summary>
        private void OnHostStatusChanged(bool isHost)
        {
            _recordNewButton.interactable = isHost;
            _recordCMAButton.interactable = isHost;
            _componentAnimationsButton.interactable = isHost;

            // If we become host, enable the video options button above the pathcontainer.
            if (isHost && _currentInterfaceState == InterfaceState.PathOverview)
            {
                _pathOverviewPage.VideoOptionsButton.gameObject.SetActive(true);
            }

            if (_notHostBlockingPanels != null)
            {
                foreach (GameObject panel in _notHostBlockingPanels)
                {
                    panel.SetActive(!isHost);
                }
            }

            // The instance selection page refreshes its delete-mode UI on every host change.
            _instanceSelectionPage.UpdateDeleteModeUI();

            // Losing host status always forces the panel back to mode selection, whatever page was
            // open.
            if (!isHost)
            {
                DisplayModeSelection();
            }
        }

        /// <summary>
        /// Refreshes the instance selection after a layout save while instance selection is displayed
        /// </summary>
        public void OnLayoutSaveCompleted()
        {
            // In any other state nothing is refreshed; the list is rebuilt when instance selection
            // is next opened.
            if (_currentInterfaceState == InterfaceState.SelectPathAnalysisInstance)
            {
                DisplayInstanceSelection();
            }
        }

        #region Override Behaviour

        /// <summary>
        /// None lifts the temporary block; FullClose and PartialClose lift it and mark the panel as
        /// showing; any other state is ignored.
        /// </summary>
        protected override void OnInteractionMenuOverrideStateChanged(InteractionMenuOverrideState newMenuOverrideState)
        {
            switch (newMenuOverrideState)
            {
                case InteractionMenuOverrideState.None:
                    SetPanelTemporaryBlockStatus(false);
                    break;
                case InteractionMenuOverrideState.FullClose:
                case InteractionMenuOverrideState.PartialClose:
                    SetPanelTemporaryBlockStatus(false);
                    SetPanelIsShowing(true);
                    break;
                default:
                    break;
            }
        }

        #endregion //Override Behaviour
    }
}
