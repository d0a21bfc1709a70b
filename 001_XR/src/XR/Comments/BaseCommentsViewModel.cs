/*
 * Drives the comment workflow for a linked comments panel: starting a capture of a given type,
 * moving it to review, then uploading or rejecting it, and fetching stored comments for playback.
 * Progress is tracked in CurrentCommentingState (Recording, Saving, Reviewing, None), whose setter
 * also decides whether the host may be changed. Long work runs as coroutines that start an async
 * call on the comments manager, poll each frame until the task completes, then report through the
 * _error field shared by the upload and download helpers. SetLinkedPanel must supply the panel
 * before the methods that use it run, and derived classes provide the progress, error and hint
 * display.
 */
using XR.External;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System;
using System.Threading.Tasks;
using XR.Assembly;

namespace XR.Comments
{
    /// <summary>
    /// The base comments view model class for derived view models to base their implementation on.
    /// </summary>
    public abstract class BaseCommentsViewModel : MonoBehaviour
    {
        [Header("Comments")]
        [SerializeField] protected CommentsManager commentsManager = null;

        [SerializeField] protected AvatarViewModel avatarVM = null;

        [Header("Comment Type Sprites")]
        [SerializeField] private Sprite screenshotImage = null;
        [SerializeField] private Sprite textImage = null;
        [SerializeField] private Sprite audioImage = null;
        [SerializeField] private Sprite videoImage = null;
        [SerializeField] private Sprite stickyNoteImage = null;
        [SerializeField] private Sprite checklistImage = null;

        protected CommentsPanel _commentsPanel;
        protected CommentType _commentType;
        protected string _error;
        protected bool _closeAfterUpload;

        /// <summary>
        /// Read by PageBack to choose between refreshing all comments and leaving the current
        /// comment view.
        /// </summary>
        private readonly SessionComment[] _comments;
        private readonly string _componentName;

        private CommentingState _currentCommentingState;

        /// <summary>
        /// Listeners receive Guid.Empty from RejectComment, meaning no comment was uploaded.
        /// </summary>
        public Action<Guid> CommentUploadCompleted;

        /// <summary>
        /// Flags whether the application is recording a comment
        /// </summary>
        public CommentingState CurrentCommentingState
        {
            get => _currentCommentingState;
            private set
            {
                _currentCommentingState = value;
                // Host changes are blocked only while a comment is being recorded or saved;
                // Reviewing and None allow them.
                ApplicationManager.Instance.CanChangeHost = _currentCommentingState != CommentingState.Recording && _currentCommentingState != CommentingState.Saving;
            }
        }

        /// <summary>
        /// Applied comment type
        /// </summary>
        public CommentType CurrentCommentType => _commentType;

        /// <summary>
        /// Flags whether the mode is in record mode
        /// </summary>
        public bool IsRecordMode { get; private set; }

        /// <summary>
        /// Flags whether the mode is in review mode
        /// </summary>
        public bool IsPlayMode { get; private set; }

        /// <summary>
        /// Flags whether a comment is being recorded
        /// </summary>
        public bool IsRecording => CurrentCommentingState == CommentingState.Recording;

        /// <summary>
        /// Public field to access the commentspanel
        /// </summary>
        public CommentsPanel LinkedCommentsPanel => _commentsPanel;

        public virtual void Enable()
        {
            avatarVM.SetVisualsEnabledState(true);
        }

        public void Disable()
        {
            avatarVM.SetVisualsEnabledState(false);
        }

        public virtual void PictureComment()
        {
            // Each capture method sets Recording, records the type, switches off selections on the
            // manager, and then moves the panel to its creation layout for that type.
            CurrentCommentingState = CommentingState.Recording;

            _commentType = CommentType.Picture;

            commentsManager.IgnoreSelections(true);

            _commentsPanel.SetInterfaceStateForCommentCreation(_commentType);
        }

        public virtual void VideoComment()
        {
            CurrentCommentingState = CommentingState.Recording;

            _commentType = CommentType.Video;

            commentsManager.IgnoreSelections(true);

            _commentsPanel.SetInterfaceStateForCommentCreation(_commentType);
        }

        public virtual void AudioComment()
        {
            CurrentCommentingState = CommentingState.Recording;

            _commentType = CommentType.Audio;

            commentsManager.IgnoreSelections(true);

            _commentsPanel.SetInterfaceStateForCommentCreation(_commentType);
        }

        public void TextComment()
        {
            CurrentCommentingState = CommentingState.Recording;

            _commentType = CommentType.Text;

            commentsManager.IgnoreSelections(true);

            _commentsPanel.SetInterfaceStateForCommentCreation(_commentType);

            // Unlike the other capture methods, text goes straight to review once the user and
            // pointer are captured, and the state stays Recording rather than Saving.
            commentsManager.CaptureUserAndPointer();

            _commentsPanel.ReviewTextCommentSubmission();
        }

        /// <summary>
        /// Sets the record mode flag when it differs from the requested state.
        /// </summary>
        /// <param name="isRecordMode"></param>
        public virtual void SetRecordModeState(bool isRecordMode)
        {
            if (isRecordMode != IsRecordMode)
            {
                IsRecordMode = isRecordMode;
            }
        }

        /// <summary>
        /// Activates the mode on the HUD panel
        /// </summary>
        /// <param name="isOn"></param>
        public virtual void PlaybackMode(bool isOn)
        {
            // Work happens only on a real change, so a repeated call with the same value neither
            // restarts the refresh nor clears the view.
            if (isOn != IsPlayMode)
            {
                IsPlayMode = isOn;

                if (isOn)
                {
                    StartCoroutine(UpdateComments());

                    CurrentCommentingState = CommentingState.Reviewing;
                }
                else
                {
                    // IsPlayMode is already false here, so StopViewingComment also resets the
                    // state before the explicit None below.
                    StopViewingComment();

                    CurrentCommentingState = CommentingState.None;
                }
            }
        }

        /// <summary>
        /// Method attached to toggle button
        /// Will enable/disable comments viewing
        /// </summary>
        /// <param name="isOn">Toggles the view mode to render text comments</param>
        public void ViewComments(bool isOn)
        {
            ApplicationManager.Instance.SetCommentsPartSelectMode(isOn);
            PlaybackMode(isOn);
        }

        /// <summary>
        /// Method attached to no/reject button
        /// </summary>
        public void RejectComment()
        {
            // Captured data, panel playback files and the highlight are cleared before listeners
            // hear of the empty result.
            ClearReviewingCommentData();

            CommentUploadCompleted?.Invoke(Guid.Empty);

            CurrentCommentingState = CommentingState.None;
        }

        /// <summary>
        /// Method attached to the yes/accept button
        /// Starts uploading the reviewed comment
        /// </summary>
        public void AcceptComment(BasePlacedComment basePlacedComment = null, bool shouldOverwrite = false)
        {
            StartCoroutine(MonitorUploadComment(basePlacedComment, shouldOverwrite));
        }

        public void AcceptStickyNoteComment(StickyNoteComment stickyNoteComment)
        {
            StartCoroutine(MonitorUploadStickyNoteComment(stickyNoteComment));
        }

        public void UpdateCommentDisplayOffset(Guid commentID, Vector3 newDisplayOffset)
        {
            StartCoroutine(MonitorUpdateCommentDisplayOffset(commentID, newDisplayOffset));
        }

        /// <summary>
        /// Method attached to the stop recording button
        /// </summary>
        public virtual void StopRecording()
        {
            // Only audio and video captures have a recorder to stop; picture, text and a missing
            // capture manager make the call a no-op.
            switch (_commentType)
            {
                case CommentType.Audio:
                    if (commentsManager.CurrentAudioCaptureManager != null)
                    {
                        commentsManager.CurrentAudioCaptureManager.StopRecordingAudio();
                    }

                    break;
                case CommentType.Video:
                    if (commentsManager.CurrentVideoCaptureManager != null)
                    {
                        commentsManager.CurrentVideoCaptureManager.StopRecordingVideo();
                    }

                    break;
                //not currently supported
                case CommentType.Picture:
                case CommentType.Text:
                default:
                    break;
            }
        }

        /// <summary>
        /// method attached to back button on panel
        /// </summary>
        public virtual void PageBack()
        {
            // With no component name and no comment list, the back button shows and refreshes
            // every comment; otherwise it leaves the comment being viewed.
            if (string.IsNullOrEmpty(_componentName) && _comments == null)
            {
                commentsManager.ShowAllComments();

                RefreshComments();
            }
            else
            {
                StopViewingComment();
            }
        }

        public void ListComments(string componentName, SessionComment[] comments)
        {
            List<SessionComment> viewableComments = new List<SessionComment>();

            // Checklists are left out of the listing.
            foreach (SessionComment comment in comments)
            {
                // Checklist entries are filtered out by their Type string, and a null array would
                // throw in the loop.
                if (comment.Type != "Checklist")
                    viewableComments.Add(comment);
            }

            _commentsPanel.DisplayCommentsListing(viewableComments.ToArray(), componentName);
        }

        internal void SelectComponent(MeshNodeViewModel mesh)
        {
            commentsManager.ComponentSelect(mesh);
        }

        public void RecordingStateChanged(bool isRecording)
        {
            CurrentCommentingState = isRecording ? CommentingState.Recording : CommentingState.None;
        }

        public void ReviewingStateChanged(bool isReviewing)
        {
            CurrentCommentingState = isReviewing ? CommentingState.Reviewing : CommentingState.None;
        }

        /// <summary>
        /// Calls text review method for comments
        /// </summary>
        public void OnTextCommentDoneButton()
        {
            ReviewTextComment();
        }

        /// <summary>
        /// Returns the sprite based on type of comment
        /// </summary>
        /// <param name="comment"></param>
        /// <returns></returns>
        public Sprite GetIconForCommentType(SessionComment comment)
        {
            // The match is on the Type string, with the live and file variants sharing a sprite;
            // any unknown type gives null.
            switch (comment.Type)
            {
                case "Voice":
                case "AudioFile":
                    return audioImage;

                case "ImageFile":
                    return screenshotImage;

                case "Text":
                case "TextFile":
                    // Text comments whose PlacementType is StickyNote get the sticky-note icon;
                    // for example, Type Text with PlacementType SelectedPart gets the plain text
                    // icon.
                    return (!string.IsNullOrEmpty(comment.PlacementType) && comment.PlacementType == "StickyNote") ? stickyNoteImage : textImage;

                case "Video":
                case "VideoFile":
                    return videoImage;

                case "Checklist":
                    return checklistImage;

                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns the sprite based on type of comment
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public Sprite GetSpriteForCommentType(CommentType type)
        {
            // The enum has no sticky-note or checklist case here, so those sprites are only
            // returned by GetIconForCommentType.
            switch (type)
            {
                case CommentType.Audio:
                    return audioImage;

                case CommentType.Picture:
                    return screenshotImage;

                case CommentType.Text:
                    return textImage;

                case CommentType.Video:
                    return videoImage;

                default:
                    return null;
            }
        }

        public virtual void CancelCommentRecording()
        {
            // After clearing, the panel goes back to choosing a record type instead of closing.
            ClearReviewingCommentData();

            CurrentCommentingState = CommentingState.None;

            _commentsPanel.ReturnToSelectRecordType();
        }

        protected void ReviewTextComment()
        {
            // Saving blocks host changes until the upload monitor or CancelCommentRecording sets
            // the state back to None.
            CurrentCommentingState = CommentingState.Saving;

            _commentsPanel.ReviewTextCommentSubmission();
        }

        public void ReviewScreenshot(Texture2D screenshot)
        {
            CurrentCommentingState = CommentingState.Saving;

            _commentsPanel.ReviewPictureCommentSubmission(screenshot);
        }

        protected virtual void ReviewAudioComment()
        {
            CurrentCommentingState = CommentingState.Saving;

            _commentsPanel.ReviewAudioCommentSubmission(commentsManager.AudioClip);
        }

        protected virtual void ReviewVideoComment()
        {
            CurrentCommentingState = CommentingState.Saving;

            _commentsPanel.ReviewVideoCommentSubmission(commentsManager.VideoDataFilePath);
        }

        public void AcquireCommentToView(SessionComment comment)
        {
            // Play mode is set directly rather than through PlaybackMode, so no refresh is
            // started.
            IsPlayMode = true;

            // A part highlight is shown for SelectedPart placements and for comments that have no
            // placement type but do have a component instance id.
            if (comment.PlacementType == "SelectedPart" || (string.IsNullOrEmpty(comment.PlacementType) && !string.IsNullOrEmpty(comment.ComponentInstanceId)))
                commentsManager.SetCommentHighlight(comment.ComponentInstanceId); //We should show part highlight where appropriate.

            // Sticky notes are shown without the avatar.
            if (comment.PlacementType != "StickyNote")
                avatarVM.Show(comment);

            if (!_commentsPanel.IsShowing)
                _commentsPanel.SetPanelIsShowing(true);

            // Text is already in the comment record, so it is shown at once; every other type is
            // fetched first by the download coroutine.
            if (comment.Type == "TextFile" || comment.Type == "Text")
            {
                _commentType = CommentType.Text;

                _commentsPanel.DisplayTextComment(comment);
            }
            else
            {
                StartCoroutine(DownloadComment(comment));
            }

            // The state becomes Reviewing immediately, even while a download may still be running.
            CurrentCommentingState = CommentingState.Reviewing;
        }

        public void RefreshComments()
        {
            StartCoroutine(UpdateComments());
        }

        private IEnumerator UpdateComments()
        {
            // Prepare the user for a potentially lengthy delay.
            ShowProgress("Refreshing comments...");

            try
            {
                commentsManager.RefreshComments();

                // The do-while yields at least one frame, then keeps yielding until the manager
                // reports IsPlaybackReady.
                do
                {
                    yield return null;
                }
                while (!commentsManager.IsPlaybackReady);

                // Record mode is cleared directly, without going through SetRecordModeState.
                IsRecordMode = false;

                commentsManager.ShowAllComments(); //We need to determine the render situation for all comments to show selected comments correctly.
            }
            finally
            {
                // The user is no longer waiting.
                RemoveProgress();
            }
        }

        private IEnumerator DownloadComment(SessionComment comment)
        {
            try
            {
                // Prepare the user for a potentially lengthy delay.
                ShowProgress("Retrieving comment...");

                // Mark this asynchronous task so we know when it is complete.
                var task = DownloadCommentAsync(comment.Id, comment.Type);

                // Delay the continuation until the asynchronous task is complete.
                yield return new WaitUntil(() => task.IsCompleted);

                // Check for error.
                if (!string.IsNullOrEmpty(_error))
                {
                    ShowError("Comment Download", _error);
                }
            }
            finally
            {
                // The user is no longer waiting.
                RemoveProgress();
            }

            // This switch runs after the progress indicator is removed, and it also runs after an
            // error has been shown.
            switch (comment.Type)
            {
                case "Text":
                case "TextFile":
                    _commentType = CommentType.Text;
                    _commentsPanel.DisplayTextComment(comment);
                    break;

                case "ImageFile":
                    _commentType = CommentType.Picture;
                    var newTexture = commentsManager.DownloadToTexture(comment.Id);
                    Sprite newSprite = Sprite.Create(newTexture, new Rect(0f, 0f, newTexture.width, newTexture.height), new Vector2(0.5f, 0.5f), 100);
                    _commentsPanel.DisplayPictureComment(comment, newTexture);
                    break;

                case "Voice":
                case "AudioFile":
                    _commentType = CommentType.Audio;
                    AudioClip clip = null;
                    // The clip arrives through the callback. The nested coroutine is awaited, then
                    // one more frame passes before the panel gets the clip, which stays null if
                    // the callback never ran.
                    yield return StartCoroutine(commentsManager.DownloadToAudio(comment.Id, c => clip = c));
                    yield return null;
                    _commentsPanel.DisplayAudioComment(comment, clip);
                    break;

                case "Video":
                case "VideoFile":
                    _commentType = CommentType.Video;
                    // Video is handed over as a file path from the manager, not as loaded data.
                    _commentsPanel.DisplayVideoComment(comment, commentsManager.CommentFile(comment.Id, comment.Type));
                    break;
            }
        }

        /// <summary>
        /// This is to handle viewing external comments when the commentsPanel has been disabled for things like the menus.
        /// Here we only use the commentAttachment to show the comments as if at its placed position.
        /// </summary>
        public IEnumerator DownloadCommentWithoutPanel(SessionComment comment, CommentAttachment commentAttachment, Action onCompleteCallback)
        {
            // No progress or error UI appears on this path and _error is not checked. The
            // attachment's media display is filled according to the type, and the callback fires
            // last.
            var task = DownloadCommentAsync(comment.Id, comment.Type);

            yield return new WaitUntil(() => task.IsCompleted);

            switch (comment.Type)
            {
                case "Text":
                case "TextFile":
                    // Text needs no downloaded data, because comment.Text is passed to ViewComment
                    // below.
                    _commentType = CommentType.Text;

                    break;

                case "ImageFile":
                    _commentType = CommentType.Picture;
                    var newTexture = commentsManager.DownloadToTexture(comment.Id);
                    Sprite newSprite = Sprite.Create(newTexture, new Rect(0f, 0f, newTexture.width, newTexture.height), new Vector2(0.5f, 0.5f), 100);
                    commentAttachment.CommentsMediaDisplay.ActivateCommentImage(newSprite);

                    break;

                case "Voice":
                case "AudioFile":
                    _commentType = CommentType.Audio;
                    AudioClip clip = null;
                    yield return StartCoroutine(commentsManager.DownloadToAudio(comment.Id, c => clip = c));
                    yield return null;
                    commentAttachment.CommentsMediaDisplay.ShowAudioPlayback(clip);

                    break;

                case "Video":
                case "VideoFile":
                    _commentType = CommentType.Video;
                    string videoFilePath = commentsManager.CommentFile(comment.Id, comment.Type);
                    commentAttachment.CommentsMediaDisplay.ShowVideoPlayback(videoFilePath);

                    // The attachment keeps the video path as well as showing it.
                    commentAttachment.SetVideoFilePath(videoFilePath);

                    break;
            }

            // _commentType is the value set in the switch, or the previous one if comment.Type
            // matched no case.
            commentAttachment.CommentsMediaDisplay.ViewComment(_commentType, comment.Text, false);

            onCompleteCallback?.Invoke();
        }

        /// <summary>
        /// Method to clear the buffer data of playback
        /// </summary>
        private void ClearReviewingCommentData()
        {
            // Resetting the type to None at the end means an upload started after this fails in
            // UploadCommentAsync with an invalid-type error.
            commentsManager.ClearData();

            if (_commentsPanel != null)
                _commentsPanel.ClearPlaybackFiles();

            commentsManager.ClearHighlightToggle();

            _commentType = CommentType.None;
        }

        /// <summary>
        /// Method to clean up when comment viewing is cancelled/agent menu is closed/page is ended
        /// </summary>
        public virtual void StopViewingComment()
        {
            if (_commentsPanel != null)
                _commentsPanel.ClearPlaybackFiles();

            // Unlike ClearReviewingCommentData, this keeps the manager's data and clears the
            // highlight by passing null.
            _commentType = CommentType.None;

            avatarVM.Hide();

            commentsManager.SetCommentHighlight(null);

            // During playback the state is left unchanged, so it stays Reviewing until
            // PlaybackMode turns off.
            if (!IsPlayMode)
                CurrentCommentingState = CommentingState.None;
        }

        /// <summary>
        /// Uploads the current comment and stores any error message in _error
        /// </summary>
        protected virtual async Task UploadCommentAsync(BasePlacedComment commentAttachment, bool shouldOverwrite)
        {
            // Each case sends the panel's input text, the target comment and the overwrite flag;
            // the manager returns an error string, empty on success, which is stored for
            // MonitorUploadComment to read.
            switch (_commentType)
            {
                case CommentType.Picture:
                    _error = await commentsManager.AttachScreenshotAsync(_commentsPanel.CommentInputFieldText, commentAttachment, shouldOverwrite);
                    break;

                case CommentType.Text:
                    _error = await commentsManager.AttachTextAsync(_commentsPanel.CommentInputFieldText, commentAttachment, shouldOverwrite);
                    break;

                case CommentType.Audio:
                    _error = await commentsManager.AttachAudioAsync(_commentsPanel.CommentInputFieldText, commentAttachment, shouldOverwrite);
                    break;

                case CommentType.Video:
                    _error = await commentsManager.AttachVideoAsync(_commentsPanel.CommentInputFieldText, commentAttachment, shouldOverwrite);
                    break;

                default:
                    // Reached for None, for example after ClearReviewingCommentData has run.
                    _error = $"Invalid comment type: {_commentType}";
                    break;
            }
        }

        private async Task UploadStickyNoteCommentAsync(StickyNoteComment stickyNoteComment)
        {
            // IsUploadedComment is passed as the overwrite flag, so a note that was already
            // uploaded replaces its stored version instead of creating a new one.
            _error = await commentsManager.AttachTextAsync(stickyNoteComment.Text, stickyNoteComment, stickyNoteComment.IsUploadedComment);
        }

        private async Task DownloadCommentAsync(Guid id, string commentType)
        {
            // The field is cleared first, so an error left by an earlier call is not reported for
            // this one.
            _error = string.Empty;

            // Make sure we have relevant comment data.
            if (!await commentsManager.DownloadAsync(id, commentType))
            {
                _error = $"The {commentType} comment data is not available.";
                Debug.LogWarning($"Comment data failed to download (ID={id}, Type={commentType})");
            }
        }

        /// <summary>
        /// Method to monitor the upload while it is in progress
        /// </summary>
        /// <returns>coroutine type</returns>
        private IEnumerator MonitorUploadComment(BasePlacedComment basePlacedComment = null, bool shouldOverwrite = false)
        {
            // The finally block runs on both success and failure and returns the UI and state to
            // idle.
            try
            {
                // Prepare the user for a potentially lengthy delay.
                ShowProgress("Uploading comment...");

                // Mark this asynchronous task so we know when it is complete.
                var task = UploadCommentAsync(basePlacedComment, shouldOverwrite);

                // Delay the continuation until the asynchronous task is complete.
                yield return new WaitUntil(() => task.IsCompleted);

                // Check for error.
                if (!string.IsNullOrEmpty(_error))
                {
                    ShowError("Upload Comment", _error);
                    _error = string.Empty;
                }
            }
            finally
            {
                // The user is no longer waiting.
                RemoveProgress();

                CurrentCommentingState = CommentingState.None;

                // While an attachment is in progress, the manager is told the upload finished,
                // using its latest uploaded id.
                if (BaseCommentsManager.Instance.CurrentCommentAttachment != null)
                    BaseCommentsManager.Instance.OnAttachmentCommentUploadCompleteAsync(BaseCommentsManager.Instance.LatestCommentUploadGuid);

                ClearReviewingCommentData();

                // _closeAfterUpload is a one-shot request: it leaves record mode and then resets
                // itself.
                if (_closeAfterUpload)
                {
                    SetRecordModeState(false);
                    _closeAfterUpload = false;
                }

                // When an existing comment was being edited, the panel goes back to the listing.
                if (BaseCommentsPanel.Instance.EditingExistingComment)
                    BaseCommentsPanel.Instance.SetInterfaceState(BaseCommentsPanel.InterfaceState.CommentListing);
            }
        }

        private IEnumerator MonitorUploadStickyNoteComment(StickyNoteComment stickyNoteComment)
        {
            // Success is tracked in a local variable because the finally block cannot tell which
            // branch ran.
            bool uploadSucceeded = false;

            try
            {
                // Mark this asynchronous task so we know when it is complete.
                var task = UploadStickyNoteCommentAsync(stickyNoteComment);

                // Delay the continuation until the asynchronous task is complete.
                yield return new WaitUntil(() => task.IsCompleted);

                // Check for error.
                if (!string.IsNullOrEmpty(_error))
                {
                    stickyNoteComment.ShowError("Upload Comment", _error);
                    _error = string.Empty;
                }
                else
                {
                    // Only a new note is linked to the id of the upload that just finished; an
                    // overwrite keeps its existing link.
                    if (!stickyNoteComment.IsUploadedComment)
                        BaseCommentsManager.Instance.LinkPlacedCommentAsync(BaseCommentsManager.Instance.LatestCommentUploadGuid, stickyNoteComment);

                    uploadSucceeded = true;
                }
            }
            finally
            {
                // Marked as uploaded only when the upload succeeded, so a later save will overwrite
                // instead of creating a new note.
                if (uploadSucceeded)
                    stickyNoteComment.SetHasBeenUploadedState(true);

                // The listing is refreshed whatever the outcome.
                BaseCommentsPanel.Instance.RefreshCommentsListing(false);
            }
        }

        private IEnumerator MonitorUpdateCommentDisplayOffset(Guid commentID, Vector3 newDisplayOffset)
        {
            try
            {
                var task = commentsManager.UpdateCommentDisplayOffsetAsync(commentID, newDisplayOffset);

                // Delay the continuation until the asynchronous task is complete.
                yield return new WaitUntil(() => task.IsCompleted);

                // Check for warning.
                if (!string.IsNullOrEmpty(task.Result))
                {
                    Debug.LogWarning($"Failed to update comment display offset: {task.Result}");
                }
            }
            finally
            {
                BaseCommentsPanel.Instance.RefreshCommentsListing(false);
            }
        }

        public void SetLinkedPanel(CommentsPanel commentsPanel)
        {
            // Must be called before any method that uses _commentsPanel, since most of them use it
            // without a null check.
            _commentsPanel = commentsPanel;
            _commentsPanel.SetAudioCommentAvailable(true);
        }

        /// <summary>
        /// Abstract display hooks; ShowProgress and RemoveProgress are called as a pair around each
        /// long operation above.
        /// </summary>
        protected abstract void ShowProgress(string message);
        protected abstract void RemoveProgress();
        protected abstract void ShowError(string title, string message);
        public abstract string GetStartRecordingHintText(CommentType type);
    }
}
