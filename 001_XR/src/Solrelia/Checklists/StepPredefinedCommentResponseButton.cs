using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Solrelia.Checklists
{
    /// <summary>
    /// One canned response of the step comments tab. Pressing it makes the response the step's
    /// comment; it shows itself selected while the step's comment is its response.
    /// </summary>
    public class StepPredefinedCommentResponseButton : MonoBehaviour
    {
        [SerializeField] private Button _button = null;
        [SerializeField] private TextMeshProUGUI _responseText = null;
        [SerializeField] private GameObject _selectedIndicator = null;

        private string _response;
        private ChecklistStepPanelComments _commentsPanel;
        private bool _listenerAdded;

        /// <summary>
        /// Gives the button its response and its panel, and marks it selected when it matches the
        /// current comment.
        /// </summary>
        public void SetLinkedResponse(string response, ChecklistStepPanelComments commentsPanel, string currentComment)
        {
            _response = response;
            _commentsPanel = commentsPanel;
            _responseText.text = response;

            // Buttons are pooled and relinked for every step, so the listener is added only once.
            if (!_listenerAdded && _button != null)
            {
                _button.onClick.AddListener(OnResponseButtonPressed);
                _listenerAdded = true;
            }

            EvaluateSelectedState(currentComment);
        }

        public void EvaluateSelectedState(string currentComment)
        {
            _selectedIndicator.SetActive(!string.IsNullOrEmpty(_response) && _response == currentComment);
        }

        public void OnResponseButtonPressed()
        {
            if (_commentsPanel != null)
            {
                _commentsPanel.PredefinedResponseSelected(_response);
            }
        }
    }
}
