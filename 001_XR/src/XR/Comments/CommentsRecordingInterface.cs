/*
 * Shows the recording page: an icon for the comment type, a hint naming the type and a fill bar
 * for progress. Initialise stores the owning panel once. It must run before DisplayProgress, which
 * reads the view model through that panel. The stop button asks the panel to end recording, and
 * SetProgress moves the bar.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.External;

namespace XR.Comments
{
    public class CommentsRecordingInterface : MonoBehaviour
    {
        [SerializeField]
        private Image _recordingBar;
        
        [SerializeField]
        private Image _commentTypeIndicatorImage;
        
        [SerializeField]
        private TMP_Text _recordingHintText;
        
        private CommentsPanel _commentsPanel;

        private bool _hasInitialised;
        
        #region Public Method Calls
        
        public void Initialise(CommentsPanel commentsPanel)
        {
            if (_hasInitialised)
            {
                return;
            }

            _commentsPanel = commentsPanel;

            _hasInitialised = true;
        }

        public void DisplayProgress(CommentType commentType)
        {
            _commentTypeIndicatorImage.sprite = _commentsPanel.CommentsVM.GetSpriteForCommentType(commentType);
            _recordingHintText.text = $"Recording {commentType}...";
            // Each new recording starts with an empty bar. Image.fillAmount clamps to 0..1, so
            // SetProgress(0.5) fills half of it.
            _recordingBar.fillAmount = 0f;
        }
        
        #endregion
        
        #region Button Calls

        public void OnStopRecordingButtonPressed()
        {
            _commentsPanel.StopRecordingRequested();
        }
        
        #endregion

        public void SetProgress(float progress)
        {
            _recordingBar.fillAmount = progress;
        }
    }
}
