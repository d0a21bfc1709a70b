namespace XR.General
{
	/// <summary>
	/// A gesture action dictates what kind of interactions may be performed. Tap or Zoom may receive overlapping gestures.
	/// </summary>
	public enum GestureAction
	{
		/// <summary>
		/// None means no gesture is allowed.
		/// </summary>
		None,
		Tap,
		Zoom,
		Move,
		TranslateX,
		TranslateY,
		TranslateZ,
		RotateHV,
		RotateAboutX,
		RotateAboutY,
		RotateAboutZ,
		Position,
		Follow,
		Hold
	}
}
