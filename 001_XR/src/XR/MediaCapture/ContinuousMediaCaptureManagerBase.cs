using UnityEngine;

namespace XR.MediaCapture
{
	/// <summary>
	/// Base class for the capture of continuous media (ie. video and audio), where there is continuous feedback and it has to be timed.
	/// For media such as instant images, a base class isn't needed due to the simplicity of the use case.
	/// </summary>
	public class ContinuousMediaCaptureManagerBase : MonoBehaviour
	{
		/// <summary>
		/// Progress runs from 0 to 1 over the recording's time limit.
		/// </summary>
		protected float _progress = 0f;
		protected bool _isRecording = false;
		protected string _recordingErrorMessage = null;
		protected bool _recordingError = false;

		/// <summary>
		/// The recording's progress
		/// </summary>
		public float Progress => _progress;

		/// <summary>
		/// Check if currently recording
		/// </summary>
		public bool IsRecording => _isRecording;

		/// <summary>
		/// The error message the recording ended with, if any
		/// </summary>
		public string RecordingErrorMessage => _recordingErrorMessage;

		/// <summary>
		/// Check to see if the recording ended in an error
		/// </summary>
		public bool RecordingError => _recordingError;
	}
}
