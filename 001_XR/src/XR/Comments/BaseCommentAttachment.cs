/*
 * A placed comment that can open its media in place. SetLinkedComment fills the review button,
 * hides the overlay message and shows the delete button to the host or the comment's author. The
 * view toggle downloads the comment through the comments view model the first time, then shows or
 * hides CommentsMediaDisplay on later presses. UpdateCommentDetails refreshes text and media and
 * downloads a video again if its local file is gone. Layout is rebuilt over two frames whenever
 * the media panel's visibility changes, and any recorded video file is deleted on destroy.
 */
using System.Collections;
using System.IO;

using TMPro;

using XR.External;
using XR.General;
using XR.UI;

using UnityEngine;
using UnityEngine.UI;

namespace XR.Comments
{
    public class BaseCommentAttachment : BasePlacedComment
    {
        [Header("Comment Attachment")]
        [SerializeField]
        PlacedCommentReviewButton _placedCommentReviewButton = null;
        [SerializeField]
        MessagePanelViewModel _messagePanel = null;
        [SerializeField]
        CommentsMediaDisplay _commentsMediaDisplay = null;
        [SerializeField]
        protected GameObject _messageDisplay = null;
        [SerializeField]
        TextMeshProUGUI _messageText = null;
        [SerializeField]
        GameObject _deleteButton = null;

        [Header("View Comment Button")]
        [SerializeField]
        protected BaseTSButton _viewCommentToggle = null;

        /// <summary>
        /// True while the media panel is open; SetCommentsMediaDisplayActive keeps it in step with
        /// the toggle.
        /// </summary>
        bool _displayingCommentMedia = false;

        /// <summary>
        /// Set only when a download completes. After that the toggle shows the downloaded media
        /// without downloading again.
        /// </summary>
        bool _commentSetUpToView = false;
        /// <summary>
        /// Path of a local video file that OnDestroy deletes if it is non-empty and the file
        /// exists.
        /// </summary>
        string _videoFilePath = "";

        public CommentsMediaDisplay CommentsMediaDisplay => _commentsMediaDisplay;

        public override void SetLinkedComment(SessionComment comment, string instanceName)
        {
            base.SetLinkedComment(comment, instanceName);

            _placedCommentReviewButton.Show(comment, instanceName);

            SetOverlayMessageDisplayActive(false);
            // The delete button is shown to the host or to the user who wrote the comment.
            _deleteButton.SetActive(IsCurrentlyHost || BaseCommentsManager.Instance.CheckCurrentUserMatchesCommentAuthor(LinkedCommentAuthorEmail));
        }

        public void SetOverlayMessage(string message)
        {
            _messageText.text = message;

            SetOverlayMessageDisplayActive(true);
            // The canvas is activated as well, so the message shows even if the canvas was hidden.
            SetCanvasActive(true);
        }

        public void SetVideoFilePath(string videoFilePath)
        {
            _videoFilePath = videoFilePath;
        }

        public void OnViewCommentToggleButtonPressed(bool isOn)
        {
            // Presses that match the current state do nothing. The first turn-on starts a
            // download, and the panel opens later in OnDownloadCommentComplete, not here.
            if (isOn && !_displayingCommentMedia)
            {
                if (!_commentSetUpToView)
                {
                    var comment = _placedCommentReviewButton.Comment;

                    DownloadComment(comment);
                }
                else
                {
                    SetCommentsMediaDisplayActive(true);
                }
            }
            else if (!isOn && _displayingCommentMedia)
            {
                SetCommentsMediaDisplayActive(false);
            }
        }

        public void OnViewCommentInPanelButtonPressed()
        {
            // Refuses while a comment is being created in the main panel, and shows a message
            // instead.
            if (BaseCommentsPanel.Instance.HasIncompleteComment)
            {
                _messagePanel.ShowMessage("Unable to view Comment", "Can not view Comment in main panel as there is currently a Comment being created.");
                return;
            }

            BaseCommentsPanel.Instance.RequestComment(_placedCommentReviewButton.Comment);
        }

        public void OnCloseCommentButtonPressed()
        {
            SetCommentsMediaDisplayActive(false);
        }

        public override void UpdateCommentText(string text)
        {
            _messageText.text = text;

            var commentType = BaseCommentsManager.GetCommentTypeFromText(_linkedComment.Type);

            CommentsMediaDisplay.ViewComment(commentType, text, false);
        }

        public override void UpdateCommentDetails(SessionComment sessionComment)
        {
            base.UpdateCommentDetails(sessionComment);
            _linkedComment = sessionComment;
            _placedCommentReviewButton.UpdateCommentDetails(sessionComment);

            var message = sessionComment.Text;
            // True only when the text switches between empty and non-empty. For example, "" to
            // "Hi" is true, while "Hi" to "Hello" is false; only the true case rebuilds the layout
            // below.
            var messageChanged = (string.IsNullOrEmpty(_messageText.text) != string.IsNullOrEmpty(message));
            _messageText.text = message;

            var commentType = BaseCommentsManager.GetCommentTypeFromText(_linkedComment.Type);
            CommentsMediaDisplay.ViewComment(commentType, message, false);

            // Runs only while downloaded media is open. Video types download again when no file
            // exists at the comment's path, and other types rebuild the layout if messageChanged.
            if (_displayingCommentMedia && _commentSetUpToView)
            {
                if (_linkedComment.Type == "Video" || _linkedComment.Type == "VideoFile")
                {
                    var commentPath = BaseCommentsManager.Instance.CommentFile(_linkedComment.Id, _linkedComment.Type);

                    if (!File.Exists(commentPath))
                    {
                        DownloadComment(_linkedComment);
                    }
                }
                else if(messageChanged)
                {
                    StartCoroutine(RebuildLayoutNextFrame());
                }
            }
        }

        // Ensure that linked components within the editor are set to call one of these methods.
        // All of them should call the relevant base method via an override
        // DO NOT CALL THE PROTECTED AND INTERNAL METHODS DIRECTLY
        // (They should end in a Button, but these are not included for separation, due to editor issues)
        public void OnAcceptButtonPressed()
        {
            OnAcceptDraggableRepositionButtonPressed();
            // The display offset is updated after the reposition is accepted, so it uses the new
            // placement.
            UpdateCommentDisplayOffset();
        }
        public void OnRejectButtonPressed()
        {
            OnRejectDraggableRepositionButtonPressed();
        }

        protected virtual void SetOverlayMessageDisplayActive(bool active)
        {
            _messageDisplay.SetActive(active);
        }

        void SetCommentsMediaDisplayActive(bool active)
        {
            // The flag is set before isOn below, so if the toggle reports the change back to
            // OnViewCommentToggleButtonPressed, its guards see no change.
            _displayingCommentMedia = active;

            _commentsMediaDisplay.gameObject.SetActive(active);
            _viewCommentToggle.isOn = active;
            // Unity cannot start a coroutine on an inactive object, so the rebuild is skipped when
            // this object is inactive.
            if (gameObject.activeInHierarchy)
            {
                StartCoroutine(RebuildLayoutNextFrame());
            }
        }

        IEnumerator RebuildLayoutNextFrame()
        {
            // Two end-of-frame passes, each forcing a rebuild of the canvas layout.
            int repeat = 2;
            for (int i = 0; i < repeat; i++)
            {
                yield return new WaitForEndOfFrame();
                LayoutRebuilder.ForceRebuildLayoutImmediate(_canvas.transform as RectTransform);
            }
        }

        void DownloadComment(SessionComment comment)
        {
            // The cast needs this instance to be a CommentAttachment; if it is not, it throws.
            // OnDownloadCommentComplete is called when the download finishes.
            StartCoroutine(BaseCommentsManager.Instance.CommentsViewModel.DownloadCommentWithoutPanel(comment, (CommentAttachment)this, OnDownloadCommentComplete));
            _progressPanel.ShowProgress("Downloading Comment...", null, true);
        }

        void OnDownloadCommentComplete()
        {
            _progressPanel.SetProgress(1f, true);
            // Marks the media as ready, so later toggles show it without downloading again.
            _commentSetUpToView = true;
            SetCommentsMediaDisplayActive(true);
        }

        protected override void PresenterChanged(bool isNowHost)
        {
            base.PresenterChanged(isNowHost);
            // Delete visibility is recomputed on a presenter change with the same host-or-author
            // rule as SetLinkedComment.
            _deleteButton.SetActive(isNowHost || BaseCommentsManager.Instance.CheckCurrentUserMatchesCommentAuthor(LinkedCommentAuthorEmail));
        }

        protected override void Initialise()
        {
            // Repeat calls return at once; the base call is expected to set _hasInitialised.
            if (_hasInitialised)
            {
                return;
            }

            base.Initialise();

            _messagePanel.gameObject.SetActive(false);
            SetCommentsMediaDisplayActive(false);

            // At this point only the host sees the delete button; SetLinkedComment adds the author
            // check once a comment is linked.
            _deleteButton.SetActive(IsCurrentlyHost);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            if (!string.IsNullOrEmpty(_videoFilePath) && File.Exists(_videoFilePath))
            {
                File.Delete(_videoFilePath);
            }

            _placedCommentReviewButton.ClearComponentInstanceId();
        }
    }
}
