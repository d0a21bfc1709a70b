namespace Evereal.VideoCapture
{
	/// <summary>
	/// Error code for video encoding.
	/// </summary>
	[System.Serializable]
	public enum EncoderErrorCode
	{
		/// <summary>
		/// Errors that can be raised at each encoding stage, from start through muxing and
		/// transcoding.
		/// </summary>
		UNSUPPORTED_SPEC,
		VOD_FAILED_TO_START,
		AUD_FAILED_TO_START,
		LIVE_FAILED_TO_START,
		PREVIEW_FAILED_TO_START,
		SCREENSHOT_FAILED_TO_START,
		INVALID_STREAM_URI,
		TEXTURE_ENCODE_FAILED,
		SCREENSHOT_FAILED,
		CAPTURE_ALREADY_IN_PROGRESS,
		MUXING_FAILED_TO_START,
		MUXING_FAILED,
		TRANSCODE_FAILED_TO_START,
		TRANSCODE_FAILED,
		CAMERA_SET_FAILED,
		MIC_DEVICE_NOT_FOUND
	}

	/// <summary>
	/// Record or stream type of the encoder.
	/// </summary>
	[System.Serializable]
	public enum EncoderCaptureType
	{
		/// <summary>
		/// SCREENSHOT writes a single image instead of a video.
		/// </summary>
		VOD, LIVE, SCREENSHOT
	}
}
