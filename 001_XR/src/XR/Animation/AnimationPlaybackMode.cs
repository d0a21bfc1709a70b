/*
 * Playback commands run from fast rewind to end, with None as zero.
 */
namespace XR.Animation
{
	public enum AnimationPlaybackMode
	{
		None,
		FastRewind,
		Rewind,
		Previous,
		Pause,
		Next,
		Play,
		FastForward,
		Beginning,
		End
	}
}
