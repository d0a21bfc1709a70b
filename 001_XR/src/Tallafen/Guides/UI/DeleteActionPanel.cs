/*
 * ShowPanel stores the object and writes a confirmation message, warning for a group that its
 * whole assembly goes too; a null object hides the panel instead. Confirm clears the stored object
 * before closing the menu through the info panel and deleting it, so a repeated confirm finds
 * nothing to delete. Both buttons close the panel through the info panel, not HidePanel.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Tallafen.Guides.UI
{
    /// <summary>
    /// Asks the author to confirm deleting the object shown in the info panel.
    /// </summary>
    public class DeleteActionPanel : MonoBehaviour
    {
        [SerializeField] private TMP_Text _messageText;
        [SerializeField] private Button _confirmButton;
        [SerializeField] private Button _cancelButton;

        private GuidesObject _objectToDelete;

        public bool IsShowing => gameObject.activeSelf;

        public void ShowPanel(GuidesObject guidesObject)
        {
            _objectToDelete = guidesObject;
            // The stored object is already null here, so a later Confirm deletes nothing.
            if (guidesObject == null)
            {
                HidePanel();
                return;
            }
            if (_messageText != null)
            {
                _messageText.text = guidesObject.IsGroup
                    ? $"Delete '{guidesObject.Name}'? This deletes its whole assembly from the guide."
                    : $"Delete '{guidesObject.Name}' from the guide?";
            }
            gameObject.SetActive(true);
        }

        public void HidePanel()
        {
            gameObject.SetActive(false);
        }

        private void Confirm()
        {
            var guidesObject = _objectToDelete;
            _objectToDelete = null;
            AuthorMenuInfoPanel.Instance.SetDeleteMenuActiveState(false);
            if (guidesObject != null)
            {
                guidesObject.Delete();
            }
        }

        private void Awake()
        {
            if (_confirmButton != null) _confirmButton.onClick.AddListener(Confirm);
            if (_cancelButton != null) _cancelButton.onClick.AddListener(() => AuthorMenuInfoPanel.Instance.SetDeleteMenuActiveState(false));
        }
    }
}
