/*
 * Shows whether a comment is being spectated. SetIsSpectating stores the flag and then sets the
 * label to "Stop" or "View" and swaps between the stop and start icons. The flag is serialized so
 * its value can be seen in the inspector.
 */
using XR.External;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace XR.Comments
{
    public class SpectateCommentButton : MonoBehaviour
    {
        [SerializeField]
        private TextMeshProUGUI spectateCommentButtonText;

        [SerializeField]
        private Image spectateCommentButtonImage;

        [SerializeField]
        private Sprite startSpectateIcon;

        [SerializeField]
        private Sprite stopSpectateIcon;
        
        [Header("Serialized for debug")]
        [SerializeField]
        private bool _isSpectatingComment;

        #region Public Method Calls

        public void SetIsSpectating(bool isSpectating)
        {
            _isSpectatingComment = isSpectating;
            UpdateSpectatingCommentButton();
        }
        
        #endregion

        private void UpdateSpectatingCommentButton()
        {
            spectateCommentButtonText.text = _isSpectatingComment ? "Stop" : "View";
            spectateCommentButtonImage.sprite = _isSpectatingComment ? stopSpectateIcon : startSpectateIcon;
        }
    }
}
