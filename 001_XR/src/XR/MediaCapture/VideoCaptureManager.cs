using System;
using System.Collections;
using System.IO;
using UnityEngine;

namespace XR.MediaCapture
{
	/// <summary>
	/// Represents a manager that manages continuous media capture from the headset cameras.
	/// </summary>
	public class VideoCaptureManager : ContinuousMediaCaptureManagerBase
	{
		#region Member Variables

		#region Serialized Fields

		[SerializeField]
		private VideoRecorder _videoRecorder = null;

		#endregion // Serialized Fields

		#endregion // Member Variables

		#region Public Events

		/// <summary>
		/// Event triggered when a newly recorded video has been captured and is ready to be uploaded. String parameter is the file where the video resides.
		/// </summary>
		public Action<string> OnVideoRecordedWithFilename = null;

		#endregion // Public Events

		#region Properties

		/// <summary>
		/// Gets the height of the recorded video.
		/// </summary>
		public int RecordingHeight
		{
			get => _videoRecorder.RecordingHeight;
		}

		/// <summary>
		/// Gets the width of the recorded video.
		/// </summary>
		public int RecordingWidth
		{
			get => _videoRecorder.RecordingWidth;
		}

		#endregion // Properties

		#region Public Functions

		/// <summary>
		/// Triggers the video recorder to start recording a video capture.
		/// </summary>
		/// <param name="maxTime">Value indicating how long to record capture the video recording.</param>
		/// <param name="timeoutTime">Value indicating how long to wait for the recording to finish processing.</param>
		/// <param name="captureAudio">Value indicating if the video recording should capture associated audio.</param>
		/// <param name="camera">The optional camera to use for video recording. If null then main camera.</param>
		public void RecordVideo(float maxTime, float timeoutTime, bool captureAudio, Camera camera = null)
		{
			// Set the video recording properties.
			_videoRecorder.MaxTime = maxTime;
			// TimeoutTime limits how long processing may take after the stop. It is separate from
			// MaxTime, which limits the recording itself.
			_videoRecorder.TimeoutTime = timeoutTime;
			_videoRecorder.CaptureAudio = captureAudio;

			// Verify if camera is set.
			if (camera != null)
			{
				// With no camera given, the capture keeps whichever camera it already had.
				_videoRecorder.VideoCapture.regularCamera = camera;
			}

			// Start the video recording.
			StartCoroutine(StartRecordingVideo());
		}

		/// <summary>
		/// Stops recording the video capture.
		/// </summary>
		public void StopRecordingVideo()
		{
			// Stop recording.
			_videoRecorder.StopRecording();

			// Check if there was an error in recording.
			if (_videoRecorder.RecordingFailed)
			{
				// Update the state.
				_recordingErrorMessage = _videoRecorder.RecordingErrorMessage;
				// This only catches failures raised synchronously by StopCapture. Failures during
				// processing are recorded later by the recording coroutine.
				_recordingError        = true;
			}
		}
		#endregion // Public Functions

		#region Private Functions

		/// <summary>
		/// Coroutine for video recording.
		/// </summary>
		/// <returns>The enumerator for the coroutine.</returns>
		private IEnumerator StartRecordingVideo()
		{
			try
			{
				// Setup starting state for recording.
				_recordingErrorMessage = string.Empty;
				_recordingError        = false;
				_isRecording           = true;
				// This increment is paired with the decrement in the finally block. Every path out
				// of the coroutine, including an exception, must keep the active-recorder count
				// balanced.
				ApplicationManager.Instance.MediaCaptureManager.IncrementNumberOfActiveVideoRecorders();

				// Start Recording
				_progress = 0.0f;
				_videoRecorder.StartRecording();
				// Waits one frame so the recorder's start coroutine can move past its own first
				// yield before this loop polls IsRecording.
				yield return null;

				// Wait for Video Recording to Complete.
				float TimeStamp = Time.time;
				float maxTime   = _videoRecorder.MaxTime;
				while (_videoRecorder.IsRecording && _progress < 1.0f)
				{
					// Progress is elapsed time over MaxTime, so 7.5 s into a 15 s limit gives 0.5.
					// The loop ends at 1.0 or as soon as the recorder stops by itself.
					_progress = (Time.time - TimeStamp) / maxTime;
					yield return null;
				}

				// Stop the recording
				if (_videoRecorder.IsRecording)
				{
					// The time limit ran out while capture was still running, so the stop is
					// requested here.
					_videoRecorder.StopRecording();
				}
				_progress = 1.0f;

				// Wait for the video recording to stop.
				while (!_videoRecorder.HasStopped)
				{
					yield return null;
				}

				// Check if video recording completed.
				if (_videoRecorder.RecordingCompleted && File.Exists(_videoRecorder.FileName) && new FileInfo(_videoRecorder.FileName).Length > 0)
				{
					// Invoke the callback for video completion.
					OnVideoRecordedWithFilename?.Invoke(_videoRecorder.FileName);
				}
				// Otherwise check if it failed.
				else if (_videoRecorder.RecordingFailed)
				{
					// Update the state.
					_recordingErrorMessage = _videoRecorder.RecordingErrorMessage;
					_recordingError        = true;
				}
			}
			finally
			{
				// Reset State
				_isRecording = false;

				// Decrease total active video recordings.
				ApplicationManager.Instance.MediaCaptureManager.DecrementNumberOfActiveVideoRecorders();
			}
		}

		/// <summary>
		/// Called when [destroy].
		/// </summary>
		private void OnDestroy()
		{
			// Clear the video recording count.
			if (_isRecording)
			{
				// Balances the increment if the object is destroyed while a recording is still
				// marked active, since the coroutine's cleanup may not have run.
				ApplicationManager.Instance.MediaCaptureManager.DecrementNumberOfActiveVideoRecorders();
			}
		}
		#endregion // Private Functions

	}
}
