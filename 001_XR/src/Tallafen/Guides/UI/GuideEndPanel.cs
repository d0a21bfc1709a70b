/*
 * SetGuideCompletePanelActive shows or hides the panel. On showing, it switches off auto playback
 * and offers the back-to-author button only in operator test mode. It hides the grading area, and
 * outside author mode it asks the progress tracker to display failures. DisplayGradingArea later
 * fills in and reveals the grading. BackToAuthor hides this panel, reopens the step panel and
 * switches to author mode.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Tallafen.Guides.AutoPlayback;

namespace Tallafen.Guides.UI
{
    /// <summary>
    /// Shown when the guide is complete. An operator sees the grading of the run; an author
    /// testing the guide can go back to authoring.
    /// </summary>
    public class GuideEndPanel : MonoBehaviour
    {
        [Header("Grading")]
        [SerializeField] private GameObject _gradingArea;
        [SerializeField] private TMP_Text _resultText;
        [SerializeField] private TMP_Text _summaryText;
        [SerializeField] private TMP_Text _reportText;
        [SerializeField] private Color _passedColor = Color.green;
        [SerializeField] private Color _failedColor = Color.red;

        [Header("Buttons")]
        [SerializeField] private Button _returnToTitleButton;
        [SerializeField] private Button _backToAuthorButton;
        [SerializeField] private Button _exitButton;

        private const string PASSED_TEXT = "Passed";
        private const string FAILED_TEXT = "Failed";

        public void SetGuideCompletePanelActive(bool active)
        {
            gameObject.SetActive(active);
            if (!active)
            {
                // Hiding skips the set-up below.
                return;
            }

            var guidesManager = GuidesManager.Instance;
            // Auto playback is turned off so it stops once the end of the guide is reached.
            if (AutoPlaybackManager.Instance.IsAutoPlaybackMode)
            {
                AutoPlaybackManager.Instance.SetAutoPlaybackModeOn(false);
            }

            if (_backToAuthorButton != null) _backToAuthorButton.gameObject.SetActive(guidesManager.IsOperatorTestMode);
            // The grading area stays hidden until DisplayGradingArea fills it.
            if (_gradingArea != null) _gradingArea.SetActive(false);

            // Authors get no grading, and a missing progress tracker skips it.
            if (!guidesManager.IsAuthorMode && guidesManager.ProgressTracker != null)
            {
                guidesManager.ProgressTracker.DisplayFailures();
            }
        }

        /// <summary>
        /// Shows the grading of the run: the summary, the failed steps, and whether it passed.
        /// </summary>
        public void DisplayGradingArea(string summary, string report, bool failed)
        {
            if (_gradingArea != null) _gradingArea.SetActive(true);
            if (_summaryText != null) _summaryText.text = summary;
            if (_reportText != null) _reportText.text = report;
            if (_resultText != null)
            {
                // A failed run reads "Failed" in the failed colour, red by default; otherwise it
                // reads "Passed" in green.
                _resultText.text = failed ? FAILED_TEXT : PASSED_TEXT;
                _resultText.color = failed ? _failedColor : _passedColor;
            }
        }

        private void Awake()
        {
            if (_returnToTitleButton != null) _returnToTitleButton.onClick.AddListener(() => GuidesManager.Instance.ReturnToTitle());
            if (_backToAuthorButton != null) _backToAuthorButton.onClick.AddListener(BackToAuthor);
            if (_exitButton != null) _exitButton.onClick.AddListener(() => GuidesUI.QuitPanel.ShowPanel());
        }

        private void BackToAuthor()
        {
            // The end panel is hidden before the mode changes, so only the step panel is open when
            // authoring resumes.
            SetGuideCompletePanelActive(false);
            GuidesUI.StepPanel.SetStepPanelActive(true);
            GuidesManager.Instance.SetCurrentMode(GuidesManager.Mode.Author);
        }
    }
}
