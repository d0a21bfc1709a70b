/*
 * Shows or hides a panel with a message.
 */
using TMPro;
using UnityEngine;

namespace XR.ModelSelect
{
    public class FileSelectBlockingPanel : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _messageText = null;

        public void SetPanelActiveState(bool active, string message = "")
        {
            // The text is replaced on every call, shown or hidden, so an old message never carries
            // over to the next activation.
            _messageText.text = message;
            gameObject.SetActive(active);
        }
    }
}
