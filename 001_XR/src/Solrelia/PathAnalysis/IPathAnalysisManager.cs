/*
 * Lists how a new tracker is handled and which object kinds are tracked.
 */
namespace Solrelia.PathAnalysis
{
	public enum NewTrackerReactionMode
	{
		None,
		RecordAny,
		StartOnFirstComponent,
		StoreInList,
		UseNewestTracker
	}

	public enum TrackedObjectType
	{
		User,
		Component,
		RightHand,
		LeftHand
	}
} // namespace Solrelia.PathAnalysis
