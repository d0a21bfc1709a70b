/*
 * Shows one part linked to a checklist step as a row that displays the part's transform name and
 * offers an unlink button. SetPart must run before UpdateVisuals or the unlink handler, since both
 * read the step and component that SetPart stores.
 */
using TMPro;
using Solrelia.Checklists;
using UnityEngine;
using UnityEngine.UI;
using XR.ProductionLayout;

namespace Solrelia.Checklists
{
    public class ChecklistStepLinkedPartPreviewRow : MonoBehaviour
    {
        [SerializeField] Button _unlinkPartButton = null;
        [SerializeField] TextMeshProUGUI _nameText = null;

        ChecklistsManager _checklistsManager;
        ChecklistStep _checklistStep;
        ComponentInstance _componentInstance;

        public ChecklistStep LinkedStep => _checklistStep;
        public ComponentInstance LinkedComponent => _componentInstance;

        /// <summary>
        /// Shows or hides the unlink button by activating its GameObject, rather than changing its
        /// interactable flag.
        /// </summary>
        public void SetButtonInteractableState(bool isInteractable) => _unlinkPartButton.gameObject.SetActive(isInteractable);

        public void SetPart(ChecklistStep step, ComponentInstance componentInstance)
        {
            if (_checklistsManager == null)
            {
                _checklistsManager = ChecklistsManager.Instance;
            }

            // keep reference to linked objects.
            _checklistStep = step;
            _componentInstance = componentInstance;

            _nameText.text = _componentInstance.transform.name;
        }

        public void UpdateVisuals()
        {
            _nameText.text = _componentInstance.transform.name;
        }

        /// <summary>
        /// Asks the stored step to drop this component; this method does not remove the row itself.
        /// </summary>
        public void OnUnlinkPartButtonPressed()
        {
            _checklistStep.RemoveLinkedPart(_componentInstance);
        }
    }
}
