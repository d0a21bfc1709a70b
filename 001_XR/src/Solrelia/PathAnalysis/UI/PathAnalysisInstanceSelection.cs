/*
 * Rows are pooled and reused across calls to DisplayInstanceSelection, and each row gets its own
 * delete button, created as the row's child at the same moment, so the two lists stay the same
 * length and index-aligned. Rows beyond the current list are hidden, not destroyed. Delete mode is
 * held here and checked again against the manager's host flag on every refresh. A confirmed
 * deletion goes through the manager, and the page is then rebuilt from the manager's fresh list
 * with delete mode left on.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Solrelia.PathAnalysis.UI
{
    /// <summary>
    /// Page listing the path analyses of the layout (saved and not yet saved), one row each; a row
    /// opens its analysis, and all of them can be viewed together. In delete mode, which only the
    /// host can enter, each row gets a delete button; deletions take effect when the layout is
    /// saved.
    /// </summary>
    public class PathAnalysisInstanceSelection : MonoBehaviour
    {
        [SerializeField] private Transform _rowParent = null;
        [SerializeField] private PathAnalysisDefinitionDetailsRow _rowPrefab = null;
        [Tooltip("Placed on each row while in delete mode")]
        [SerializeField] private Button _deleteButtonPrefab = null;
        [SerializeField] private GameObject _noInstancesMessage = null;
        [SerializeField] private Toggle _deleteModeToggle = null;
        [SerializeField] private Button _viewAllButton = null;

        /// <summary>
        /// _rows and _deleteButtons only grow together, so index i of one always belongs to index i
        /// of the other.
        /// </summary>
        private readonly List<PathAnalysisDefinitionDetailsRow> _rows = new List<PathAnalysisDefinitionDetailsRow>();
        private readonly List<Button> _deleteButtons = new List<Button>();
        private List<PathAnalysisDefinition> _definitions = new List<PathAnalysisDefinition>();
        private PathAnalysisManager _manager;
        private bool _hasInitialised;
        private bool _deleteModeActive;

        /// <summary>
        /// Runs once and caches the manager singleton. DisplayInstanceSelection calls it first, so
        /// the page works even if nobody has called it before.
        /// </summary>
        public void Initialise()
        {
            if (_hasInitialised)
            {
                return;
            }

            _manager = PathAnalysisManager.Instance;
            _hasInitialised = true;
        }

        /// <summary>
        /// Lists the analyses; rows and delete buttons are pooled.
        /// </summary>
        public void DisplayInstanceSelection(List<PathAnalysisDefinition> definitions, bool deleteModeActive)
        {
            Initialise();

            // A null list is treated as empty, which shows the no-instances message and disables
            // View All.
            _definitions = definitions ?? new List<PathAnalysisDefinition>();
            _deleteModeActive = deleteModeActive;

            for (int i = 0; i < _definitions.Count; i++)
            {
                // The pool grows only when the list is longer than any shown before. For example,
                // with 5 rows pooled and 3 definitions, rows 3 and 4 are hidden by the loop below.
                if (i >= _rows.Count)
                {
                    PathAnalysisDefinitionDetailsRow newRow = Instantiate(_rowPrefab, _rowParent);
                    _rows.Add(newRow);
                    _deleteButtons.Add(Instantiate(_deleteButtonPrefab, newRow.transform));
                }

                // Copied into a local so that each listener captures its own definition rather
                // than the loop variable.
                PathAnalysisDefinition definition = _definitions[i];
                _rows[i].SetLinkedInstance(definition);
                _rows[i].ResetUIState();
                _rows[i].gameObject.SetActive(true);

                // Pooled buttons still hold the listeners from earlier calls, so those are removed
                // before the button is bound to the row's current definition.
                _deleteButtons[i].onClick.RemoveAllListeners();
                _deleteButtons[i].onClick.AddListener(() => OnDeleteButtonPressed(definition));
            }

            for (int i = _definitions.Count; i < _rows.Count; i++)
            {
                _rows[i].gameObject.SetActive(false);
            }

            _noInstancesMessage.SetActive(_definitions.Count == 0);
            _viewAllButton.interactable = _definitions.Count > 0;

            UpdateDeleteModeUI();
        }

        /// <summary>
        /// Only the host deletes; a participant leaves delete mode.
        /// </summary>
        public void UpdateDeleteModeUI()
        {
            // A missing manager counts as not host.
            bool isHost = PathAnalysisManager.Instance != null && PathAnalysisManager.Instance.IsHost;
            if (!isHost)
            {
                // Clearing the stored flag keeps it off for later refreshes too, so a participant
                // never sees delete buttons even if a caller asked for delete mode.
                _deleteModeActive = false;
            }

            _deleteModeToggle.gameObject.SetActive(isHost);
            // Set without notify, so syncing the toggle does not call
            // OnDeleteModeToggleValueChanged back.
            _deleteModeToggle.SetIsOnWithoutNotify(_deleteModeActive);

            foreach (Button deleteButton in _deleteButtons)
            {
                // Buttons on hidden pooled rows are switched too, but they stay invisible because
                // their parent row is inactive.
                deleteButton.gameObject.SetActive(_deleteModeActive);
            }
        }

        public void OnDeleteModeToggleValueChanged(bool isOn)
        {
            _deleteModeActive = isOn;
            UpdateDeleteModeUI();
        }

        public void OnViewAllButtonPressed()
        {
            if (_definitions.Count > 0)
            {
                // Passes a copy, so the overview's list is independent of the list this page was
                // given.
                _manager.DisplayMultiplePathAnalysisDefinitionsOverview(new List<PathAnalysisDefinition>(_definitions));
            }
        }

        private void OnDeleteButtonPressed(PathAnalysisDefinition definition)
        {
            // Nothing changes until Yes is pressed. The callback deletes through the manager, then
            // rebuilds from the manager's current list with delete mode still on.
            _manager.Panel.QuestionDialog.Show("Delete the Path Analysis '" + definition.Name + "'? The deletion is kept when the Layout is saved.", XR.UI.EDialogButtons.YesCancel, () =>
            {
                _manager.DeletePathAnalysisDefinition(definition);
                DisplayInstanceSelection(_manager.GetInstanceDefinitionsToList(), true);
            });
        }
    }
}
