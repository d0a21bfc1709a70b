namespace Evereal.VideoCapture
{
	[System.Serializable]
	public enum ProjectionType
	{
		/// <summary>
		/// Equirectangular and cubemap are used for 360 capture.
		/// </summary>
		NONE, // None projection used when taking regular video capture.
		EQUIRECT,
		CUBEMAP
	}

	[System.Serializable]
	public enum StereoMode
	{
		/// <summary>
		/// Sets how the two eye images share one frame: top and bottom, or side by side.
		/// </summary>
		NONE,
		TOP_BOTTOM,
		LEFT_RIGHT
	}
}
