/*
 * Extends the review page with a header, a back button and a comment type icon. Each Review method
 * lets the base prepare the media and then overwrites the header with a type label. A failure
 * message replaces the label when the audio clip is null or the video file is missing or empty.
 * Before creation the back button, header and icon are hidden, and for saved comments
 * GetCommentHeader shows the author and creation time. The dictate button follows the dictation
 * preference and appears only in comment creation mode.
 */
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.External;
using XR.UI;
using XR.Utility;

namespace XR.Comments
{
    public class CommentsReviewInterface : BaseCommentsReviewInterface
    {
        [SerializeField]
        private GameObject _backButton;
        
        [SerializeField]
        private TextMeshProUGUI _headerText;
        
        [SerializeField]
        private Image _commentTypeIndicatorImage;

        public override void Initialise(CommentsPanel commentsPanel)
        {
            if (_hasInitialised)
            {
                return;
            }

            base.Initialise(commentsPanel);
            
            // Hides the dictate button when text dictation is off in preferences.
            _dictateTextButton.gameObject.SetActive(PreferenceManager.Instance.EnableTextDictation);
        }
        
        public override void SetPageActive(bool active)
        {
            gameObject.SetActive(active);
            
            base.SetPageActive(active);
        }
        
        public override void ReviewText(string commentText, bool reviewingBeforeCreation)
        {
            base.ReviewText(commentText, reviewingBeforeCreation);
            _headerText.text = "Text Comment";
        }

        public override void ReviewPicture(Texture2D imageTexture, bool reviewingBeforeCreation, string commentText = "")
        {
            base.ReviewPicture(imageTexture, reviewingBeforeCreation, commentText);
            _headerText.text = "Screenshot Comment";
        }

        public override void ReviewAudio(AudioClip audioClip, bool reviewingBeforeCreation, string commentText = "")
        {
            base.ReviewAudio(audioClip, reviewingBeforeCreation, commentText);
            _headerText.text = audioClip != null ? "Audio Comment" : "No audio was recorded!";
        }

        public override void ReviewVideo(string fileName, bool reviewingBeforeCreation, string commentText = "")
        {
            base.ReviewVideo(fileName, reviewingBeforeCreation, commentText);
            // A zero-length file counts as failed: the label reads Video Comment only if the file
            // exists and holds at least one byte.
            _headerText.text = File.Exists(fileName) && new FileInfo(fileName).Length > 0 ? "Video Comment" : "Video Comment: failed to record!";
        }

        protected override void PrepareUIForDisplay(bool reviewingBeforeCreation, string commentText, bool mediaValid = true)
        {
            base.PrepareUIForDisplay(reviewingBeforeCreation, commentText, mediaValid);
        
            // These controls are hidden while reviewing before creation and shown when viewing a
            // saved comment.
            _backButton.SetActive(!reviewingBeforeCreation);
            _headerText.gameObject.SetActive(!reviewingBeforeCreation);
            _commentTypeIndicatorImage.gameObject.SetActive(!reviewingBeforeCreation);
        }
        
        public override void GetCommentHeader(SessionComment comment)
        {
            base.GetCommentHeader(comment);
            // Rich text shows the author in bold, then the creation time on a size 12 line
            // formatted as day, short month name, year and 24-hour time.
            _headerText.text = "<b>" + comment.Author + "</b>" + 
                               "\n<size=\"12\">(" + comment.CreatedDate.ToString("dd MMM yyyy HH:mm:ss") + ")" +
                               "</size>";
            // The icon is shown here explicitly because PrepareUIForDisplay may have hidden it.
            _commentTypeIndicatorImage.gameObject.SetActive(true);
            _commentTypeIndicatorImage.sprite = _commentsPanel.CommentsVM.GetIconForCommentType(comment);
        }

        protected override void SetTextCommentDisplayMode(TextCommentDisplayMode displayMode)
        {
            base.SetTextCommentDisplayMode(displayMode);
            
            //Add this check since dictate button should never appear when editing text
            _dictateTextButton.gameObject.SetActive(PreferenceManager.Instance.EnableTextDictation && displayMode == TextCommentDisplayMode.CommentCreation);
        }
        
        protected override void ClearCommentPlayback()
        {
            // Spectating is stopped before the base clears playback.
            _commentsPanel.StopSpectatingCommentRequested();
            
            base.ClearCommentPlayback();
        }

        #region Button Calls

        public void OnSpectateButtonPressed()
        {
            // Switches on the view model's spectating flag, starting or stopping spectating.
            if (!_commentsPanel.CommentsVM.IsSpectatingComment)
            {
                _commentsPanel.SpectateCommentRequested();
            }
            else
            {
                _commentsPanel.StopSpectatingCommentRequested();
            }
        }

        public override void OnDictateButtonPressed()
        {
            base.OnDictateButtonPressed();
        }

        public override void EditComment()
        {
            base.EditComment();
            
            // Editing shows the back button and hides the header and type icon.
            _backButton.SetActive(true);
            _headerText.gameObject.SetActive(false);
            _commentTypeIndicatorImage.gameObject.SetActive(false);
        }

        #endregion
    }
}
