/*
 * NewObjectHighlighted records the object, drops a selected ghost that belongs to another parent,
 * and calls Refresh. Refresh destroys and rebuilds the row buttons from a copy of the parent's
 * ghosts on this step, then selects the first ghost if none is selected. Changing the selected
 * ghost's type and deleting it both rebuild the list and rewrite the step panel's actions-required
 * area. The button listeners are added in Start, after the base area starts.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Tallafen.Guides.UI
{
    /// <summary>
    /// The ghosts of the object shown in the author info panel on the current step: one row per
    /// ghost, and for the picked ghost its type, its snap comment and its removal.
    /// </summary>
    public class GhostArea : AuthorPanelArea
    {
        [SerializeField] private TMP_Text _ghostCountText;
        [SerializeField] private Transform _ghostRowContainer;
        [SerializeField] private Button _ghostRowPrefab;

        [Header("Selected Ghost")]
        [SerializeField] private GameObject _selectedGhostArea;
        [SerializeField] private TMP_Text _ghostTypeText;
        [SerializeField] private Button _cycleGhostTypeButton;
        [SerializeField] private Button _snapCommentButton;
        [SerializeField] private Button _deleteGhostButton;

        private readonly List<Button> _rows = new List<Button>();
        /// <summary>
        /// Null when the shown object has no ghosts, which leaves an empty list.
        /// </summary>
        private GhostParent _ghostParent;

        public GuidesGhost SelectedGhost { get; private set; }

        /// <summary>
        /// Lists the ghosts of the object; objects without ghosts empty the list.
        /// </summary>
        public void NewObjectHighlighted(GuidesObject guidesObject)
        {
            _lastHighlightedObject = guidesObject;
            _ghostParent = guidesObject != null ? guidesObject.AsGhostParent : null;
            // A selection survives only while the new object is the same ghost parent.
            if (SelectedGhost != null && (_ghostParent == null || SelectedGhost.Parent != _ghostParent))
            {
                SelectedGhost = null;
            }
            Refresh();
        }

        public void SelectGhost(GuidesGhost ghost)
        {
            SelectedGhost = ghost;
            WriteSelectedGhost();
        }

        public void Refresh()
        {
            foreach (var row in _rows)
            {
                if (row != null) Destroy(row.gameObject);
            }
            _rows.Clear();

            // Null entries are removed from this copy, not from the parent's own collection.
            var ghosts = _ghostParent != null ? new List<GuidesGhost>(_ghostParent.GhostsThisStep) : new List<GuidesGhost>();
            ghosts.RemoveAll(g => g == null);

            // One ghost reads "1 ghost on this step"; zero or three read "0 ghosts on this step"
            // and "3 ghosts on this step".
            if (_ghostCountText != null) _ghostCountText.text = ghosts.Count == 1 ? "1 ghost on this step" : $"{ghosts.Count} ghosts on this step";

            if (_ghostRowPrefab != null && _ghostRowContainer != null)
            {
                for (int i = 0; i < ghosts.Count; i++)
                {
                    var ghost = ghosts[i];
                    var row = Instantiate(_ghostRowPrefab, _ghostRowContainer);
                    var label = row.GetComponentInChildren<TMP_Text>(true);
                    // Rows are numbered from 1, so the first ghost is labelled "Ghost 1" followed
                    // by its type.
                    if (label != null) label.text = $"Ghost {i + 1}: {ghost.GhostType}";
                    // The ghost is a local of the loop body, so each row's listener selects its
                    // own ghost.
                    row.onClick.AddListener(() => SelectGhost(ghost));
                    _rows.Add(row);
                }
            }

            if (SelectedGhost == null && ghosts.Count > 0)
            {
                SelectedGhost = ghosts[0];
            }
            WriteSelectedGhost();
        }

        private void WriteSelectedGhost()
        {
            // The selected-ghost controls are shown only while a ghost is selected.
            if (_selectedGhostArea != null) _selectedGhostArea.SetActive(SelectedGhost != null);
            if (SelectedGhost != null && _ghostTypeText != null)
            {
                _ghostTypeText.text = SelectedGhost.GhostType.ToString();
            }
        }

        private void CycleGhostType()
        {
            if (SelectedGhost == null) return;
            var values = (GhostType[])System.Enum.GetValues(typeof(GhostType));
            // The type advances to the next enum value and wraps from the last value back to the
            // first.
            int index = System.Array.IndexOf(values, SelectedGhost.GhostType);
            SelectedGhost.ChangeGhostType(values[(index + 1) % values.Length]);
            // The list is rebuilt because each row label shows the ghost's type.
            Refresh();
            if (GuidesUI.StepPanel != null) GuidesUI.StepPanel.WriteActionsRequiredPanel();
        }

        private void EditSnapComment()
        {
            if (SelectedGhost == null || GuideSnapCommentManager.Instance == null) return;
            // The comment manager is given the ghost before it shows, along with that ghost's
            // current text.
            GuideSnapCommentManager.Instance.CurrentGhost = SelectedGhost;
            GuideSnapCommentManager.Instance.Show(SelectedGhost.SnapCommentText);
        }

        private void DeleteGhost()
        {
            if (SelectedGhost == null) return;
            var ghost = SelectedGhost;
            // The selection is cleared before deletion, so the Refresh below selects the first
            // remaining ghost, if any.
            SelectedGhost = null;
            ghost.Delete();
            Refresh();
            if (GuidesUI.StepPanel != null) GuidesUI.StepPanel.WriteActionsRequiredPanel();
        }

        protected override void Start()
        {
            base.Start();
            if (_cycleGhostTypeButton != null) _cycleGhostTypeButton.onClick.AddListener(CycleGhostType);
            if (_snapCommentButton != null) _snapCommentButton.onClick.AddListener(EditSnapComment);
            if (_deleteGhostButton != null) _deleteGhostButton.onClick.AddListener(DeleteGhost);
        }
    }
}
