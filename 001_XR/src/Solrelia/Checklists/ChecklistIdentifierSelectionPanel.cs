using System.Collections.Generic;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Solrelia.Checklists
{
    /// <summary>
    /// First page of the checklists panel: the checklist templates of the server, one button each,
    /// and the way into ad-hoc checklists. Choosing a template hands it to the checklists manager.
    /// </summary>
    public class ChecklistIdentifierSelectionPanel : MonoBehaviour
    {
        [SerializeField] private Transform _rowParent = null;
        [Tooltip("A button whose child text shows the checklist name")]
        [SerializeField] private Button _rowPrefab = null;
        [SerializeField] private GameObject _noChecklistsMessage = null;

        private readonly List<Button> _rows = new List<Button>();
        private List<ChecklistIdentifier> _identifiers = new List<ChecklistIdentifier>();

        /// <summary>
        /// Lists the templates. Rows are pooled: new ones are made only when there are more
        /// templates than rows, spare rows are hidden.
        /// </summary>
        public void DisplayChecklistIdentifiers(List<ChecklistIdentifier> identifiers)
        {
            _identifiers = identifiers ?? new List<ChecklistIdentifier>();

            int counter = 0;
            foreach (ChecklistIdentifier identifier in _identifiers)
            {
                if (counter >= _rows.Count)
                {
                    _rows.Add(Instantiate(_rowPrefab, _rowParent));
                }

                Button row = _rows[counter];
                TMP_Text label = row.GetComponentInChildren<TMP_Text>(true);
                if (label != null)
                {
                    label.text = string.IsNullOrEmpty(identifier.Description) ? identifier.Name : identifier.Name + "\n" + identifier.Description;
                }

                ChecklistIdentifier rowIdentifier = identifier;
                row.onClick.RemoveAllListeners();
                row.onClick.AddListener(() => ChecklistsManager.Instance.ChecklistIdentifierSelected(rowIdentifier));
                row.gameObject.SetActive(true);
                counter++;
            }

            for (int i = counter; i < _rows.Count; i++)
            {
                _rows[i].gameObject.SetActive(false);
            }

            if (_noChecklistsMessage != null)
            {
                _noChecklistsMessage.SetActive(counter == 0);
            }
        }

        /// <summary>
        /// Shows the list again on return; with refreshChecklistSelection the templates are fetched
        /// from the server anew, on a worker thread.
        /// </summary>
        public async void OnReturnFromChecklistOverview(bool refreshChecklistSelection = false)
        {
            if (refreshChecklistSelection)
            {
                DisplayChecklistIdentifiers(await Task.Run(ChecklistsManager.Instance.GetAvailableChecklistIdentifiers));
            }
            else
            {
                DisplayChecklistIdentifiers(_identifiers);
            }
        }

        public void OnAdhocButtonPressed()
        {
            ChecklistsManager.Instance.AdhocModeSelected();
        }
    }
}
