using UnityEngine;
using UnityEngine.Rendering;

namespace FFmpegOut
{
	/// <summary>
	/// Each preset fixes the codec, the chroma subsampling and whether an NVIDIA encoder is used;
	/// the Hap variants have no notes.
	/// </summary>
	public enum FFmpegPreset
	{
		H264Default,     // H.264/YUV420
		H264Nvidia,      // H.264/NVIDIA/YUV420
		H264Lossless420, // H.264/YUV420/Lossless
		H264Lossless444, // H.264/YUV444/Lossless
		HevcDefault,     // HEVC/YUV420
		HevcNvidia,      // HEVC/NVIDIA/YUV420
		ProRes422,       // ProRes/422
		ProRes4444,      // Prores/4444
		VP8Default,      // VP8/YUV420
		VP9Default,      // VP9/YUV420
		Hap, HapAlpha, HapQ
	}
}
