using UnityEngine;
using XR.General;

/// <summary>
/// Controls what and how audio effects are played based on interactions with other objects and actions
/// </summary>
public class AudioFeedbackManager : BaseAudioFeedbackManager
{
    public new static AudioFeedbackManager Instance
    {
        get
        {
            // The cast gives null via "as"-free casting only if _instance is null; if it holds a
            // different derived type, the cast throws.
            return (AudioFeedbackManager)_instance;
        }
    }

	#region Private Methods

    protected override void PlayClip(AudioClip clip, float volume, Vector3 position, bool playOneOnly)
    {
        // The manager is moved to the clip position before the base plays it, so positional audio
        // comes from that point.
        transform.localPosition = position;

        base.PlayClip(clip, volume, position, playOneOnly);
    }

	#endregion // Private Methods
}
