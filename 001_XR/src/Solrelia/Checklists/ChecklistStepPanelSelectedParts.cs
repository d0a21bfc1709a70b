using System.Collections.Generic;
using TMPro;
using UnityEngine;
using XR.ProductionLayout;

namespace Solrelia.Checklists
{
    /// <summary>
    /// Parts tab of a checklist step: one row for each part linked to the step. Only the host gets
    /// the rows' unlink buttons; parts are linked with the part select mode.
    /// </summary>
    public class ChecklistStepPanelSelectedParts : ChecklistStepPanelPage
    {
        [Header("Linked Parts")]
        [SerializeField] private Transform _rowParent = null;
        [SerializeField] private ChecklistStepLinkedPartPreviewRow _rowPrefab = null;
        [SerializeField] private TextMeshProUGUI _noPartsText = null;

        private readonly List<ChecklistStepLinkedPartPreviewRow> _rows = new List<ChecklistStepLinkedPartPreviewRow>();
        private bool _isHost = true;

        public override void Initialise(ChecklistStepPanel stepPanel)
        {
            if (!_hasInitialised)
            {
                base.Initialise(stepPanel);
                _checklistsManager.HostStatusChanged += OnHostStatusChanged;
                _isHost = _checklistsManager.IsHost;
            }
        }

        private void OnDestroy()
        {
            if (_checklistsManager != null)
            {
                _checklistsManager.HostStatusChanged -= OnHostStatusChanged;
            }
        }

        public void OnHostStatusChanged(bool isHost)
        {
            _isHost = isHost;
            foreach (ChecklistStepLinkedPartPreviewRow row in _rows)
            {
                row.SetButtonInteractableState(isHost);
            }
        }

        /// <summary>
        /// Rows are pooled: new ones are made only when there are more parts than rows, and spare
        /// rows are hidden. Parts removed from the layout are dropped from the step first.
        /// </summary>
        public override void UpdateInterfaceForStep(ChecklistStep step)
        {
            base.UpdateInterfaceForStep(step);

            step.RemoveNullParts();

            int counter = 0;
            foreach (ComponentInstance part in step.LinkedParts)
            {
                if (counter >= _rows.Count)
                {
                    _rows.Add(Instantiate(_rowPrefab, _rowParent));
                }

                ChecklistStepLinkedPartPreviewRow row = _rows[counter];
                row.SetPart(step, part);
                row.SetButtonInteractableState(_isHost);
                row.gameObject.SetActive(true);
                counter++;
            }

            for (int i = counter; i < _rows.Count; i++)
            {
                _rows[i].gameObject.SetActive(false);
            }

            if (_noPartsText != null)
            {
                _noPartsText.gameObject.SetActive(counter == 0);
                _noPartsText.text = _isHost ? "No linked parts - use Part Select to link parts to this step" : "No linked parts";
            }
        }
    }
}
