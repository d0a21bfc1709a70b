namespace Evereal.VideoCapture
{
	/// <summary>
	/// Preset configuration of FFmpeg video encoder.
	/// </summary>
	[System.Serializable]
	public enum EncoderPreset
	{
		/// <summary>
		/// Each preset pairs a codec with a container; the NVIDIA presets need a matching GPU.
		/// </summary>
		H264_MP4,
		H264_NVIDIA_MP4,
		H264_LOSSLESS_MP4,
		H265_MP4,
		H265_NVIDIA_MP4,
		FFV1_MKV,
		VP8_WEBM,
		VP9_WEBM
	}
}
