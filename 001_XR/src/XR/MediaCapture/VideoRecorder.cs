using System;
using System.Collections;
using System.IO;
using UnityEngine;
using Evereal.VideoCapture;

namespace XR.MediaCapture
{
	/// <summary>
	/// Represents a class that handles recording of video capture.
	/// </summary>
	[RequireComponent(typeof(Evereal.VideoCapture.VideoCapture))]
	public class VideoRecorder : VideoRecorderBase
	{
		#region Member Variables

		#region Serialized Fields

		[SerializeField]
		private GameObject videoRecorderCamera = null;

		[SerializeField]
		private Evereal.VideoCapture.VideoCapture videoCapture = null;

		[SerializeField]
		private float maximumTime = 15.0f;

		#endregion // Serializable Fields

		#region Private Fields

		private bool  _isRecording                        = false;
		private bool  _hasStopped                         = false;
		/// <summary>
		/// The audio setting is copied into the capture each time a recording starts.
		/// </summary>
		private bool  _captureAudio                       = true;
		private float _timeoutTime                        = 15.0f;
		private bool  _videoRecordingCompleted            = false;
		private bool  _videoRecordingErrorReceived        = false;
		private bool  _videoRecordingTimedOut             = false;
		private string _recordErrorMessage                = string.Empty;
		private string _videoRecordDirectory              = string.Empty;

		#endregion // Private Fields

		#endregion // Member Variables

		#region Properties

		/// <summary>
		/// Gets or sets how long the recording of a video should take before stopping.
		/// </summary>
		public float MaxTime
		{
			get { return maximumTime; }
			set { maximumTime = value; }
		}

		/// <summary>
		/// Gets or sets the timeout time in case of a failure to record video.
		/// </summary>
		public float TimeoutTime
		{
			get => _timeoutTime;
			set => _timeoutTime = value;
		}

		/// <summary>
		/// Gets a value indicating whether this instance is recording.
		/// </summary>
		public bool IsRecording
		{
			get => _isRecording;
		}

		/// <summary>
		/// Gets a value indicating whether this instance has stopped.
		/// </summary>
		public bool HasStopped
		{
			get => _hasStopped;
		}

		/// <summary>
		/// Gets a value indicating whether the recording completed.
		/// </summary>
		public bool RecordingCompleted
		{
			get => _videoRecordingCompleted;
		}

		/// <summary>
		/// Gets a value indicating whether the recording failed.
		/// </summary>
		public bool RecordingFailed
		{
			// A recording counts as failed on either a capture error event or a processing
			// timeout. The two are told apart only by the message.
			get => _videoRecordingErrorReceived || _videoRecordingTimedOut;
		}

		/// <summary>
		/// Gets the recording error message.
		/// </summary>
		public string RecordingErrorMessage
		{
			get => _recordErrorMessage;
		}

		/// <summary>
		/// Gets the height of the recorded video.
		/// </summary>
		public int RecordingHeight
		{
			get => videoCapture.frameHeight;
		}

		/// <summary>
		/// Gets the width of the recorded video.
		/// </summary>
		public int RecordingWidth
		{
			get => videoCapture.frameWidth;
		}

		/// <summary>
		/// Gets or sets a value indicating whether video capture should capture microphone or NOT.
		/// </summary>
		public bool CaptureAudio
		{
			get { return _captureAudio; }
			set { _captureAudio = value; }
		}

		/// <summary>
		/// Gets or sets the video capture.
		/// </summary>
		public Evereal.VideoCapture.VideoCapture VideoCapture
		{
			get { return videoCapture; }
			set { videoCapture = value; }
		}

		/// <summary>
		/// Gets the file name of the original video capture.
		/// </summary>
		public override string FileName
		{
			// Return the last video file path (with proper file extension) Source: https://evereal.notion.site/VideoCapture-Documentation-cdb03a8ddaeb40f5bd93eb1725f0536b.
			get 
			{
				// The capture can report a raw .h264 path while the finished file carries .mp4.
				// For example, a reported path of clip.h264 is returned as clip.mp4.
				string filePath = VideoCache.lastVideoFile;
				if (filePath.EndsWith(".h264"))
				{
					filePath = Path.ChangeExtension(filePath, ".mp4");
				}
				return filePath;
			}
		}
		#endregion // Properties

		#region Public Functions

		/// <summary>
		/// Starts the recording of a video.
		/// </summary>
		public void StartRecording()
		{
			// Update the state.
			_isRecording = true;
			videoCapture.captureAudio = _captureAudio;

			// Begin the recording.
			StartCoroutine(BeginVideoCommentRecord());
		}

		/// <summary>
		/// Stops the recording of a video.
		/// </summary>
		public override void StopRecording()
		{
			if (_isRecording)
			{
				// Kill the recording.
				_isRecording = false;
				// Clearing this makes callers waiting on HasStopped block until
				// WaitForRecordingToStop finishes.
				_hasStopped  = false;

				// Try stopping the capture.
				try
				{
					videoCapture.StopCapture();
					// StopCapture only begins finalizing. Completion arrives later through the
					// OnComplete or OnError events, which this coroutine waits for.
					StartCoroutine(WaitForRecordingToStop());
				}
				// Otherwise on failure
				catch (Exception e)
				{
					// Log the error.
					Debug.LogWarning($"Video recorder failed to finish. {e.Message}. Status= {videoCapture.status}");

					// Update state.
					SetRecordingErrorMessage("Video Processing Failed");
					_videoRecordingErrorReceived = true;
					_hasStopped = true;

					// Hide the camera.
					videoRecorderCamera.SetActive(false);

					// Try re-enabling dissonance.
					if (DissonanceClient.Instance != null)
					{
						// The voice object is reactivated before voice is re-enabled, reversing
						// the order used when recording began.
						DissonanceClient.Instance.gameObject.SetActive(true);
						DissonanceClient.Instance.EnableDissonance();
					}
				}
			}
		}
		#endregion // Public Functions

		#region Private Functions

		/// <summary>
		/// Coroutine for beginning the video note recording.
		/// </summary>
		/// <returns>The enumerator for this coroutine.</returns>
		private IEnumerator BeginVideoCommentRecord()
		{
			// Enable the video recording camera.
			videoRecorderCamera.SetActive(true);

			// Disable VOIP communications.
			if (DissonanceClient.Instance != null)
			{
				// A failure while disabling voice is ignored so the voice object still gets
				// deactivated and recording can go ahead.
				try
				{
					DissonanceClient.Instance.DisableDissonance();
				}
				catch (Exception) { }
				DissonanceClient.Instance.gameObject.SetActive(false);
			}

			// Leaves one frame between switching off voice and the recording camera coming up, and
			// starting the capture.
			yield return null;

			// Reset state
			_videoRecordingCompleted      = false;
			_videoRecordingErrorReceived  = false;
			_videoRecordingTimedOut       = false;
			_recordErrorMessage           = string.Empty;
			// Microphone capture is requested only when at least one input device exists.
			videoCapture.captureMicrophone = Microphone.devices.Length != 0;

			// On a start failure, IsRecording goes false and HasStopped true together, so both
			// waiting loops in the manager end.
			if (!videoCapture.StartCapture())
			{
				// Hide the camera.
				videoRecorderCamera.SetActive(false);

				// Restart dissonance
				if (DissonanceClient.Instance != null)
				{
					DissonanceClient.Instance.gameObject.SetActive(true);
					DissonanceClient.Instance.EnableDissonance();
				}

				// Reset the state
				_videoRecordingErrorReceived = true;
				SetRecordingErrorMessage("Failed To Start Recording");
				_isRecording = false;
				_hasStopped  = true;
			}
		}

		/// <summary>
		/// Coroutine for handling when the recording has stopped.
		/// </summary>
		/// <returns>The enumerator for this coroutine.</returns>
		private IEnumerator WaitForRecordingToStop()
		{
			try
			{
				// Wait for video recording to fully stop.
				yield return new WaitForSeconds(1.5f);

				// Wait for video status to be completed.
				double TimeOut = Time.time + _timeoutTime;
				// Ends on the completion event, on an error event, or when the timeout passes,
				// whichever comes first.
				while (!_videoRecordingCompleted &&
					   !_videoRecordingErrorReceived &&
						Time.time < TimeOut)
				{
					yield return null;
				}

				// Check if there is a failure.
				if (!_videoRecordingCompleted)
				{
					// Check if there is a generic error.
					if (_videoRecordingErrorReceived)
					{
						Debug.LogWarning("Video recorder failed to finish. Status= " + videoCapture.status.ToString());
						SetRecordingErrorMessage("Video Processing Failed");
					}
					// Otherwise check for time out.
					else if (Time.time >= TimeOut)
					{
						_videoRecordingTimedOut = true;
						Debug.LogWarning("Video recorder failed to finish. Status= Timed Out");
						SetRecordingErrorMessage("Video Processing Timed Out");
					}
				}
			}
			finally
			{
				// Deactivate the video recorder camera.
				_hasStopped = true;
				videoRecorderCamera.SetActive(false);
			}

			// Restart dissonance
			if (DissonanceClient.Instance != null)
			{
				DissonanceClient.Instance.gameObject.SetActive(true);
				DissonanceClient.Instance.EnableDissonance();
			}

			yield return null;
		}

		/// <summary>
		/// Called when [video capture completed].
		/// </summary>
		/// <param name="sender">The sender of this event.</param>
		/// <param name="e">The video capture event arguments.</param>
		private void VideoCapture_OnComplete(object sender, Evereal.VideoCapture.CaptureCompleteEventArgs e)
		{
			// Raised by the capture library. The wait loop reads this flag.
			_videoRecordingCompleted = true;
		}

		/// <summary>
		/// Called when [video capture error].
		/// </summary>
		/// <param name="sender">The sender of this event.</param>
		/// <param name="args">The argument.</param>
		private void VideoCapture_OnError(object sender, Evereal.VideoCapture.CaptureErrorEventArgs args)
		{
			// Only sets the flag. The user-facing message is assigned later by the wait coroutine.
			_videoRecordingErrorReceived = true;
			Debug.LogError(args.ErrorCode);
		}

		/// <summary>
		/// Sets the video recording error message.
		/// </summary>
		/// <param name="message">The error message.</param>
		private void SetRecordingErrorMessage(string message)
		{
			_recordErrorMessage = message;
		}

		/// <summary>
		/// Called when [awake].
		/// </summary>
		private void Awake()
		{
			// Setup the capture
			videoRecorderCamera.transform.SetParent(Camera.main.transform, false);
			// The recorder camera rides on the main camera so it follows the headset view.
			// Recordings go to a temporary folder that OnDestroy empties.
			_videoRecordDirectory              = Path.Combine(ApplicationManager.XR_COMMON_FOLDER_PATH, "Temporary");
			videoCapture.saveFolder           = _videoRecordDirectory;
			videoCapture.OnComplete          += VideoCapture_OnComplete;
			// These handlers are removed again in OnDestroy.
			videoCapture.OnError             += VideoCapture_OnError;
		}

		/// <summary>
		/// Called when this instance is destroyed.
		/// </summary>
		private void OnDestroy()
		{
			if (videoRecorderCamera != null)
			{
				// Detached on destroy so it is not left parented under the main camera.
				videoRecorderCamera.transform.SetParent(null, false);
			}

			if (videoCapture != null)
			{
				videoCapture.OnComplete -= VideoCapture_OnComplete;
				videoCapture.OnError    -= VideoCapture_OnError;
			}

			// Delete files from the temporary recording directory.
			if (!string.IsNullOrEmpty(_videoRecordDirectory) && Directory.Exists(_videoRecordDirectory))
			{
				// Each file is deleted in its own try, so one locked file does not stop the rest
				// from being removed.
				foreach (FileInfo file in new DirectoryInfo(_videoRecordDirectory).EnumerateFiles())
				{
					try
					{
						if (file.Exists)
						{
							file.Delete();
						}
					}
					catch (Exception e)
					{
						Debug.LogError("Exception deleting temporary video file: " + e.ToString());
					}
				}
			}
		}
		#endregion // Private Functions


	}
}
