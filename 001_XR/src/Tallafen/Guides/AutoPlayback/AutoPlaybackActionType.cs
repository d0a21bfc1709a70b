namespace Tallafen.Guides.AutoPlayback
{
	/// <summary>
	/// This enum provides a way to order all the action types for
	/// complex comparisons and ordering efficiency to quickly filter and sort actions.
	/// </summary>
	/// <remarks>
	/// If editing the order, verify the <see cref="AutoPlaybackGuideTool.GuideSort"/> methods and their calls still work correctly.
	/// If in any doubt, just add new types to the  end.
	/// </remarks>
	public enum AutoPlaybackActionType
	{
		/// <summary>
		/// Order defines sorting priority, so append new types at the end.
		/// </summary>
		Media,
		Selection,
		Tool,
		Ghost
	}
}
