using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Solrelia.PathAnalysis.UI
{
    /// <summary>
    /// Start page of a new path recording. The recording starts after a countdown, or when the
    /// first component is moved (always so for a component manipulation analysis), optionally
    /// with a video; the sampling interval of the recorders is set here too. While the page waits
    /// for the recording to start it can be cancelled.
    /// </summary>
    public class PathAnalysisPageStartRecording : MonoBehaviour
    {
        [Header("Options")]
        [SerializeField] private GameObject _optionsGroup = null;
        [SerializeField] private Toggle _startOnManipulationToggle = null;
        [SerializeField] private Slider _countdownSlider = null;
        [SerializeField] private TextMeshProUGUI _countdownSliderText = null;
        [SerializeField] private Slider _pollRateSlider = null;
        [SerializeField] private TextMeshProUGUI _pollRateText = null;
        [SerializeField] private Toggle _recordVideoToggle = null;
        [SerializeField] private GameObject _videoOptionsButton = null;
        [SerializeField] private GameObject _cmaMessage = null;

        [Header("Waiting To Start")]
        [SerializeField] private GameObject _waitingGroup = null;
        [SerializeField] private TextMeshProUGUI _waitingText = null;

        private PathAnalysisManager _manager;
        private PathAnalysisPanel _panel;
        private bool _hasInitialised;
        private bool _isLinkedToCMA;

        public bool RecordVideoToggleValue => _recordVideoToggle.isOn;

        public void Initialise()
        {
            if (_hasInitialised)
            {
                return;
            }

            _manager = PathAnalysisManager.Instance;
            _panel = _manager.Panel;

            _pollRateSlider.SetValueWithoutNotify(_manager.RecorderPollRate);
            UpdatePollRateText();
            UpdateCountdownText();

            _hasInitialised = true;
        }

        /// <summary>
        /// Shows the page in the form its context needs: linked to the component manipulation
        /// analysis while that analysis manages the recording, the ordinary form otherwise.
        /// </summary>
        public void DisplayCorrectInterface()
        {
            if (_manager.CMAModeActive && _manager.CurrentlyManagingCMARecording)
            {
                DisplayWithLinkedCMA();
            }
            else
            {
                DisplayDefault();
            }
        }

        public void DisplayDefault()
        {
            Initialise();
            _isLinkedToCMA = false;

            _startOnManipulationToggle.interactable = true;
            _cmaMessage.SetActive(false);
            ShowOptions();
        }

        /// <summary>
        /// A component manipulation analysis records from the moment its component is moved.
        /// </summary>
        public void DisplayWithLinkedCMA()
        {
            Initialise();
            _isLinkedToCMA = true;

            _startOnManipulationToggle.SetIsOnWithoutNotify(true);
            _startOnManipulationToggle.interactable = false;
            _cmaMessage.SetActive(true);
            ShowOptions();
        }

        private void ShowOptions()
        {
            _optionsGroup.SetActive(true);
            _waitingGroup.SetActive(false);
            _countdownSlider.gameObject.SetActive(!_startOnManipulationToggle.isOn);
            _videoOptionsButton.SetActive(_recordVideoToggle.isOn);
        }

        #region UI Callbacks
        public void OnStartOnManipulationToggleValueChanged(bool isOn)
        {
            _countdownSlider.gameObject.SetActive(!isOn);
        }

        public void OnCountdownSliderValueChanged(float seconds)
        {
            UpdateCountdownText();
        }

        public void OnPollRateSliderValueChanged(float seconds)
        {
            _manager.RecorderPollRate = seconds;
            UpdatePollRateText();
        }

        public void OnRecordVideoToggleValueChanged(bool isOn)
        {
            _videoOptionsButton.SetActive(isOn);
        }

        public void OnVideoOptionsButtonPressed()
        {
            _panel.ShowVideoOptionsPanel();
        }

        /// <summary>
        /// An external view video needs its camera placed first, through the video options.
        /// </summary>
        public void OnStartRecordingButtonPressed()
        {
            bool recordVideo = _recordVideoToggle.isOn;
            if (recordVideo && _manager.NextRecordingVideoType == PathAnalysisManager.PathVideoType.ExternalView && _manager.CurrentAlternativeViewCamera == null)
            {
                _panel.ErrorPanel.ShowError("Video Options", "Place the external view camera in the Video Options before recording.", true);
                return;
            }

            _manager.CaptureVideoNextRecording = recordVideo;

            _optionsGroup.SetActive(false);
            _waitingGroup.SetActive(true);

            if (_isLinkedToCMA || _startOnManipulationToggle.isOn)
            {
                _waitingText.text = "Recording starts when a component is moved";
                _manager.StartNewRecordingAfterComponentManipulation();
            }
            else
            {
                OnCountdownChanged(_countdownSlider.value);
                _manager.StartNewRecordingAfterDelay(_countdownSlider.value, OnCountdownChanged, OnCountdownComplete);
            }
        }

        public void OnCancelStartButtonPressed()
        {
            if (_manager.HasStartRecordingAfterDelayCountdown)
            {
                _manager.CancelRecordAfterDelayCountdown();
            }

            if (_manager.IsWaitingForManipulationBeforeRecordingStart)
            {
                _manager.CancelWaitForManipulation();
            }

            _manager.CaptureVideoNextRecording = false;
            ShowOptions();
        }
        #endregion UI Callbacks

        private void OnCountdownChanged(float secondsLeft)
        {
            _waitingText.text = "Recording starts in " + Mathf.CeilToInt(Mathf.Max(0f, secondsLeft));
        }

        /// <summary>
        /// The recording has started; the panel moves on to the recording page when the first
        /// recorder starts.
        /// </summary>
        private void OnCountdownComplete()
        {
            _waitingText.text = "Recording";
        }

        private void UpdateCountdownText()
        {
            _countdownSliderText.text = "Countdown: " + Mathf.RoundToInt(_countdownSlider.value) + "s";
        }

        private void UpdatePollRateText()
        {
            _pollRateText.text = "Sample every " + _manager.RecorderPollRate.ToString("0.0#") + "s";
        }
    }
}
