/*
 * Captures picture, video and audio comments with the controller trigger. After a type is chosen
 * and 0.3 s have passed, the primary trigger is taken over; the next press that is not on UI gives
 * it back, records user and pointer, and takes a screenshot or starts recording. Recordings are
 * watched each frame by a coroutine, which then moves to review or cancels and shows an error.
 * OnEnable restarts watching if the object comes back mid-recording.
 */
using System;
using System.Collections;
using TMPro;
using Solrelia.InteractionMenu;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.UI;
using XR.General;
using XR.ProductionLayout;
using XR.Utility;
using XR.MediaCapture;
using Object = UnityEngine.Object;
using Solrelia.OpenXR;
namespace XR.Comments
{
	/// <summary>
	/// Process Comment Capture as a Comments client
	/// </summary>
	public class CommentsViewModel : BaseCommentsViewModel
	{
		public bool IsSpectatingComment { get; private set; } = false;

		public override void PictureComment()
        {
            base.PictureComment();
            StartCoroutine(WaitForTriggerPress());
        }
        public override void VideoComment()
        {
            base.VideoComment();
            StartCoroutine(WaitForTriggerPress());
        }
        public override void AudioComment()
        {
            base.AudioComment();
            StartCoroutine(WaitForTriggerPress());
        }
        /// <summary>
        /// Raises CommentUploadCompleted with the uploaded comment's id, if anyone listens.
        /// </summary>
        public void NotifyCommentUploadCompleted(Guid uploadedCommentGUID)
        {
	        CommentUploadCompleted?.Invoke(uploadedCommentGUID);
        }

        /// <summary>
        /// Sets the _closeAfterUpload flag.
        /// </summary>
        public void CloseAfterUploadFinished()
        {
	        _closeAfterUpload = true;
        }


        /// <summary>
        /// Returns "TEXT" for text comments and an empty string for unknown types.
        /// </summary>
        public override string GetStartRecordingHintText(CommentType type)
        {
	        switch (type)
	        {
		        case CommentType.Picture:
			        return "Press the Pointer Trigger to take a picture";
		        case CommentType.Video:
			        return "Press the Pointer Trigger to start recording video";
		        case CommentType.Audio:
			        return "Press the Pointer Trigger to start recording audio";
		        case CommentType.Text:
			        return "TEXT";
		        default:
			        return string.Empty;
	        }
        }

        /// <summary>
        /// Both review overrides also reset the menu's microphone state after the base review.
        /// </summary>
        protected override void ReviewAudioComment()
        {
	        base.ReviewAudioComment();
	        MenuRowMiscellaneous.Instance.ResetMicState();
        }
        protected override void ReviewVideoComment()
        {
	        base.ReviewVideoComment();
	        MenuRowMiscellaneous.Instance.ResetMicState();
        }
        
        protected override void ShowProgress(string message)
        {
	        _commentsPanel.ProgressPanel.ShowProgress(message, null, false);
        }
        protected override void RemoveProgress()
        {
	        _commentsPanel.ProgressPanel.SetProgress(1f, true);
        }
        protected override void ShowError(string title, string message)
        {
	        _commentsPanel.ErrorPanel.ShowError(title, message, true);
        }
        
        /// <summary>
        /// Uses real time, so the delay is not affected by Time.timeScale.
        /// </summary>
        private IEnumerator WaitForTriggerPress()
        {
	        // This prevents the 'release trigger' on selecting the comment tool impacting the release trigger for placing the comment
	        yield return new WaitForSecondsRealtime(.3f);

	        // TriggerHandler and CancelCommentRecording both restore the original handler, so the
	        // trigger returns to normal after one capture or on cancel.
	        GestureManager.Instance.PrimaryControllerGestureHandler.ReplaceTriggerPressed(TriggerHandler);
        }
        private void TriggerHandler()
        {
	        // A press on UI is ignored and the handler stays installed for the next press.
	        if (GazeManager.Instance.PointerRay.IsOnUI)
	        {
		        return;
	        }

	        AudioFeedbackManager.Instance.Tap(Camera.main.transform.position);
	        GestureManager.Instance.PrimaryControllerGestureHandler.RestoreTriggerPressed(TriggerHandler);
	        commentsManager.CaptureUserAndPointer();

	        switch (_commentType)
	        {
		        case CommentType.Picture:
			        commentsManager.TakeScreenshot();
			        break;
		        case CommentType.Audio:
			        RecordingStateChanged(true);
			        commentsManager.StartAudioRecording();
			        StartCoroutine(MonitorAudioRecording(commentsManager.CurrentAudioCaptureManager));
			        break;
		        case CommentType.Video:
			        RecordingStateChanged(true);
			        commentsManager.StartVideoRecording();
			        StartCoroutine(MonitorVideoRecording(commentsManager.CurrentVideoCaptureManager));
			        break;
	        }
        }

        public override void CancelCommentRecording()
        {
	        GestureManager.Instance.PrimaryControllerGestureHandler.RestoreTriggerPressed(TriggerHandler);
	        base.CancelCommentRecording();
        }
        /// <summary>
        /// If recording, the progress bar is updated until progress reaches 1, then "Processing
        /// video..." shows until IsRecording turns false. If not recording at the start, it goes
        /// straight to the outcome.
        /// </summary>
        private IEnumerator MonitorVideoRecording(VideoCaptureManager videoCaptureManager)
        {
	        _commentsPanel.DisplayRecordingInProgressInterface();
	        
	        if (videoCaptureManager.IsRecording)
	        {
		        while (videoCaptureManager.IsRecording && videoCaptureManager.Progress < 1f)
		        {
			        _commentsPanel.SetRecordingProgress(videoCaptureManager.Progress);
			        yield return null;
		        }

		        _commentsPanel.ProgressPanel.ShowProgress("Processing video...", null, true);
		        _commentsPanel.ProgressPanel.SetProgress(0f, true);
		        while (videoCaptureManager.IsRecording)
		        {
			        yield return null;
		        }
	        }

	        RecordingStateChanged(false);

	        if (videoCaptureManager.RecordingError)
	        {
		        // Cancelling first restores the trigger; then the error is shown.
		        CancelCommentRecording();
		        _commentsPanel.ErrorPanel.ShowError("Recording Error", videoCaptureManager.RecordingErrorMessage, true);
	        }
	        else
	        {
		        ReviewVideoComment();
	        }
	        
	        // Closes the progress panel in both outcomes.
	        _commentsPanel.ProgressPanel.SetProgress(1f, true);
        }

        /// <summary>
        /// Audio has no processing phase; the outcome follows as soon as recording stops.
        /// </summary>
        private IEnumerator MonitorAudioRecording(AudioCaptureManager audioCaptureManager)
        {
	        _commentsPanel.DisplayRecordingInProgressInterface();

	        while (audioCaptureManager.IsRecording)
	        {
		        _commentsPanel.SetRecordingProgress(audioCaptureManager.Progress);
		        yield return null;
	        }

	        RecordingStateChanged(false);

	        if (audioCaptureManager.RecordingError)
	        {
		        CancelCommentRecording();
		        _commentsPanel.ErrorPanel.ShowError("Recording Error", audioCaptureManager.RecordingErrorMessage, true);
	        }
	        else
	        {
		        ReviewAudioComment();
	        }
        }


        /// <summary>
        /// Coroutines stop when the GameObject is deactivated, so a recording still running on
        /// re-enable gets a new monitor.
        /// </summary>
        private void OnEnable()
        {
	        if (IsRecording)
	        {
		        if (_commentType == CommentType.Audio &&
		            commentsManager.CurrentAudioCaptureManager != null)
		        {
			        StartCoroutine(MonitorAudioRecording(commentsManager.CurrentAudioCaptureManager));
		        }
		        else if (_commentType == CommentType.Video &&
		                 commentsManager.CurrentVideoCaptureManager != null)
		        {
			        StartCoroutine(MonitorVideoRecording(commentsManager.CurrentVideoCaptureManager));
		        }
	        }
        }
	}

}
