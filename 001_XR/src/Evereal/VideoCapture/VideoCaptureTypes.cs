namespace Evereal.VideoCapture
{
	[System.Serializable]
	public enum CaptureSource
	{
		/// <summary>
		/// Chooses where frames come from.
		/// </summary>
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
		/// <summary>
		/// PENDING covers the time after a stop request and before output is finished.
		/// </summary>
		READY, STARTED, STOPPED, PENDING
	}
}
