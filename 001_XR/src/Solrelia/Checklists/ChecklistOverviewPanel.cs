using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Solrelia.Checklists
{
    /// <summary>
    /// Overview page of an open checklist: its name, summary and description, its steps with their
    /// status (one button each, opening the step for the host) and how many are done. A checklist
    /// the host has just created must first be given a name no other instance uses; in ad-hoc mode
    /// the host also edits the summary and description and adds steps.
    /// </summary>
    public class ChecklistOverviewPanel : MonoBehaviour
    {
        [Header("Checklist Text")]
        [SerializeField] private InputFieldEditGroup _nameEditGroup = null;
        [SerializeField] private InputFieldEditGroup _summaryEditGroup = null;
        [SerializeField] private InputFieldEditGroup _descriptionEditGroup = null;
        [SerializeField] private TextMeshProUGUI _nameMessageText = null;

        [Header("Steps")]
        [SerializeField] private Transform _stepRowParent = null;
        [Tooltip("A button whose child text shows the step number and summary")]
        [SerializeField] private Button _stepRowPrefab = null;
        [SerializeField] private GameObject _addStepButton = null;
        [SerializeField] private TextMeshProUGUI _progressText = null;

        private readonly List<Button> _stepRows = new List<Button>();
        private ChecklistsManager _checklistsManager;
        private Checklist _checklist;
        private bool _hasInitialised;

        /// <summary>
        /// True while a checklist the host has just created still needs its own name; leaving it
        /// then discards the checkout.
        /// </summary>
        public bool ChecklistNewNameRequired { get; private set; }

        private void Initialise()
        {
            if (_hasInitialised)
            {
                return;
            }

            _checklistsManager = ChecklistsManager.Instance;
            _checklistsManager.StepEdited += OnStepChanged;
            _checklistsManager.StepAdded += OnStepChanged;
            _checklistsManager.StepRemoved += RefreshStepRows;
            _checklistsManager.HostStatusChanged += OnHostStatusChanged;
            _checklistsManager.AdhocCreationModeChanged += OnAdhocCreationModeChanged;

            _nameEditGroup.ValueEditAccepted += OnNameEditAccepted;
            _summaryEditGroup.ValueEditAccepted += OnSummaryEditAccepted;
            _descriptionEditGroup.ValueEditAccepted += OnDescriptionEditAccepted;

            _hasInitialised = true;
        }

        private void OnDestroy()
        {
            if (!_hasInitialised)
            {
                return;
            }

            _checklistsManager.StepEdited -= OnStepChanged;
            _checklistsManager.StepAdded -= OnStepChanged;
            _checklistsManager.StepRemoved -= RefreshStepRows;
            _checklistsManager.HostStatusChanged -= OnHostStatusChanged;
            _checklistsManager.AdhocCreationModeChanged -= OnAdhocCreationModeChanged;

            _nameEditGroup.ValueEditAccepted -= OnNameEditAccepted;
            _summaryEditGroup.ValueEditAccepted -= OnSummaryEditAccepted;
            _descriptionEditGroup.ValueEditAccepted -= OnDescriptionEditAccepted;
        }

        /// <summary>
        /// Shows the checklist. isHostNewInstance marks a checklist the host has just created,
        /// which must be named before its steps can be opened.
        /// </summary>
        public void DisplayOverview(Checklist checklist, bool isHostNewInstance)
        {
            Initialise();

            _checklist = checklist;
            ChecklistNewNameRequired = isHostNewInstance;

            RefreshTextDisplays();
            RefreshEditability();
            RefreshStepRows();
        }

        /// <summary>
        /// Shows the checklist's current name, summary and description.
        /// </summary>
        public void RefreshTextDisplays()
        {
            if (_checklist == null)
            {
                return;
            }

            _nameEditGroup.Text = _checklist.Name;
            _summaryEditGroup.Text = _checklist.Summary;
            _descriptionEditGroup.Text = _checklist.Description;

            if (_nameMessageText != null)
            {
                _nameMessageText.gameObject.SetActive(ChecklistNewNameRequired);
                _nameMessageText.text = "Give this Checklist a new name to begin";
            }
        }

        /// <summary>
        /// A step may have changed status while it was open, so the rows are shown again.
        /// </summary>
        public void OnReturnFromStepDetails()
        {
            RefreshTextDisplays();
            RefreshStepRows();
        }

        #region Editing
        private void RefreshEditability()
        {
            bool isHost = _checklistsManager.IsHost;
            bool isAdhoc = _checklistsManager.IsAdhocCreationMode;

            _nameEditGroup.CanEdit = isHost;
            _summaryEditGroup.CanEdit = isHost && isAdhoc;
            _descriptionEditGroup.CanEdit = isHost && isAdhoc;

            if (_addStepButton != null)
            {
                _addStepButton.SetActive(isHost && isAdhoc);
            }
        }

        private void OnHostStatusChanged(bool isHost)
        {
            RefreshEditability();
        }

        private void OnAdhocCreationModeChanged(bool isAdhoc)
        {
            RefreshEditability();
        }

        /// <summary>
        /// While a new name is required the name must differ from every other instance of the
        /// checklist (case ignored); a name in use is refused and the old one shown again.
        /// </summary>
        private void OnNameEditAccepted(string newName)
        {
            if (_checklist == null)
            {
                return;
            }

            newName = newName == null ? string.Empty : newName.Trim();

            if (string.IsNullOrEmpty(newName) || (ChecklistNewNameRequired && !_checklistsManager.CheckNewInstanceNameIsUnique(newName)))
            {
                _nameEditGroup.Text = _checklist.Name;
                if (_nameMessageText != null)
                {
                    _nameMessageText.gameObject.SetActive(true);
                    _nameMessageText.text = string.IsNullOrEmpty(newName) ? "The name can not be empty" : "A Checklist named '" + newName + "' already exists";
                }
                return;
            }

            ChecklistNewNameRequired = false;
            _checklist.SetName(newName);
            _checklistsManager.NotifyChecklistNameEdited();
            RefreshTextDisplays();
            RefreshStepRows();
        }

        private void OnSummaryEditAccepted(string newSummary)
        {
            if (_checklist == null)
            {
                return;
            }

            _checklist.SetSummary(newSummary);
            _checklistsManager.NotifyChecklistSummaryEdited();
        }

        private void OnDescriptionEditAccepted(string newDescription)
        {
            if (_checklist == null)
            {
                return;
            }

            _checklist.SetDescription(newDescription);
            _checklistsManager.NotifyChecklistDescriptionEdited();
        }

        public void OnAddStepButtonPressed()
        {
            if (_checklist == null || !_checklistsManager.IsHost)
            {
                return;
            }

            _checklistsManager.AddNewStepAtEnd(_checklistsManager.GetDefaultAdhocStep());
        }
        #endregion Editing

        #region Step Rows
        private void OnStepChanged(ChecklistStep step)
        {
            RefreshStepRows();
        }

        /// <summary>
        /// One row for each step, in the step's status colour. Rows are pooled: new ones are made
        /// only when there are more steps than rows, spare rows are hidden.
        /// </summary>
        private void RefreshStepRows()
        {
            if (_checklist == null || _checklistsManager.CurrentChecklist != _checklist)
            {
                return;
            }

            int counter = 0;
            int checkedCount = 0;
            bool rowsInteractable = _checklistsManager.IsHost && !ChecklistNewNameRequired;

            foreach (ChecklistStep step in _checklist.Steps)
            {
                if (counter >= _stepRows.Count)
                {
                    _stepRows.Add(Instantiate(_stepRowPrefab, _stepRowParent));
                }

                Button row = _stepRows[counter];
                TMP_Text label = row.GetComponentInChildren<TMP_Text>(true);
                if (label != null)
                {
                    label.text = (counter + 1) + ". " + step.Summary;
                    label.color = _checklistsManager.GetStepIndicatorSettings(step.StepStatus).Color;
                }

                ChecklistStep rowStep = step;
                row.onClick.RemoveAllListeners();
                row.onClick.AddListener(() => OnStepRowPressed(rowStep));
                row.interactable = rowsInteractable;
                row.gameObject.SetActive(true);

                if (step.StepStatus != StepStatus.Undefined)
                {
                    checkedCount++;
                }
                counter++;
            }

            for (int i = counter; i < _stepRows.Count; i++)
            {
                _stepRows[i].gameObject.SetActive(false);
            }

            if (_progressText != null)
            {
                _progressText.text = string.Format("{0} of {1} steps checked", checkedCount, _checklist.Steps.Count);
            }
        }

        private void OnStepRowPressed(ChecklistStep step)
        {
            if (ChecklistNewNameRequired || !_checklistsManager.IsHost)
            {
                return;
            }

            _checklistsManager.DisplayChecklistStepDetails(step);
        }
        #endregion Step Rows
    }
}
