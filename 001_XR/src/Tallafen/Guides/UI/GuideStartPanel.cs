/*
 * Runs the entry screen of a guide. While the guide loads, the progress panel is up and the mode
 * buttons stay disabled. They become clickable once the guide data and starting models are loaded,
 * the starting shapes are loaded (or no shapes manager exists), and the progress panel is hidden.
 * Each mode button goes through StartGuide or StartAutoPlayback, which check readiness again, set
 * the auto-playback flag and pass a mode and difficulty to GuidesManager. Button states are
 * recomputed every frame and after each progress-panel change, and the error panel keeps one close
 * callback that runs once.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Tallafen.Guides.AutoPlayback;

namespace Tallafen.Guides.UI
{
    /// <summary>
    /// The first panel of a guide: it shows the guide's loading progress, then lets the user pick
    /// a mode (operator, author, author test or auto playback) and, for an operator, a difficulty,
    /// and starts the guide.
    /// </summary>
    public class GuideStartPanel : MonoBehaviour
    {
        /// <summary>
        /// Set by the first panel to wake and cleared in OnDestroy only if it still points at that
        /// panel, so a second panel never replaces it.
        /// </summary>
        public static GuideStartPanel Instance { get; private set; }

        [Header("Guide")]
        [SerializeField] private TMP_Text _guideNameText;

        [Header("Modes")]
        [SerializeField] private Button _operatorButton;
        [SerializeField] private Button _authorButton;
        [SerializeField] private Button _authorTestButton;
        [SerializeField] private Button _autoPlaybackButton;
        [SerializeField] private Button _exitButton;

        [Header("Difficulty (levels 1 to 4)")]
        [SerializeField] private Toggle[] _difficultyToggles;

        [Header("Loading Progress")]
        [SerializeField] private GameObject _progressPanel;
        [SerializeField] private TMP_Text _progressText;

        [Header("Error")]
        [SerializeField] private GameObject _errorPanel;
        [SerializeField] private TMP_Text _errorTitleText;
        [SerializeField] private TMP_Text _errorMessageText;
        [SerializeField] private Button _errorOkButton;

        /// <summary>
        /// Changes only when a difficulty toggle turns on, and only StartGuide in Operator mode
        /// reads it.
        /// </summary>
        private GuideDifficulty _selectedDifficulty = GuideDifficulty.Level1;
        /// <summary>
        /// Holds the callback of the error now shown. A second ShowErrorPanel before closing
        /// replaces it, so the earlier callback never runs.
        /// </summary>
        private Action _onErrorClosed;

        public GuideDifficulty SelectedDifficulty => _selectedDifficulty;

        public void SetStartPanelActive(bool active)
        {
            gameObject.SetActive(active);
            if (active)
            {
                // The guide name is written only when GuidesManager and its data manager exist.
                // Otherwise the text keeps whatever it showed before.
                var dataManager = GuidesManager.Instance != null ? GuidesManager.Instance.DataManager : null;
                if (_guideNameText != null && dataManager != null)
                {
                    _guideNameText.text = dataManager.GuideName;
                }
                UpdateButtonStates();
            }
        }

        /// <summary>
        /// An active progress panel counts as not ready in UpdateButtonStates, so showing it
        /// disables the mode buttons straight away.
        /// </summary>
        public void ShowLoadingProgressPanel(string message)
        {
            if (_progressPanel != null) _progressPanel.SetActive(true);
            UpdateProgressPanel(message);
            UpdateButtonStates();
        }

        /// <summary>
        /// Changes only the text. It does not show a hidden progress panel.
        /// </summary>
        public void UpdateProgressPanel(string message)
        {
            if (_progressText != null) _progressText.text = message;
        }

        /// <summary>
        /// Hiding the panel re-enables the mode buttons at once if the guide is already ready.
        /// </summary>
        public void HideProgressPanel()
        {
            if (_progressPanel != null) _progressPanel.SetActive(false);
            UpdateButtonStates();
        }

        /// <summary>
        /// Shows an error; onClose runs when the user closes it.
        /// </summary>
        public void ShowErrorPanel(string title, string message, Action onClose = null)
        {
            _onErrorClosed = onClose;
            if (_errorTitleText != null) _errorTitleText.text = title;
            if (_errorMessageText != null) _errorMessageText.text = message;
            // With no error panel assigned, the error is closed immediately, so onClose still runs
            // instead of waiting for a click that can never come.
            if (_errorPanel != null)
            {
                _errorPanel.SetActive(true);
            }
            else
            {
                CloseErrorPanel();
            }
        }

        public void SetDifficulty(GuideDifficulty difficulty)
        {
            _selectedDifficulty = difficulty;
        }

        /// <summary>
        /// Readiness is checked again because this method is public and can run without a button.
        /// Author and AuthorTest always start at Level1, and only Operator uses the selected
        /// difficulty.
        /// </summary>
        public void StartGuide(GuidesManager.Mode mode)
        {
            if (!GuideIsReady)
            {
                return;
            }
            // Auto playback is turned off first, so a normal start never keeps the flag from an
            // earlier StartAutoPlayback.
            AutoPlaybackManager.Instance.SetAutoPlaybackModeOn(false);
            GuidesManager.Instance.StartGuide(mode, mode == GuidesManager.Mode.Operator ? _selectedDifficulty : GuideDifficulty.Level1);
        }

        /// <summary>
        /// The guide plays itself, as an operator guide at difficulty 1.
        /// </summary>
        public void StartAutoPlayback()
        {
            if (!GuideIsReady)
            {
                return;
            }
            // The flag is set before the same start call, and the selected difficulty is ignored.
            AutoPlaybackManager.Instance.SetAutoPlaybackModeOn(true);
            GuidesManager.Instance.StartGuide(GuidesManager.Mode.Operator, GuideDifficulty.Level1);
        }

        /// <summary>
        /// The guide can start once its models and shapes are in the scene.
        /// </summary>
        private bool GuideIsReady =>
            GuidesManager.Instance != null && GuidesManager.Instance.DataManager != null &&
            GuideModelsManager.Instance != null && GuideModelsManager.Instance.StartingModelsLoaded &&
            (ShapesManager.Instance == null || ShapesManager.Instance.StartingShapesLoaded);

        private void UpdateButtonStates()
        {
            // Example: the models are loaded but the progress panel is still active, so ready is
            // false and the buttons stay disabled. Without a progress panel, only GuideIsReady
            // decides.
            bool ready = GuideIsReady && (_progressPanel == null || !_progressPanel.activeSelf);
            // The exit button is not in this list, so it stays clickable even while loading.
            foreach (var button in new[] { _operatorButton, _authorButton, _authorTestButton, _autoPlaybackButton })
            {
                if (button != null) button.interactable = ready;
            }
        }

        private void CloseErrorPanel()
        {
            if (_errorPanel != null) _errorPanel.SetActive(false);
            // The callback is copied and the field cleared before invoking. If the callback shows
            // another error, that error's new callback is therefore not wiped out.
            var onClose = _onErrorClosed;
            _onErrorClosed = null;
            onClose?.Invoke();
        }

        private void Update()
        {
            // Readiness depends on other managers' loading flags, which this panel polls every
            // frame rather than being told when they change.
            UpdateButtonStates();
        }

        private void Awake()
        {
            if (Instance == null)
            {
                Instance = this;
            }

            if (_operatorButton != null) _operatorButton.onClick.AddListener(() => StartGuide(GuidesManager.Mode.Operator));
            if (_authorButton != null) _authorButton.onClick.AddListener(() => StartGuide(GuidesManager.Mode.Author));
            if (_authorTestButton != null) _authorTestButton.onClick.AddListener(() => StartGuide(GuidesManager.Mode.AuthorTest));
            if (_autoPlaybackButton != null) _autoPlaybackButton.onClick.AddListener(StartAutoPlayback);
            if (_exitButton != null) _exitButton.onClick.AddListener(() => GuidesManager.Instance.ExitGuides());
            if (_errorOkButton != null) _errorOkButton.onClick.AddListener(CloseErrorPanel);

            if (_difficultyToggles != null)
            {
                for (int i = 0; i < _difficultyToggles.Length; i++)
                {
                    // A fresh local per pass, so each listener captures its own difficulty rather
                    // than the final value of i.
                    var difficulty = (GuideDifficulty)(i + 1);
                    // The initial state is set without notification so setup does not call
                    // SetDifficulty. Turning a toggle off is ignored, and only the toggle that
                    // turns on sets the difficulty.
                    _difficultyToggles[i].SetIsOnWithoutNotify(difficulty == _selectedDifficulty);
                    _difficultyToggles[i].onValueChanged.AddListener(isOn =>
                    {
                        if (isOn) SetDifficulty(difficulty);
                    });
                }
            }

            // The error panel starts hidden whatever its state in the scene.
            if (_errorPanel != null) _errorPanel.SetActive(false);
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}
