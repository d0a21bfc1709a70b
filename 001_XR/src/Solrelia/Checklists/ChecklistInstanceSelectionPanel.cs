using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Solrelia.Checklists
{
    /// <summary>
    /// Page of the checklists panel listing the saved instances of the chosen checklist (or the
    /// saved ad-hoc checklists) in this session, one button each. Choosing one reopens it.
    /// </summary>
    public class ChecklistInstanceSelectionPanel : MonoBehaviour
    {
        [SerializeField] private Transform _rowParent = null;
        [Tooltip("A button whose child text shows the instance name")]
        [SerializeField] private Button _rowPrefab = null;

        private readonly List<Button> _rows = new List<Button>();

        /// <summary>
        /// Lists the instances. Rows are pooled: new ones are made only when there are more
        /// instances than rows, spare rows are hidden.
        /// </summary>
        public void DisplayChecklistInstances(List<ChecklistInstanceIdentifier> instanceIdentifiers)
        {
            int counter = 0;
            foreach (ChecklistInstanceIdentifier instanceIdentifier in instanceIdentifiers)
            {
                if (counter >= _rows.Count)
                {
                    _rows.Add(Instantiate(_rowPrefab, _rowParent));
                }

                Button row = _rows[counter];
                TMP_Text label = row.GetComponentInChildren<TMP_Text>(true);
                if (label != null)
                {
                    label.text = instanceIdentifier.Name;
                }

                ChecklistInstanceIdentifier rowInstance = instanceIdentifier;
                row.onClick.RemoveAllListeners();
                row.onClick.AddListener(() => ChecklistsManager.Instance.ChecklistInstanceIdentifierSelected(rowInstance));
                row.gameObject.SetActive(true);
                counter++;
            }

            for (int i = counter; i < _rows.Count; i++)
            {
                _rows[i].gameObject.SetActive(false);
            }
        }
    }
}
