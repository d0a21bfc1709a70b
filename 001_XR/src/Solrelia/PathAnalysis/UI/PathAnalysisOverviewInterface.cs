/*
 * The page runs on one replay clock, _playbackTime in seconds. Update advances it while playing,
 * ApplyPlaybackTime pushes it to every path display, the timeline slider and the time text, and
 * SetPlaying keeps the selected video player in step. Each Display method clears
 * PathDisplayManager and hides all pooled rows before drawing, then reuses rows by index.
 * _isInMultiplePathOverview decides which analyses count as shown, and that sets PathDuration and
 * so where the replay stops. Initialise, called by each Display method, caches the manager and
 * panel that the save, video and question handlers use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using XR.ProductionLayout;
using XR.Utility;

namespace Solrelia.PathAnalysis.UI
{
    /// <summary>
    /// Overview page of the path analysis panel. It shows one path analysis (a saved one, or a
    /// recording just completed that can be named and saved) with a row for each tracked object, or
    /// several analyses together with a row and a timeline mark each. The paths are drawn by the
    /// PathDisplayManager and replayed with the playback controls; the videos of a saved analysis
    /// are downloaded and played beside the replay.
    /// </summary>
    public class PathAnalysisOverviewInterface : MonoBehaviour
    {
        [Header("Title")]
        [SerializeField] private TextMeshProUGUI _titleText = null;
        [SerializeField] private TextMeshProUGUI _summaryText = null;

        [Header("New Recording")]
        [SerializeField] private GameObject _newRecordingGroup = null;
        [SerializeField] private TMP_InputField _newRecordingNameInputField = null;

        [Header("Object Rows (one path analysis)")]
        [SerializeField] private Transform _objectRowsParent = null;
        [SerializeField] private PathOverviewObjectDetailsRow _objectRowPrefab = null;

        [Header("Definition Rows (several path analyses)")]
        [SerializeField] private Transform _definitionRowsParent = null;
        [SerializeField] private PathAnalysisDefinitionDetailsRow _definitionRowPrefab = null;
        [SerializeField] private RectTransform _durationIndicatorsContainer = null;
        [SerializeField] private PathAnalysisPlaybackDurationIndicator _durationIndicatorPrefab = null;

        [Header("Playback")]
        [SerializeField] private Toggle _playToggle = null;
        [SerializeField] private Slider _timelineSlider = null;
        [SerializeField] private TextMeshProUGUI _playbackTimeText = null;
        [SerializeField] private Toggle _showPathLinesToggle = null;
        [SerializeField] private Toggle _showPathAvatarsToggle = null;

        [Header("Videos")]
        [SerializeField] private Button _videoOptionsButton = null;
        [SerializeField] private Transform _videoSelectionButtonContainer = null;
        [Tooltip("A button whose child text shows the video name")]
        [SerializeField] private Button _videoSelectionButtonPrefab = null;
        [SerializeField] private GameObject _videoDisplay = null;
        [SerializeField] private VideoPlayer _videoPlayer = null;
        [SerializeField] private TextMeshProUGUI _videoNameText = null;

        private PathAnalysisManager _manager;
        private PathAnalysisPanel _panel;
        private bool _hasInitialised;

        /// <summary>
        /// _currentDefinition and _currentDefinitions are kept apart, so opening one analysis from
        /// the multiple view keeps the list that ReturnToMultiplePathOverview goes back to.
        /// </summary>
        private PathAnalysisDefinition _currentDefinition;
        private List<PathAnalysisDefinition> _currentDefinitions;
        /// <summary>
        /// Decides which of the two fields GetShownDefinitions returns, and so which paths set
        /// PathDuration.
        /// </summary>
        private bool _isInMultiplePathOverview;
        private bool _isNewRecording;

        private readonly List<PathOverviewObjectDetailsRow> _objectRows = new List<PathOverviewObjectDetailsRow>();
        private readonly List<PathAnalysisDefinitionDetailsRow> _definitionRows = new List<PathAnalysisDefinitionDetailsRow>();
        private readonly List<Button> _videoSelectionButtons = new List<Button>();

        /// <summary>
        /// Replay position in seconds. Update and the slider handler keep it between 0 and
        /// PathDuration, and the video player's time is set straight from it.
        /// </summary>
        private double _playbackTime;
        private bool _isPlaying;
        /// <summary>
        /// Set only once a video has loaded. SetPlaying and ApplyPlaybackTime touch the player only
        /// while it is set.
        /// </summary>
        private PathVideo _currentVideo;
        /// <summary>
        /// The running download or load. ShowPathVideo stops any previous one first, so at most one
        /// runs at a time.
        /// </summary>
        private Coroutine _videoLoadCoroutine;

        #region Accessors
        /// <summary>
        /// The analysis shown on its own, or the last one shown that way.
        /// </summary>
        public PathAnalysisDefinition CurrentPathAnalysisDefinition => _currentDefinition;

        /// <summary>
        /// The analyses of the last multiple overview; null when none is kept to return to.
        /// </summary>
        public List<PathAnalysisDefinition> CurrentPathAnalysisDefinitions => _currentDefinitions;

        public bool IsInMultiplePathOverview => _isInMultiplePathOverview;

        public Button VideoOptionsButton => _videoOptionsButton;
        public Transform VideoSelectionButtonContainer => _videoSelectionButtonContainer;

        /// <summary>
        /// A missing toggle counts as on, so lines and avatars are shown by default.
        /// </summary>
        public bool CurrentlyShowingPathLines => _showPathLinesToggle == null || _showPathLinesToggle.isOn;
        public bool CurrentlyShowingPathAvatars => _showPathAvatarsToggle == null || _showPathAvatarsToggle.isOn;

        /// <summary>
        /// Length of the replay in seconds: the longest path of what is shown.
        /// </summary>
        public float PathDuration
        {
            get
            {
                float duration = 0f;
                foreach (PathAnalysisDefinition definition in GetShownDefinitions())
                {
                    // For example, analyses of 40 s and 65 s give a 65 s replay. With nothing
                    // shown the duration stays 0.
                    duration = Mathf.Max(duration, definition.GetTotalElapsedTime());
                }

                return duration;
            }
        }

        /// <summary>
        /// How far the replay has got, from 0 to 1.
        /// </summary>
        public float PathProgress
        {
            get
            {
                float duration = PathDuration;
                // A zero duration returns 0 instead of dividing. For example, 30 s into a 65 s
                // replay gives about 0.46.
                return duration > 0f ? Mathf.Clamp01((float)(_playbackTime / duration)) : 0f;
            }
        }
        #endregion Accessors

        /// <summary>
        /// Reads Panel from PathAnalysisManager.Instance, so the manager must exist by the first
        /// call. Later calls return at once.
        /// </summary>
        public void Initialise()
        {
            if (_hasInitialised)
            {
                return;
            }

            _manager = PathAnalysisManager.Instance;
            _panel = _manager.Panel;
            _hasInitialised = true;
        }

        private void Update()
        {
            if (!_isPlaying)
            {
                return;
            }

            // Duration is read before the time advances, and the time is clamped to it, so the
            // last frame lands exactly on the end and play turns off. The next press of play then
            // restarts from 0 in OnPlayToggleValueChanged.
            float duration = PathDuration;
            _playbackTime += Time.deltaTime;

            if (_playbackTime >= duration)
            {
                _playbackTime = duration;
                SetPlaying(false);
            }

            // Not a jump: while playing, the video keeps its own timing, so only the displays and
            // the timeline are moved.
            ApplyPlaybackTime(false);
        }

        #region Display
        /// <summary>
        /// Shows a recording just completed: its paths post-processed into one analysis, ready to
        /// be named and saved to the layout, or discarded.
        /// </summary>
        public void DisplayCompletedRecording(PathRecorderGroup recorderGroup)
        {
            Initialise();

            _isNewRecording = true;
            _isInMultiplePathOverview = false;
            // The definition built here is not yet in the layout. OnSaveRecordingButtonPressed
            // later names and saves this same object.
            _currentDefinition = recorderGroup.GetDefinition(true);

            ShowSingleDefinition(_currentDefinition);

            _newRecordingGroup.SetActive(true);
            // The field starts with the definition's own name, which the save then trims and
            // checks.
            _newRecordingNameInputField.text = _currentDefinition.Name;
            // A recording that has not been saved has no video controls.
            _videoOptionsButton.gameObject.SetActive(false);
            _videoSelectionButtonContainer.gameObject.SetActive(false);
        }

        /// <summary>
        /// Shows one saved analysis. With postRecordingVideo the replay is the subject of a video
        /// being recorded: when the recording is about to start the replay runs from the start,
        /// and once it has been recorded the replay waits at the start.
        /// </summary>
        public void DisplayPathAnalysisInstance(PathAnalysisDefinition pathDefinition, bool postRecordingVideo)
        {
            Initialise();

            _isNewRecording = false;
            _isInMultiplePathOverview = false;
            _currentDefinition = pathDefinition;

            ShowSingleDefinition(pathDefinition);

            _newRecordingGroup.SetActive(false);
            // Only the host can open video options, and not while a video of this replay is being
            // captured.
            _videoOptionsButton.gameObject.SetActive(_manager.IsHost && !postRecordingVideo);
            BuildVideoSelectionButtons(pathDefinition);
            _videoSelectionButtonContainer.gameObject.SetActive(!postRecordingVideo);

            // This leaves the replay paused at 0, which is where it stays once the capture has
            // been recorded.
            SetPlaybackToStart();
            // The manager enters post-recording capture right after this call, so capture not yet
            // being set marks the start of the recording.
            if (postRecordingVideo && !_manager.IsCapturingPostRecordingVideo)
            {
                SetPlaying(true);
            }
        }

        /// <summary>
        /// Shows several analyses together, one row each, replayed on one timeline.
        /// </summary>
        public void DisplayMultiplePathAnalysisInstances(List<PathAnalysisDefinition> pathDefinitions)
        {
            Initialise();

            _isNewRecording = false;
            _isInMultiplePathOverview = true;
            _currentDefinitions = pathDefinitions;

            // Everything is cleared first, so the paths of all the given analyses are drawn
            // together below.
            PathDisplayManager.Instance.ClearAllDisplays();
            SetRowsActive(false);

            float longestDuration = 0f;
            // Paths are drawn in a first pass so that longestDuration is known before any
            // indicator is placed.
            foreach (PathAnalysisDefinition definition in pathDefinitions)
            {
                ShowDefinitionPaths(definition);
                longestDuration = Mathf.Max(longestDuration, definition.GetTotalElapsedTime());
            }

            for (int i = 0; i < pathDefinitions.Count; i++)
            {
                PathAnalysisDefinition definition = pathDefinitions[i];
                // Rows are pooled by index; rows beyond this list were already hidden by
                // SetRowsActive(false) above.
                PathAnalysisDefinitionDetailsRow row = GetDefinitionRow(i);
                row.SetLinkedInstance(definition);
                row.ResetUIState();

                // An indicator is made once per pooled row and stays linked to that row.
                if (row.LinkedDurationIndicator == null && _durationIndicatorPrefab != null)
                {
                    row.LinkedDurationIndicator = Instantiate(_durationIndicatorPrefab, _durationIndicatorsContainer);
                }

                if (row.LinkedDurationIndicator != null)
                {
                    row.LinkedDurationIndicator.gameObject.SetActive(true);
                    // The indicator is placed at the analysis's share of the longest duration. For
                    // example, 30 s against 60 s places it at 0.5; if every duration is 0 it uses
                    // 0.
                    row.LinkedDurationIndicator.PositionIndicator(_durationIndicatorsContainer.rect, longestDuration > 0f ? definition.GetTotalElapsedTime() / longestDuration : 0f);
                }

                // Each analysis gets its own hue unless its first path stores a colour.
                string storedColor = definition.Paths != null && definition.Paths.Count > 0 ? definition.Paths[0].Color : null;
                // Hues are spread evenly around the colour wheel at saturation 0.65 and full
                // value. For example, with 4 analyses, i = 0 to 3 gives hues 0, 0.25, 0.5 and
                // 0.75.
                Color color = string.IsNullOrEmpty(storedColor) ? Color.HSVToRGB((float)i / Mathf.Max(1, pathDefinitions.Count), 0.65f, 1f, false) : storedColor.ToColor();
                row.UpdatePathDisplayColor(color);
                row.UpdatePathVisibility();
                row.gameObject.SetActive(true);
            }

            _titleText.text = pathDefinitions.Count + " Path Analyses";
            _summaryText.text = "Longest " + UnityHelpers.GetTimeDisplayString(longestDuration) + "s";
            _newRecordingGroup.SetActive(false);
            _videoOptionsButton.gameObject.SetActive(false);
            _videoSelectionButtonContainer.gameObject.SetActive(false);

            // Reset after all rows exist, so the slider and time text read the duration of all
            // these analyses.
            SetPlaybackToStart();
        }

        /// <summary>
        /// Goes back from one analysis to the several shown before it.
        /// </summary>
        public void ReturnToMultiplePathOverview()
        {
            // Does nothing when no list is kept, for example after ClearMultiplePathOverview.
            if (_currentDefinitions != null)
            {
                DisplayMultiplePathAnalysisInstances(_currentDefinitions);
            }
        }

        /// <summary>
        /// Once the list is forgotten the page no longer counts as a multiple view, and
        /// PathDuration falls back to the single analysis.
        /// </summary>
        public void ClearMultiplePathOverview()
        {
            _currentDefinitions = null;
            _isInMultiplePathOverview = false;
        }

        /// <summary>
        /// Leaves the page: the replay stops, the video closes and the paths are taken down. The
        /// analyses shown are kept, so the page can return to them.
        /// </summary>
        public void ExitOverview()
        {
            SetPlaying(false);
            CloseVideo();
            SetRowsActive(false);

            // When the display manager is absent, only this page's own state is cleared.
            if (PathDisplayManager.Instance != null)
            {
                PathDisplayManager.Instance.ClearAllDisplays();
            }
        }

        /// <summary>
        /// Used by both single-analysis display methods. It clears displays, rows and any open
        /// video before drawing, so nothing from the previous view remains.
        /// </summary>
        private void ShowSingleDefinition(PathAnalysisDefinition definition)
        {
            PathDisplayManager.Instance.ClearAllDisplays();
            SetRowsActive(false);
            CloseVideo();

            List<PathDisplay> displays = ShowDefinitionPaths(definition);

            // Hands have no rows; the user's row governs them.
            List<PathDisplay> handDisplays = displays.FindAll(d => d.PathToDisplay.TrackedObjectType == TrackedObjectType.LeftHand || d.PathToDisplay.TrackedObjectType == TrackedObjectType.RightHand);

            // rowIndex counts only the non-hand displays, so rows stay contiguous with no gaps
            // where hands were skipped.
            int rowIndex = 0;
            foreach (PathDisplay display in displays)
            {
                TrackedObjectType type = display.PathToDisplay.TrackedObjectType;
                if (type == TrackedObjectType.LeftHand || type == TrackedObjectType.RightHand)
                {
                    continue;
                }

                PathOverviewObjectDetailsRow row = GetObjectRow(rowIndex++);
                // Only the user's row receives the hand displays; every other row gets null.
                row.SetLinkedPathDisplay(display, type == TrackedObjectType.User ? handDisplays : null, this);
                row.gameObject.SetActive(true);
            }

            _titleText.text = definition.Name;
            // Pluralises the object count, for example "1 Object" or "3 Objects".
            _summaryText.text = definition.PathDisplayCount + " Object" + (definition.PathDisplayCount == 1 ? "" : "s") + ", " + definition.GetElapsedTimeString() + "s";

            SetPlaybackToStart();
        }

        /// <summary>
        /// Draws the analysis's paths; the user's display also colours the hand ghosts.
        /// </summary>
        private List<PathDisplay> ShowDefinitionPaths(PathAnalysisDefinition definition)
        {
            List<PathDisplay> displays = new List<PathDisplay>();
            // An analysis without paths draws nothing and yields no rows.
            if (definition.Paths == null || definition.Paths.Count == 0)
            {
                return displays;
            }

            // Displays are read back from each path's CurrentPathDisplay after this call, and
            // paths left without a display are skipped.
            PathDisplayManager.Instance.DisplayMultiplePaths(definition.Paths, definition.RecordingPlatform);

            foreach (Path path in definition.Paths)
            {
                if (path.CurrentPathDisplay != null)
                {
                    displays.Add(path.CurrentPathDisplay);
                }
            }

            // Only the first user display found manages the hands.
            PathDisplay userDisplay = displays.Find(d => d.PathToDisplay.TrackedObjectType == TrackedObjectType.User);
            if (userDisplay != null)
            {
                userDisplay.ManageAdditionalDisplays(displays.FindAll(d => d.PathToDisplay.TrackedObjectType == TrackedObjectType.LeftHand || d.PathToDisplay.TrackedObjectType == TrackedObjectType.RightHand));
            }

            return displays;
        }

        /// <summary>
        /// In the multiple view the stored list itself is returned; otherwise a new list holding at
        /// most one definition.
        /// </summary>
        private List<PathAnalysisDefinition> GetShownDefinitions()
        {
            if (_isInMultiplePathOverview && _currentDefinitions != null)
            {
                return _currentDefinitions;
            }

            return _currentDefinition != null ? new List<PathAnalysisDefinition> { _currentDefinition } : new List<PathAnalysisDefinition>();
        }

        /// <summary>
        /// Grows the pool up to the index. For example, with 2 rows and index 4, three more are
        /// instantiated. This code never destroys rows.
        /// </summary>
        private PathOverviewObjectDetailsRow GetObjectRow(int index)
        {
            while (_objectRows.Count <= index)
            {
                _objectRows.Add(Instantiate(_objectRowPrefab, _objectRowsParent));
            }

            return _objectRows[index];
        }

        private PathAnalysisDefinitionDetailsRow GetDefinitionRow(int index)
        {
            while (_definitionRows.Count <= index)
            {
                _definitionRows.Add(Instantiate(_definitionRowPrefab, _definitionRowsParent));
            }

            return _definitionRows[index];
        }

        /// <summary>
        /// A definition row's duration indicator sits in a separate container, so it is switched
        /// along with its row.
        /// </summary>
        private void SetRowsActive(bool active)
        {
            foreach (PathOverviewObjectDetailsRow row in _objectRows)
            {
                row.gameObject.SetActive(active);
            }

            foreach (PathAnalysisDefinitionDetailsRow row in _definitionRows)
            {
                row.gameObject.SetActive(active);
                if (row.LinkedDurationIndicator != null)
                {
                    row.LinkedDurationIndicator.gameObject.SetActive(active);
                }
            }
        }
        #endregion Display

        #region Saving
        /// <summary>
        /// Saves the completed recording to the layout under the name entered, which must not be
        /// used by another analysis of the layout.
        /// </summary>
        public void OnSaveRecordingButtonPressed()
        {
            if (!_isNewRecording || _currentDefinition == null)
            {
                return;
            }

            // A null text becomes empty, and surrounding spaces are dropped before the checks, so
            // a name of only spaces is refused.
            string newName = _newRecordingNameInputField.text == null ? string.Empty : _newRecordingNameInputField.text.Trim();
            if (string.IsNullOrEmpty(newName))
            {
                _panel.ErrorPanel.ShowError("Path Analysis Name", "The Path Analysis needs a name before it can be saved.", true);
                return;
            }

            // Either failure shows an error and leaves the recording unsaved, so the user can edit
            // the name and press save again.
            if (!_manager.CheckNewInstanceNameIsUnique(newName))
            {
                _panel.ErrorPanel.ShowError("Path Analysis Name", "A Path Analysis named '" + newName + "' already exists in this Layout.", true);
                return;
            }

            _currentDefinition.Name = newName;
            // Cleared before saving, so a second press or SaveBeforeLeaving is stopped by the
            // guard above and cannot save the same recording twice.
            _isNewRecording = false;

            // The recording is finished with, so the next one starts a group of its own.
            PathRecordingManager.Instance.ClearCurrentRecorderGroup();
            _manager.SavePathAnalysisDefinitionToLayout(_currentDefinition, _panel.OnNewRecordingSaved);
            // Video capture for the next recording is switched off whether the recording is saved
            // or discarded.
            _manager.CaptureVideoNextRecording = false;
        }

        public void OnDiscardRecordingButtonPressed()
        {
            _isNewRecording = false;
            _manager.CaptureVideoNextRecording = false;
            _panel.BackFromNewRecordingAction();
        }

        /// <summary>
        /// Asks whether to keep what was just recorded before leaving the page: yes saves it, no
        /// runs onDiscard, cancel stays.
        /// </summary>
        public void PageBackRequested(string question, Action onDiscard)
        {
            _panel.QuestionDialog.Show(question, XR.UI.EDialogButtons.All, SaveBeforeLeaving, onDiscard, null);
        }

        private void SaveBeforeLeaving()
        {
            // A new recording goes through the full name checks; if they fail, nothing is saved.
            if (_isNewRecording)
            {
                OnSaveRecordingButtonPressed();
            }
            else if (_currentDefinition != null)
            {
                // A video recorded for a saved analysis is attached when the analysis is saved
                // again.
                _manager.SavePathAnalysisDefinitionToLayout(_currentDefinition, _panel.OnNewRecordingSaved);
            }
        }
        #endregion Saving

        #region Playback
        public void SetPlaybackToStart()
        {
            // Pausing first also pauses any video, and the jump then rewinds the displays, slider
            // and video to 0.
            SetPlaying(false);
            _playbackTime = 0.0;
            ApplyPlaybackTime(true);
        }

        public void OnPlayToggleValueChanged(bool isOn)
        {
            // Playing from the end starts again from the beginning.
            if (isOn && _playbackTime >= PathDuration)
            {
                _playbackTime = 0.0;
                ApplyPlaybackTime(true);
            }

            SetPlaying(isOn);
        }

        public void OnTimelineSliderValueChanged(float progress01)
        {
            // The slider value maps linearly onto the duration; for example, 0.25 of an 80 s
            // replay is 20 s. Because this counts as a jump, the video seeks too.
            _playbackTime = PathDuration * Mathf.Clamp01(progress01);
            ApplyPlaybackTime(true);
        }

        public void OnShowPathLinesToggleValueChanged(bool isOn)
        {
            // The value passed in is not used here; RefreshPathVisibility has every active row
            // update its own visibility.
            RefreshPathVisibility();
        }

        public void OnShowPathAvatarsToggleValueChanged(bool isOn)
        {
            RefreshPathVisibility();
        }

        private void RefreshPathVisibility()
        {
            foreach (PathOverviewObjectDetailsRow row in _objectRows)
            {
                // Only rows of the current view are updated; hidden pooled rows are left alone.
                if (row.gameObject.activeSelf)
                {
                    row.UpdatePathVisibility();
                }
            }

            foreach (PathAnalysisDefinitionDetailsRow row in _definitionRows)
            {
                if (row.gameObject.activeSelf)
                {
                    row.UpdatePathVisibility();
                }
            }
        }

        private void SetPlaying(bool playing)
        {
            _isPlaying = playing;

            if (_playToggle != null)
            {
                // Set without notify, so the toggle follows the state without calling
                // OnPlayToggleValueChanged again.
                _playToggle.SetIsOnWithoutNotify(playing);
            }

            if (_videoPlayer != null && _currentVideo != null)
            {
                if (playing)
                {
                    // Every start sets the video to the replay's current time, so a paused video
                    // resumes where the ghosts are.
                    _videoPlayer.time = _playbackTime;
                    _videoPlayer.Play();
                }
                else
                {
                    _videoPlayer.Pause();
                }
            }
        }

        /// <summary>
        /// Moves every ghost to the replay time and updates the timeline; a jump also moves the
        /// video.
        /// </summary>
        private void ApplyPlaybackTime(bool isJump)
        {
            if (PathDisplayManager.Instance != null)
            {
                PathDisplayManager.Instance.SetAllDisplaysProgress(_playbackTime);
            }

            if (_timelineSlider != null)
            {
                _timelineSlider.SetValueWithoutNotify(PathProgress);
            }

            if (_playbackTimeText != null)
            {
                _playbackTimeText.text = UnityHelpers.GetTimeDisplayString(_playbackTime) + " / " + UnityHelpers.GetTimeDisplayString(PathDuration);
            }

            // Only jumps seek the video; during play it keeps its own timing from SetPlaying.
            if (isJump && _videoPlayer != null && _currentVideo != null)
            {
                _videoPlayer.time = _playbackTime;
            }
        }
        #endregion Playback

        #region Videos
        public void OnVideoOptionsButtonPressed()
        {
            _panel.ShowVideoOptionsPanel();
        }

        /// <summary>
        /// One button for each video of the analysis.
        /// </summary>
        private void BuildVideoSelectionButtons(PathAnalysisDefinition definition)
        {
            // Buttons are pooled like the rows. counter ends as the number of videos, and the
            // buttons after it are hidden.
            int counter = 0;
            if (definition.PathVideos != null)
            {
                foreach (PathVideo pathVideo in definition.PathVideos)
                {
                    if (counter >= _videoSelectionButtons.Count)
                    {
                        _videoSelectionButtons.Add(Instantiate(_videoSelectionButtonPrefab, _videoSelectionButtonContainer));
                    }

                    Button button = _videoSelectionButtons[counter];
                    TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
                    if (label != null)
                    {
                        label.text = pathVideo.Name;
                    }

                    // Copied to a local so each listener opens its own video.
                    PathVideo buttonVideo = pathVideo;
                    // A pooled button may still hold a listener for another video, so old
                    // listeners are removed first.
                    button.onClick.RemoveAllListeners();
                    button.onClick.AddListener(() => ShowPathVideo(buttonVideo));
                    button.gameObject.SetActive(true);
                    counter++;
                }
            }

            for (int i = counter; i < _videoSelectionButtons.Count; i++)
            {
                _videoSelectionButtons[i].gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Plays a video of the analysis beside the replay, downloading it to the file cache first
        /// when it is not there yet.
        /// </summary>
        public void ShowPathVideo(PathVideo pathVideo)
        {
            // Starting a new load cancels one still running, so only the last video chosen is
            // shown.
            if (_videoLoadCoroutine != null)
            {
                StopCoroutine(_videoLoadCoroutine);
            }

            _videoLoadCoroutine = StartCoroutine(LoadAndShowPathVideo(pathVideo));
        }

        private IEnumerator LoadAndShowPathVideo(PathVideo pathVideo)
        {
            // The cache path comes from the manager; a file already there skips the download.
            string filePath = _manager.GetFilePathForPathVideo(pathVideo);

            if (!File.Exists(filePath))
            {
                _panel.ProgressPanel.ShowProgress("Downloading video...", null, true);
                // Waits for the manager's download coroutine, then sets the progress to full
                // whether or not the download succeeded.
                yield return StartCoroutine(_manager.DownloadPathVideo(pathVideo));
                _panel.ProgressPanel.SetProgress(1f, true);
            }

            // Cleared here, so from this point CloseVideo has no coroutine to stop.
            _videoLoadCoroutine = null;

            // The file's presence is the only success check. On failure any video already open
            // stays as it was.
            if (!File.Exists(filePath))
            {
                _panel.ErrorPanel.ShowError("Path Video", "The video '" + pathVideo.Name + "' could not be downloaded.", true);
                yield break;
            }

            _currentVideo = pathVideo;
            _videoDisplay.SetActive(true);
            _videoNameText.text = pathVideo.Name;
            _videoPlayer.url = filePath;
            // Starts at the replay's current time, so the video lines up with the ghosts.
            _videoPlayer.time = _playbackTime;

            if (_isPlaying)
            {
                _videoPlayer.Play();
            }
            else
            {
                // While paused, Prepare loads the video without playing it; SetPlaying plays it
                // later from _playbackTime.
                _videoPlayer.Prepare();
            }
        }

        public void CloseVideo()
        {
            if (_videoLoadCoroutine != null)
            {
                StopCoroutine(_videoLoadCoroutine);
                _videoLoadCoroutine = null;
            }

            // Stop is called only when a video has loaded.
            if (_videoPlayer != null && _currentVideo != null)
            {
                _videoPlayer.Stop();
            }

            // Clearing _currentVideo makes SetPlaying and ApplyPlaybackTime leave the player
            // alone.
            _currentVideo = null;

            if (_videoDisplay != null)
            {
                _videoDisplay.SetActive(false);
            }
        }
        #endregion Videos
    }
}
