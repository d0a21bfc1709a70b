/*
 * Shows the guide's current step on a panel and sends its button clicks to the step tracker, the
 * tether, the grab behaviour and the other panels. Opening the panel through SetStepPanelActive
 * registers it with StepTracker as a monitor once, and then writes the tracker's current step.
 * LoadAStep rewrites every field through WriteCurrentStep, which ends by refreshing the
 * requirements list, and UnloadAStep hides the select toggle and the error panel. Awake wires each
 * button once, so the next step button reads _nextStepAction at click time and
 * SetNextStepButtonFunction can re-point it later. OnDestroy unregisters the monitor only when
 * registration happened.
 */
using System;
using System.Collections;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Tallafen.Guides.UI
{
    /// <summary>
    /// The panel of the current step: which task and step it is, its description, what the step
    /// still requires, and the buttons that move through the guide and open the other panels.
    /// </summary>
    public class StepPanel : MonoBehaviour, IStepMonitor
    {
        /// <summary>
        /// How long the incorrect action message stays up, in seconds.
        /// </summary>
        private const float INCORRECT_ACTION_TIME = 2f;

        /// <summary>
        /// Text fields are written through SetText, which skips any field that is not assigned, so
        /// a missing reference only drops that part of the display.
        /// </summary>
        [Header("Step")]
        [SerializeField] private TMP_Text _taskText;
        [SerializeField] private TMP_Text _stepText;
        [SerializeField] private TMP_Text _descriptionText;
        [SerializeField] private GameObject _criticalStepIndicator;

        [Header("Actions Required")]
        [SerializeField] private GameObject _actionsRequiredPanel;
        [SerializeField] private TMP_Text _actionsRequiredText;
        [SerializeField] private GameObject _incorrectActionPanel;
        [SerializeField] private TMP_Text _incorrectActionText;

        [Header("Error")]
        [SerializeField] private GameObject _errorPanel;
        [SerializeField] private TMP_Text _errorTitleText;
        [SerializeField] private TMP_Text _errorMessageText;
        [SerializeField] private Button _errorCloseButton;

        [Header("Navigation")]
        [SerializeField] private Button _nextStepButton;
        [SerializeField] private TMP_Text _nextStepButtonText;
        [SerializeField] private Button _previousStepButton;

        [Header("Tools")]
        [SerializeField] private Toggle _selectModeToggle;
        [SerializeField] private Button _resetTetherButton;
        [SerializeField] private Button _generateTetherButton;

        [Header("Panels")]
        [SerializeField] private Button _labelsButton;
        [SerializeField] private Button _commentsButton;
        [SerializeField] private Button _settingsButton;
        [SerializeField] private Button _toolsButton;
        [SerializeField] private Button _quitButton;

        /// <summary>
        /// Set by SetNextStepButtonFunction and read only when the next step button is clicked;
        /// while it is null, a click does nothing.
        /// </summary>
        private Action _nextStepAction;
        /// <summary>
        /// Handle of the running hide timer, kept so that a new message can stop the old timer
        /// before it hides the panel early.
        /// </summary>
        private Coroutine _incorrectActionRoutine;
        /// <summary>
        /// Stops a second registration with StepTracker on repeated activations and tells OnDestroy
        /// whether to unregister.
        /// </summary>
        private bool _isMonitoring;

        public bool IsActive => gameObject.activeSelf;

        public void SetStepPanelActive(bool active)
        {
            gameObject.SetActive(active);
            if (active)
            {
                if (!_isMonitoring && StepTracker.Instance != null)
                {
                    StepTracker.Instance.StartMonitoring(this);
                    _isMonitoring = true;
                }
                // Written on every activation, not only the first, so a reopened panel shows the
                // tracker's current step.
                WriteCurrentStep(StepTracker.Instance.CurrentStep);
            }
        }

        /// <summary>
        /// Sets what the next step button does and says; an action of null leaves it doing
        /// nothing.
        /// </summary>
        public void SetNextStepButtonFunction(Action action, string buttonText, bool interactable)
        {
            _nextStepAction = action;
            // Text and interactability are set even when action is null, so a disabled button can
            // still show a label.
            if (_nextStepButtonText != null) _nextStepButtonText.text = buttonText;
            if (_nextStepButton != null) _nextStepButton.interactable = interactable;
        }

        /// <summary>
        /// Writes the task, step, description and requirements of a step.
        /// </summary>
        public void WriteCurrentStep(Guid stepId)
        {
            var dataManager = GuidesManager.Instance != null ? GuidesManager.Instance.DataManager : null;
            // With no data manager or an empty step id, the previous texts stay as they are rather
            // than being cleared.
            if (dataManager == null || stepId == Guid.Empty)
            {
                return;
            }

            var taskId = dataManager.GetTaskId(stepId);
            // The display adds one to each index, so a taskIndex of 0 in a guide of 3 tasks reads
            // "Task 1/3".
            int taskIndex = dataManager.GetTaskIndex(taskId);
            int stepIndex = dataManager.GetStepIndex(stepId);
            int stepsInTask = dataManager.GetStepsInTask(taskId).Count;

            string taskName = dataManager.GetTaskName(taskId);
            string stepName = dataManager.GetStepName(stepId);
            // A name goes after a colon only when it is non-empty, giving for example "Step 2/5:
            // Fit bracket" or just "Step 2/5".
            SetText(_taskText, $"Task {taskIndex + 1}/{dataManager.Tasks.Count}" + (string.IsNullOrEmpty(taskName) ? "" : $": {taskName}"));
            SetText(_stepText, $"Step {stepIndex + 1}/{stepsInTask}" + (string.IsNullOrEmpty(stepName) ? "" : $": {stepName}"));
            SetText(_descriptionText, dataManager.GetStepDescription(stepId));
            if (_criticalStepIndicator != null) _criticalStepIndicator.SetActive(dataManager.StepIsCritical(stepId));

            // Previous is disabled only on the tracker's first step; the next button's state comes
            // from SetNextStepButtonFunction instead.
            if (_previousStepButton != null) _previousStepButton.interactable = stepId != StepTracker.Instance.FirstStepID;
            // The labels button needs LabelsPanel to exist and to allow it, while the settings
            // button shows when SettingsPanel is absent or allows it, so the two act opposite ways
            // when their panel is missing.
            if (_labelsButton != null) _labelsButton.gameObject.SetActive(LabelsPanel.Instance != null && LabelsPanel.Instance.ShowLabelPanelButton);
            if (_settingsButton != null) _settingsButton.gameObject.SetActive(SettingsPanel.Instance == null || SettingsPanel.Instance.ShouldShowSettingsPanelButton);
            // A step change hides any incorrect action message still showing; its coroutine keeps
            // running and hides the panel again when its time ends.
            if (_incorrectActionPanel != null) _incorrectActionPanel.SetActive(false);

            WriteActionsRequiredPanel();
        }

        /// <summary>
        /// Lists what the user still has to do on this step: ghosts to reach, tools to use and
        /// parts to select. The panel hides when the step requires nothing.
        /// </summary>
        public void WriteActionsRequiredPanel()
        {
            // Without a progress tracker there is nothing to count, so the panel is hidden.
            var progress = GuidesManager.Instance != null ? GuidesManager.Instance.ProgressTracker : null;
            if (progress == null)
            {
                if (_actionsRequiredPanel != null) _actionsRequiredPanel.SetActive(false);
                return;
            }

            int ghosts = 0;
            int ghostsReached = 0;
            foreach (var ghost in progress.GhostsThisStep)
            {
                // Null entries in the ghost list are skipped and not counted toward the total.
                if (ghost == null) continue;
                ghosts++;
                // A ghost counts as reached once it is no longer active; for example, 3 ghosts
                // with one still active give "Place parts: 2/3".
                if (!ghost.IsCurrentlyActive) ghostsReached++;
            }

            int selections = 0;
            foreach (var selectable in progress.SelectionsThisStep)
            {
                // Only selections flagged as required count toward the total; the hit count comes
                // from the tracker's own counter.
                if (selectable.SelectionRequired) selections++;
            }

            var text = new StringBuilder();
            if (ghosts > 0) text.AppendLine($"Place parts: {ghostsReached}/{ghosts}");
            if (progress.ToolActivatorsThisStep.Count > 0) text.AppendLine($"Use tools: {progress.ToolActivatorsHitThisStep}/{progress.ToolActivatorsThisStep.Count}");
            if (selections > 0) text.AppendLine($"Select parts: {progress.SelectionsHitThisStep}/{selections}");

            // TrimEnd drops the newline left by the last AppendLine; the panel shows only if at
            // least one line was added.
            SetText(_actionsRequiredText, text.ToString().TrimEnd());
            if (_actionsRequiredPanel != null) _actionsRequiredPanel.SetActive(text.Length > 0);
        }

        public void ShowIncorrectActionPanel(string message)
        {
            // Skipped when this behaviour is inactive or disabled, because Unity can't start a
            // coroutine there.
            if (_incorrectActionPanel == null || !isActiveAndEnabled)
            {
                return;
            }
            SetText(_incorrectActionText, message);
            // A new message restarts the timer, so it stays up for the full time counted from the
            // latest call.
            if (_incorrectActionRoutine != null)
            {
                StopCoroutine(_incorrectActionRoutine);
            }
            _incorrectActionRoutine = StartCoroutine(ShowIncorrectAction());
        }

        /// <summary>
        /// The error panel stays open until its close button or UnloadAStep hides it.
        /// </summary>
        public void ShowErrorPanel(string title, string message)
        {
            SetText(_errorTitleText, title);
            SetText(_errorMessageText, message);
            if (_errorPanel != null) _errorPanel.SetActive(true);
        }

        public void SetSelectModeToggleActive(bool active)
        {
            if (_selectModeToggle == null) return;
            _selectModeToggle.gameObject.SetActive(active);
            if (!active)
            {
                // Turned off without notify, so hiding the toggle doesn't reach
                // GuidesGrabBehaviour through onValueChanged.
                _selectModeToggle.SetIsOnWithoutNotify(false);
            }
        }

        public void SetResetTetherButtonActive(bool active)
        {
            if (_resetTetherButton != null) _resetTetherButton.gameObject.SetActive(active);
        }

        public void SetGenerateTetherButtonActive(bool active)
        {
            if (_generateTetherButton != null) _generateTetherButton.gameObject.SetActive(active);
        }

        public void LoadAStep(Guid stepId)
        {
            WriteCurrentStep(stepId);
        }

        public void UnloadAStep(Guid stepId)
        {
            // Leaving a step hides the select toggle and the error panel; the step id itself is
            // not used.
            SetSelectModeToggleActive(false);
            if (_errorPanel != null) _errorPanel.SetActive(false);
        }

        /// <summary>
        /// Shows the panel, waits INCORRECT_ACTION_TIME in scaled game time, hides it and clears
        /// the handle so ShowIncorrectActionPanel has nothing left to stop.
        /// </summary>
        private IEnumerator ShowIncorrectAction()
        {
            _incorrectActionPanel.SetActive(true);
            yield return new WaitForSeconds(INCORRECT_ACTION_TIME);
            _incorrectActionPanel.SetActive(false);
            _incorrectActionRoutine = null;
        }

        private static void SetText(TMP_Text textField, string text)
        {
            if (textField != null)
            {
                // Null text becomes empty, so the field is cleared rather than keeping its old
                // text.
                textField.text = text ?? string.Empty;
            }
        }

        private void AddListener(Button button, Action action)
        {
            if (button != null)
            {
                // Wraps the Action in a lambda to fit onClick; a null button gets no listener.
                button.onClick.AddListener(() => action());
            }
        }

        private void Awake()
        {
            // Listeners are added only here, and the lambdas look up their singletons at click
            // time, so those need to exist only when clicked.
            AddListener(_nextStepButton, () => _nextStepAction?.Invoke());
            AddListener(_previousStepButton, () => StepTracker.Instance.PreviousStep());
            AddListener(_errorCloseButton, () => _errorPanel.SetActive(false));
            AddListener(_resetTetherButton, () => Tether.TetherSphere.Instance.ResetTether());
            AddListener(_generateTetherButton, () => Tether.TetherSphere.Instance.GenerateTether());
            AddListener(_labelsButton, () => LabelsPanel.Instance.SetLabelsPanelActive(true));
            AddListener(_commentsButton, () => GuidesUI.CommentsPanel.ShowPanel());
            AddListener(_settingsButton, () => GuidesUI.SettingsPanel.ShowPanel());
            // The tools button toggles the tool panel from its current IsActive state.
            AddListener(_toolsButton, () => GuideToolPanel.Instance.SetToolPanelActive(!GuideToolPanel.Instance.IsActive));
            AddListener(_quitButton, () => GuidesUI.QuitPanel.ShowPanel());
            if (_selectModeToggle != null)
            {
                // The toggle passes every change to the grab behaviour and starts hidden until
                // SetSelectModeToggleActive shows it.
                _selectModeToggle.onValueChanged.AddListener(isOn => GuidesGrabBehaviour.Instance.SetSelectModeActive(isOn));
                _selectModeToggle.gameObject.SetActive(false);
            }
            if (_errorPanel != null) _errorPanel.SetActive(false);
            if (_incorrectActionPanel != null) _incorrectActionPanel.SetActive(false);
        }

        private void OnDestroy()
        {
            // Unregisters only if SetStepPanelActive registered the panel and the tracker still
            // exists.
            if (_isMonitoring && StepTracker.Instance != null)
            {
                StepTracker.Instance.StopMonitoring(this);
            }
        }
    }
}
