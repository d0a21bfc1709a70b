/*
 * Review page for a single comment, working in two modes. Reviewing a new comment before creation
 * gives editable text with reject and attach buttons; viewing an existing comment gives read-only
 * text with an edit button when allowed. Each Review* method drops held media, records the type
 * and new media, and calls PrepareUIForDisplay, which configures the CommentsMediaDisplay and the
 * buttons. The View* methods first store the comment being viewed. EditComment makes a viewed
 * comment editable, and OnAcceptEditButtonPressed hands the held media to the manager before the
 * panel accepts the edit.
 */
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using XR.Dictation;
using XR.UI;
using XR.External;
using XR.MediaCapture;
using XRServer;
using XR.MultiUserClient;


namespace XR.Comments
{
    public class BaseCommentsReviewInterface : MonoBehaviour
    {
        [SerializeField] private GameObject _rejectButton;
        [SerializeField] private BaseTSButton _attachButton;
        [SerializeField] protected CommentsMediaDisplay _commentsMediaDisplay;
        [SerializeField] protected BaseTSButton _dictateTextButton;
        /// <summary>
        /// Set by the View* methods and cleared by ClearCommentPlayback. While it is non-null, the
        /// author check in PrepareUIForDisplay applies and hiding the page runs LeaveCommentView.
        /// </summary>
        [SerializeField] private SessionComment _currentViewingComment;
        [SerializeField] private GameObject _editButton;
        [SerializeField] private GameObject _acceptEditButton;
        
        protected CommentsPanel _commentsPanel;
        private CommentType _currentCommentType;
        /// <summary>
        /// The media held for the shown comment are kept so that an edit can resubmit them.
        /// ClearAttachedMedia runs at the start of every Review* method, so at most one of these
        /// three fields is set.
        /// </summary>
        private Texture2D _attachedImage;
        private AudioClip _attachedAudio;
        private string _attachedVideoFileName;
        /// <summary>
        /// Records the last mode. OnCommentsPermissionsChanged changes the edit button only in
        /// ReviewComment mode.
        /// </summary>
        private TextCommentDisplayMode _currentDisplayMode;
        
        public string CommentInputFieldText => _commentsMediaDisplay.CommentInputFieldText;
        public SessionComment CurrentViewingComment => _currentViewingComment;
        public bool EditingExistingComment { get; set; } = false;
        
        protected enum TextCommentDisplayMode
        {
            CommentCreation,
            ReviewComment,
            Off
        }
        
        protected bool _hasInitialised = false;
        
        /// <summary>
        /// Runs only once. Reject and attach stay hidden until a review shows them, and the
        /// dictation button follows the preference.
        /// </summary>
        public virtual void Initialise(CommentsPanel commentsPanel)
        {
            if (!_hasInitialised)
            {
                _commentsPanel = commentsPanel;
                _rejectButton.SetActive(false);
                _attachButton.gameObject.SetActive(false);
                _dictateTextButton.gameObject.SetActive(PreferenceManager.Instance.EnableTextDictation);

                _hasInitialised = true;
            }
        }

        /// <summary>
        /// Hiding the page while an existing comment is shown tears the view down; activating the
        /// page does nothing here.
        /// </summary>
        public virtual void SetPageActive(bool active)
        {
            if (!active && _currentViewingComment != null)
            {
                LeaveCommentView();
            }
        }

        #region Comment Review

        public void ViewTextComment(SessionComment commentData)
        {
            _currentViewingComment = commentData;
            // The comment is stored before ReviewText runs so that PrepareUIForDisplay can use it
            // when deciding the edit button.
            ReviewText(commentData.Text, false);
            GetCommentHeader(commentData);
        }


        public void ViewPictureComment(Texture2D imageTexture, SessionComment commentData)
        {
            _currentViewingComment = commentData;
            ReviewPicture(imageTexture, false, commentData.Text);
            GetCommentHeader(commentData);
        }


        public void ViewAudioComment(AudioClip audioClip, SessionComment commentData)
        {
            _currentViewingComment = commentData;
            ReviewAudio(audioClip, false, commentData.Text);
            GetCommentHeader(commentData);
        }


        public void ViewVideoComment(string fileName, SessionComment commentData)
        {
            _currentViewingComment = commentData;
            ReviewVideo(fileName, false, commentData.Text); 
            GetCommentHeader(commentData);
        }


        public virtual void ReviewText(string commentText, bool reviewingBeforeCreation)
        {
            ClearAttachedMedia();
            _currentCommentType = CommentType.Text;
            PrepareUIForDisplay(reviewingBeforeCreation, commentText);
        }


        public virtual void ReviewPicture(Texture2D imageTexture, bool reviewingBeforeCreation, string commentText = "")
        {
            ClearAttachedMedia();
            _currentCommentType = CommentType.Picture;
            _attachedImage = imageTexture;

            // The sprite covers the whole texture, with a centred pivot and 100 pixels per unit.
            var sprite = Sprite.Create(imageTexture, new Rect(0.0f, 0.0f, imageTexture.width, imageTexture.height), new Vector2(0.5f, 0.5f), 100.0f);
            _commentsMediaDisplay.ActivateCommentImage(sprite);
            
            PrepareUIForDisplay(reviewingBeforeCreation, commentText);
        }

        
        public virtual void ReviewAudio(AudioClip audioClip, bool reviewingBeforeCreation, string commentText = "")
        {
            ClearAttachedMedia();
            _currentCommentType = CommentType.Audio;

            // A null clip counts as invalid media: the text area is switched off, attach is hidden
            // and no playback is shown.
            if (audioClip != null)
            {
                _attachedAudio = audioClip;
                PrepareUIForDisplay(reviewingBeforeCreation, commentText);
                _commentsMediaDisplay.ShowAudioPlayback(audioClip);
            }
            else
                PrepareUIForDisplay(reviewingBeforeCreation, commentText, false);
        }

        
        public virtual void ReviewVideo(string fileName, bool reviewingBeforeCreation, string commentText = "")
        {
            ClearAttachedMedia();
            _currentCommentType = CommentType.Video;

            // A missing file and a zero-byte file are both treated as invalid media.
            if (File.Exists(fileName) && new FileInfo(fileName).Length > 0)
            {
                _attachedVideoFileName = fileName;
                PrepareUIForDisplay(reviewingBeforeCreation, commentText);
                _commentsMediaDisplay.ShowVideoPlayback(fileName);
            }
            else
            {
                // If the file doesn't exist, then show media as invalid
                PrepareUIForDisplay(reviewingBeforeCreation, commentText, false);
            }
        }


        /// <summary>
        /// ViewComment sets the container first, and SetTextCommentDisplayMode may then hide it
        /// again for invalid media. Edit is allowed with no network client, with edit permission,
        /// or for a viewed comment whose author matches the current user. For example, viewing
        /// another person's comment without edit permission hides the edit button. The edit button
        /// never appears during creation.
        /// </summary>
        protected virtual void PrepareUIForDisplay(bool reviewingBeforeCreation, string commentText, bool mediaValid = true)
        {
            _commentsMediaDisplay.ViewComment(_currentCommentType, commentText, reviewingBeforeCreation);

            if (mediaValid)
                SetTextCommentDisplayMode(reviewingBeforeCreation
                    ? TextCommentDisplayMode.CommentCreation
                    : TextCommentDisplayMode.ReviewComment);
            else
                SetTextCommentDisplayMode(TextCommentDisplayMode.Off);

            _rejectButton.SetActive(reviewingBeforeCreation);
            _attachButton.gameObject.SetActive(reviewingBeforeCreation & mediaValid);

            bool canEditOwn = BaseNetworkClientMain.Instance == null ||
                              BaseNetworkClientMain.Instance.LocalUserBehaviour.CanEditComments;

            if (_currentViewingComment != null && !canEditOwn)
                canEditOwn = BaseCommentsManager.Instance.CheckCurrentUserMatchesCommentAuthor(_currentViewingComment.AuthorEmail);
            
            _editButton.SetActive(!reviewingBeforeCreation & canEditOwn);
            _acceptEditButton.SetActive(false);
            UpdateAttachButtonInteractableState();
        }


        public virtual void GetCommentHeader(SessionComment comment) { }

        
        /// <summary>
        /// CommentCreation shows the text and makes it editable, ReviewComment shows it read-only,
        /// and Off hides the container.
        /// </summary>
        protected virtual void SetTextCommentDisplayMode(TextCommentDisplayMode displayMode)
        {
            bool commentInputFieldInteractive = false;
            bool commentInputContainerActive = true;
            
            switch (displayMode)
            {
                case TextCommentDisplayMode.CommentCreation:
                    commentInputFieldInteractive = true;
                    break;
                
                case TextCommentDisplayMode.Off:
                    commentInputContainerActive = false;
                    break;
                
                case TextCommentDisplayMode.ReviewComment:
                    break;
                
                default: break;
            }
            
            _commentsMediaDisplay.SetCommentTextInputFieldInteractable(commentInputFieldInteractive);
            _commentsMediaDisplay.CommentTextInputContainer.SetActive(commentInputContainerActive);
            _currentDisplayMode = displayMode;
        }

        
        /// <summary>
        /// Unlike ClearAttachedMedia, this also resets the display and forgets the viewed comment.
        /// </summary>
        protected virtual void ClearCommentPlayback()
        {        
           SetTextCommentDisplayMode(TextCommentDisplayMode.Off);
           _commentsMediaDisplay.ClearMediaDisplay();
           _currentViewingComment = null;
           _attachedImage = null;
           _attachedAudio = null;
           _attachedVideoFileName = null;
        }

        
        private void ClearAttachedMedia()
        {
            _attachedImage = null;
            _attachedAudio = null;
            _attachedVideoFileName = null;
        }


        /// <summary>
        /// Clears the display, lets the manager take selections again, tells the view model that
        /// viewing stopped and leaves edit mode.
        /// </summary>
        public void LeaveCommentView()
        {
            ClearCommentPlayback();
            BaseCommentsManager.Instance.IgnoreSelections(false);
            _commentsPanel.CommentsVM.StopViewingComment();
            EditingExistingComment = false;
        }

        
        public void ClearVideoFile()
        {
            _commentsMediaDisplay.ClearVideoFile();
        }
        #endregion


        #region Buttons
        public void OnPageBackButtonPressed()
        {
            _commentsPanel.ReturnToCommentsListing();
        }


        public void OnRejectButtonPressed()
        {
            _commentsPanel.CommentRejected();
        }


        public void OnAcceptButtonPressed()
        {
            _commentsPanel.CommentAccepted();
        }


        /// <summary>
        /// Marks the comment as being edited before handing over data. Only the media field that is
        /// set is passed on, with audio converted to WAV bytes first, and then the panel accepts
        /// the edit.
        /// </summary>
        public void OnAcceptEditButtonPressed()
        {
            var manager = BaseCommentsManager.Instance;
            EditingExistingComment = true;

            if (_attachedImage != null)
                manager.SetEditImageData(_attachedImage);
            
            if (_attachedAudio != null)
            {
                byte[] wavBytes;
                using (var wavStream = SaveWav.ConvertToWAV(_attachedAudio) as MemoryStream)
                {
                    wavBytes = wavStream.ToArray();
                }
                manager.SetAudioData(wavBytes, _attachedAudio);
            }

            if (_attachedVideoFileName != null)
                manager.SetVideoDataFilePath(_attachedVideoFileName);

            _commentsPanel.CommentEditAccepted();
        }


        public virtual void OnDictateButtonPressed()
        {
            _commentsPanel.DictationPanel.StartDictationForInputField(_commentsMediaDisplay.CommentTextInputField, null);
        }

        public virtual void OnTextInputValueChanged()
        {
            UpdateAttachButtonInteractableState();
        }
        
        /// <summary>
        /// Shows the container explicitly, so text can be edited even when invalid media had hidden
        /// it. The edit button is swapped for accept-edit, and reject and attach are hidden.
        /// </summary>
        public virtual void EditComment()
        {
            SetTextCommentDisplayMode(TextCommentDisplayMode.CommentCreation);
            _commentsMediaDisplay.CommentTextInputContainer.SetActive(true);

            _rejectButton.SetActive(false);
            _attachButton.gameObject.SetActive(false);
            _editButton.SetActive(false);
            _acceptEditButton.SetActive(true);
        }

        /// <summary>
        /// Attach is disabled only for a Text comment with empty text. Media comments can be
        /// attached without text, so an Audio comment with no text stays attachable.
        /// </summary>
        private void UpdateAttachButtonInteractableState()
        {
            _attachButton.interactable = true;
            
            if (_currentCommentType == CommentType.Text && string.IsNullOrEmpty(_commentsMediaDisplay.CommentInputFieldText))
                _attachButton.interactable = false;
        }

        public void OnCommentsPermissionsChanged(CommentsPermissions permissions)
        {
            // Here the edit button depends only on the Edit permission, without the author match
            // used in PrepareUIForDisplay.
            if (_currentDisplayMode == TextCommentDisplayMode.ReviewComment)
                _editButton.SetActive(permissions == CommentsPermissions.Edit);
        }
        #endregion
    }
}
