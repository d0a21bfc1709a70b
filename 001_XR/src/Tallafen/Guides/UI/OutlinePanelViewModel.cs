/*
 * Shows the guide outline as buttons under _rowContainer: each task row is followed by its step
 * rows. RefreshOutlinePanel rebuilds all rows, and UpdateRowStates recolours them. On guide start
 * the panel registers with StepTracker as a monitor. Failure reports then fill two index-keyed
 * sets, and step loads recolour the rows and refill the authoring fields. Authoring actions act on
 * StepTracker's current step through GuideDataManager, then go to or reload a step and rebuild the
 * rows. Edits need author mode, and jumping also works in operator test mode.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Tallafen.Guides.UI
{
    /// <summary>
    /// The outline of the guide: its tasks and their steps, with the current step marked and the
    /// failed ones coloured. Authors (and authors testing) jump to a step by picking it; authors
    /// also add, remove, move and describe steps and tasks here.
    /// </summary>
    public class OutlinePanelViewModel : MonoBehaviour, IStepMonitor
    {
        [Header("Rows")]
        [SerializeField] private Transform _rowContainer;
        [SerializeField] private Button _taskRowPrefab;
        [SerializeField] private Button _stepRowPrefab;

        [Header("Colours")]
        [SerializeField] private Color _defaultColor = Color.white;
        [SerializeField] private Color _currentStepColor = Color.cyan;
        [SerializeField] private Color _failedColor = Color.red;

        [Header("Authoring")]
        [SerializeField] private GameObject _authoringArea;
        [SerializeField] private TMP_InputField _taskNameInput;
        [SerializeField] private TMP_InputField _stepNameInput;
        [SerializeField] private TMP_InputField _stepDescriptionInput;
        [SerializeField] private Toggle _criticalStepToggle;
        [SerializeField] private Button _addStepButton;
        [SerializeField] private Button _addTaskButton;
        [SerializeField] private Button _removeStepButton;
        [SerializeField] private Button _moveStepUpButton;
        [SerializeField] private Button _moveStepDownButton;

        [Header("Panel")]
        [SerializeField] private Button _closeButton;

        /// <summary>
        /// _stepRows[t] holds the step rows of the task whose row is _taskRows[t], in the order of
        /// the last refresh. An entry is null when its prefab is missing.
        /// </summary>
        private readonly List<Button> _taskRows = new List<Button>();
        private readonly List<List<Button>> _stepRows = new List<List<Button>>();
        /// <summary>
        /// Failures are stored by task and step position rather than by id. They survive rebuilds,
        /// but they mark whatever row now sits at that position.
        /// </summary>
        private readonly HashSet<int> _failedTasks = new HashSet<int>();
        private readonly HashSet<(int task, int step)> _failedSteps = new HashSet<(int task, int step)>();
        /// <summary>
        /// Makes StartMonitoring run once across repeated guide starts, and lets OnDestroy stop
        /// monitoring only if it was started.
        /// </summary>
        private bool _isMonitoring;

        private GuideDataManager DataManager => GuidesManager.Instance != null ? GuidesManager.Instance.DataManager : null;
        private bool CanEdit => GuidesManager.Instance != null && GuidesManager.Instance.IsAuthorMode;
        private bool CanJump => GuidesManager.Instance != null && (GuidesManager.Instance.IsAuthorMode || GuidesManager.Instance.IsOperatorTestMode);

        /// <summary>
        /// Rows are rebuilt on each show, so the outline matches the data at that moment.
        /// </summary>
        public void SetOutlinePanelActive(bool active)
        {
            gameObject.SetActive(active);
            if (active)
            {
                RefreshOutlinePanel();
            }
        }

        /// <summary>
        /// A new run starts with no failures marked.
        /// </summary>
        public void InitialiseOnGuideStart()
        {
            // Cleared before the refresh, so the new run's rows start uncoloured.
            _failedTasks.Clear();
            _failedSteps.Clear();
            if (!_isMonitoring && StepTracker.Instance != null)
            {
                StepTracker.Instance.StartMonitoring(this);
                _isMonitoring = true;
            }
            RefreshOutlinePanel();
        }

        /// <summary>
        /// Rebuilds the rows from the guide's tasks and steps.
        /// </summary>
        public void RefreshOutlinePanel()
        {
            // Rows are removed before the checks, so missing data leaves an empty outline rather
            // than stale rows.
            ClearRows();
            var dataManager = DataManager;
            if (dataManager == null || _rowContainer == null)
            {
                return;
            }

            for (int t = 0; t < dataManager.Tasks.Count; t++)
            {
                var task = dataManager.Tasks[t];
                // Labels are 1-based. Task index 0 named "Setup" reads "Task 1: Setup", and
                // without a name it reads "Task 1".
                var taskRow = CreateRow(_taskRowPrefab, $"Task {t + 1}" + (string.IsNullOrEmpty(task.Name) ? "" : $": {task.Name}"));
                // A task with no steps gets Guid.Empty, which JumpToStep ignores.
                var firstStep = task.Steps.Count > 0 ? task.Steps[0].StepID : Guid.Empty;
                if (taskRow != null) taskRow.onClick.AddListener(() => JumpToStep(firstStep));
                _taskRows.Add(taskRow);

                var stepRows = new List<Button>();
                for (int s = 0; s < task.Steps.Count; s++)
                {
                    var step = task.Steps[s];
                    var stepId = step.StepID;
                    var stepRow = CreateRow(_stepRowPrefab, $"Step {s + 1}" + (string.IsNullOrEmpty(step.Name) ? "" : $": {step.Name}"));
                    if (stepRow != null) stepRow.onClick.AddListener(() => JumpToStep(stepId));
                    stepRows.Add(stepRow);
                }
                _stepRows.Add(stepRows);
            }

            // Colours and authoring fields are written once all rows exist.
            UpdateRowStates();
            WriteAuthoringFields();
        }

        public void IsStepFailed(int taskIndex, int stepIndex, bool failed)
        {
            // Set operations make repeated reports harmless, and failed = false clears the mark.
            if (failed) _failedSteps.Add((taskIndex, stepIndex));
            else _failedSteps.Remove((taskIndex, stepIndex));
            UpdateRowStates();
        }

        public void IsTaskFailed(int taskIndex, bool failed)
        {
            if (failed) _failedTasks.Add(taskIndex);
            else _failedTasks.Remove(taskIndex);
            UpdateRowStates();
        }

        public void LoadAStep(Guid stepId)
        {
            // The id is not used. The current step is read from StepTracker.
            UpdateRowStates();
            WriteAuthoringFields();
        }

        /// <summary>
        /// Unloading needs no change to the outline.
        /// </summary>
        public void UnloadAStep(Guid stepId)
        {
        }

        #region Authoring

        public void AddStep()
        {
            if (!CanEdit) return;
            var current = StepTracker.Instance.CurrentStep;
            // Inserts right after the current step in the same task. If the current step is at
            // index 2, the new one goes to index 3, and the view then moves to it.
            var newStep = DataManager.AddStep(DataManager.GetTaskId(current), DataManager.GetStepIndex(current) + 1);
            AfterStructureChange(newStep);
        }

        public void AddTask()
        {
            if (!CanEdit) return;
            var current = StepTracker.Instance.CurrentStep;
            int taskIndex = DataManager.GetTaskIndex(DataManager.GetTaskId(current));
            // Placed after the current task and named by total count, so inserting among three
            // tasks gives "Task 4". The view then goes to the first step of the new task.
            var newTask = DataManager.AddTask($"Task {DataManager.Tasks.Count + 1}", taskIndex + 1);
            AfterStructureChange(DataManager.GetStepsInTask(newTask)[0]);
        }

        /// <summary>
        /// Removes the current step and moves to the step before it (or after it, for the first).
        /// </summary>
        public void RemoveCurrentStep()
        {
            // The last remaining step cannot be removed.
            if (!CanEdit || DataManager.Steps.Count <= 1) return;
            var current = StepTracker.Instance.CurrentStep;
            var goTo = DataManager.GetPreviousStep(current);
            if (goTo == Guid.Empty) goTo = DataManager.GetNextStep(current);

            // The tracker leaves the step before it is removed. AfterStructureChange then finds
            // goTo is current and reloads it.
            StepTracker.Instance.GoToStep(goTo);
            DataManager.RemoveStep(current);
            AfterStructureChange(goTo);
        }

        public void MoveCurrentStep(int offset)
        {
            if (!CanEdit) return;
            var current = StepTracker.Instance.CurrentStep;
            // An offset of -1 moves up and +1 moves down. The target index is passed unchecked to
            // MoveStep, and the current step stays current, so it is reloaded.
            DataManager.MoveStep(current, DataManager.GetStepIndex(current) + offset);
            AfterStructureChange(current);
        }

        private void AfterStructureChange(Guid stepToShow)
        {
            // Any other step is gone to. Otherwise the current step is unloaded and loaded again,
            // in that order, so step-dependent views pick up the changed data.
            if (stepToShow != Guid.Empty && stepToShow != StepTracker.Instance.CurrentStep)
            {
                StepTracker.Instance.GoToStep(stepToShow);
            }
            else
            {
                StepTracker.Instance.OnUnloadStep();
                StepTracker.Instance.OnLoadStep();
            }
            RefreshOutlinePanel();
        }

        private void OnTaskNameEdited(string text)
        {
            if (!CanEdit) return;
            // Fires on onEndEdit. The task renamed is the task of the current step.
            DataManager.SetTaskName(DataManager.GetTaskId(StepTracker.Instance.CurrentStep), text);
            AfterTextChange();
        }

        private void OnStepNameEdited(string text)
        {
            if (!CanEdit) return;
            DataManager.SetStepName(StepTracker.Instance.CurrentStep, text);
            AfterTextChange();
        }

        private void OnStepDescriptionEdited(string text)
        {
            if (!CanEdit) return;
            DataManager.SetStepDescription(StepTracker.Instance.CurrentStep, text);
            AfterTextChange();
        }

        private void OnCriticalToggled(bool critical)
        {
            if (!CanEdit) return;
            DataManager.SetStepCritical(StepTracker.Instance.CurrentStep, critical);
            AfterTextChange();
        }

        private void AfterTextChange()
        {
            RefreshOutlinePanel();
            // The step panel is rewritten so it shows the new name, description or critical flag.
            if (GuidesUI.StepPanel != null)
            {
                GuidesUI.StepPanel.WriteCurrentStep(StepTracker.Instance.CurrentStep);
            }
        }

        private void WriteAuthoringFields()
        {
            // The authoring area is shown only in author mode.
            if (_authoringArea != null) _authoringArea.SetActive(CanEdit);
            var dataManager = DataManager;
            if (!CanEdit || dataManager == null) return;

            var step = StepTracker.Instance.CurrentStep;
            if (_taskNameInput != null) _taskNameInput.SetTextWithoutNotify(dataManager.GetTaskName(dataManager.GetTaskId(step)));
            if (_stepNameInput != null) _stepNameInput.SetTextWithoutNotify(dataManager.GetStepName(step));
            if (_stepDescriptionInput != null) _stepDescriptionInput.SetTextWithoutNotify(dataManager.GetStepDescription(step));
            // Set without notification so filling the toggle does not call OnCriticalToggled and
            // write back.
            if (_criticalStepToggle != null) _criticalStepToggle.SetIsOnWithoutNotify(dataManager.StepIsCritical(step));
            // The Remove button is disabled at one step, matching the guard in RemoveCurrentStep.
            if (_removeStepButton != null) _removeStepButton.interactable = dataManager.Steps.Count > 1;
        }

        #endregion

        private void JumpToStep(Guid stepId)
        {
            // Empty ids and the step already current are ignored.
            if (!CanJump || stepId == Guid.Empty || stepId == StepTracker.Instance.CurrentStep)
            {
                return;
            }
            StepTracker.Instance.GoToStep(stepId);
        }

        private Button CreateRow(Button prefab, string text)
        {
            if (prefab == null)
            {
                return null;
            }
            var row = Instantiate(prefab, _rowContainer);
            // The label is searched for among inactive children too.
            var label = row.GetComponentInChildren<TMP_Text>(true);
            if (label != null) label.text = text;
            return row;
        }

        private void ClearRows()
        {
            foreach (var row in _taskRows)
            {
                if (row != null) Destroy(row.gameObject);
            }
            foreach (var rows in _stepRows)
            {
                foreach (var row in rows)
                {
                    if (row != null) Destroy(row.gameObject);
                }
            }
            _taskRows.Clear();
            _stepRows.Clear();
        }

        /// <summary>
        /// On a step row, the failed colour beats the current-step colour. With current task 1 step
        /// 0 and (1, 0) failed, that row is red. Task rows are only failed or default.
        /// </summary>
        private void UpdateRowStates()
        {
            var dataManager = DataManager;
            var current = StepTracker.Instance != null ? StepTracker.Instance.CurrentStep : Guid.Empty;
            // -1 when no data manager exists, so no row matches as current.
            int currentTask = dataManager != null ? dataManager.GetTaskIndex(dataManager.GetTaskId(current)) : -1;
            int currentStep = dataManager != null ? dataManager.GetStepIndex(current) : -1;

            for (int t = 0; t < _taskRows.Count; t++)
            {
                SetRowColor(_taskRows[t], _failedTasks.Contains(t) ? _failedColor : _defaultColor);
                for (int s = 0; s < _stepRows[t].Count; s++)
                {
                    var color = _failedSteps.Contains((t, s)) ? _failedColor
                              : t == currentTask && s == currentStep ? _currentStepColor
                              : _defaultColor;
                    SetRowColor(_stepRows[t][s], color);
                    // Step rows are clickable only when jumping is allowed.
                    if (_stepRows[t][s] != null) _stepRows[t][s].interactable = CanJump;
                }
            }
        }

        /// <summary>
        /// Colours the row's label, not the button graphic.
        /// </summary>
        private static void SetRowColor(Button row, Color color)
        {
            if (row == null) return;
            var label = row.GetComponentInChildren<TMP_Text>(true);
            if (label != null) label.color = color;
        }

        private void Awake()
        {
            // Close only hides the panel. Monitoring continues.
            if (_closeButton != null) _closeButton.onClick.AddListener(() => SetOutlinePanelActive(false));
            if (_addStepButton != null) _addStepButton.onClick.AddListener(AddStep);
            if (_addTaskButton != null) _addTaskButton.onClick.AddListener(AddTask);
            if (_removeStepButton != null) _removeStepButton.onClick.AddListener(RemoveCurrentStep);
            if (_moveStepUpButton != null) _moveStepUpButton.onClick.AddListener(() => MoveCurrentStep(-1));
            if (_moveStepDownButton != null) _moveStepDownButton.onClick.AddListener(() => MoveCurrentStep(1));
            if (_taskNameInput != null) _taskNameInput.onEndEdit.AddListener(OnTaskNameEdited);
            if (_stepNameInput != null) _stepNameInput.onEndEdit.AddListener(OnStepNameEdited);
            if (_stepDescriptionInput != null) _stepDescriptionInput.onEndEdit.AddListener(OnStepDescriptionEdited);
            if (_criticalStepToggle != null) _criticalStepToggle.onValueChanged.AddListener(OnCriticalToggled);
        }

        private void OnDestroy()
        {
            if (_isMonitoring && StepTracker.Instance != null)
            {
                // Unregisters only if InitialiseOnGuideStart registered.
                StepTracker.Instance.StopMonitoring(this);
            }
        }
    }
}
