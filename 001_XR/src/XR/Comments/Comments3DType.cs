namespace XR.Comments
{
	/// <summary>
	/// A comment may either be audio, image, or video. This will indicate how the comment will be displayed and played
	/// </summary>
	public enum CommentType
	{
		/// <summary>
		/// None is the default before a media kind is known.
		/// </summary>
		None,
		Picture,
		Video,
		Audio,
		Text
	}
	
	/// <summary>
	/// An indication of the overall comment creation state.
	/// </summary>
	public enum CommentingState
	{
		/// <summary>
		/// States follow Recording, then Saving, then Reviewing.
		/// </summary>
		None,
		Recording,
		Saving,
		Reviewing
	}

	public enum PlacedCommentsVisibility
	{
		/// <summary>
		/// VisibleOnHover shows a placed comment only while it is pointed at.
		/// </summary>
		NotVisible,
		VisibleOnHover,
		FullyVisible
	}
}
