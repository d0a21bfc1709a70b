using UnityEngine;

namespace Evereal.VideoCapture
{
	/// <summary>
	/// An enumeration of all the possible error codes which can happen without releting to connecting to or recieving data
	/// from a socket for an hls or spherepreview stream.
	/// </summary>
	[System.Serializable]
	public enum CaptureErrorCode
	{
		/// <summary>
		/// Failures raised while starting capture, kept apart from stream connection errors.
		/// </summary>
		FFMPEG_NOT_FOUND,
		VIDEO_AUDIO_MUX_START_FAILED,
		CAPTURE_CAMERA_NOT_FOUND,
		/// <summary>
		/// Returned when a start is requested while a capture is still running.
		/// </summary>
		CAPTURE_ALREADY_IN_PROGRESS,
		VIDEO_CAPTURE_START_FAILED,
		AUDIO_CAPTURE_START_FAILED,
		INPUT_TEXTURE_NOT_FOUND,
		SCREENSHOT_START_FAILED,
		SCREENSHOT_ALREADY_IN_PROGRESS,
		INVALID_STREAM_URI,
		SEQUENCE_ENCODE_START_FAILED,
	}
}
