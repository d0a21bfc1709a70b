/*
 * Holds the serializable option enums for capture: source, mode, image format, status,
 * anti-aliasing, cubemap face size, resolution presets and detected hardware.
 */
namespace Evereal.VideoCapture
{
	[System.Serializable]
	public enum CaptureSource
	{
		CAMERA, SCREEN, RENDERTEXTURE
	}

	[System.Serializable]
	public enum CaptureMode
	{
		REGULAR, _360
	}

	[System.Serializable]
	public enum ImageFormat
	{
		PNG, JPEG
	}

	[System.Serializable]
	public enum CaptureStatus
	{
		READY, STARTED, STOPPED, PENDING
	}

	[System.Serializable]
	public enum AntiAliasingSetting
	{
		/// <summary>
		/// Members start with an underscore because identifiers cannot begin with a digit; _1 is 0
		/// and _8 is 3, so the stored number is not the sample count.
		/// </summary>
		_1, _2, _4, _8
	}

	[System.Serializable]
	public enum CaptureType
	{
		VOD, LIVE
	}

	[System.Serializable]
	public enum CubemapFaceSize
	{
		_512, _1024, _2048, _4096, _8192
	}

	[System.Serializable]
	public enum ResolutionPreset
	{
		/// <summary>
		/// CUSTOM is 0, the default value, and each other name spells width x height, as in
		/// _1920x1080.
		/// </summary>
		CUSTOM,
		_720x480,
		_1280x720,
		_1920x1080,
		_2048x1024,
		_2560x1280,
		_2560x1440,
		_3840x1920,
		_3840x2160,
		_4096x2048,
		_4096x2160,
		_7680x3840,
		_7680x4320,
		_15360x8640,
		_16384x8192
	}

	[System.Serializable]
	public enum GraphicsCard
	{
		NVIDIA, AMD, UNSUPPORTED_DEVICE
	}

	[System.Serializable]
	public enum VRDeviceType
	{
		UNKNOWN, OCULUS_RIFT, HTC_VIVE
	}
}
