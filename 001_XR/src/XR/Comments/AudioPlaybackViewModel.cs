using System.Collections;

using UnityEngine;

namespace XR.Comments
{
    /// <summary>
    /// Drives an AudioSource from play, pause and stop buttons, keeping the slider in step with
    /// playback.
    /// </summary>
    [RequireComponent(typeof(AudioSource))]
    public class AudioPlaybackViewModel : MediaControllerViewModel
    {
        [SerializeField]
        AudioSource _audioSource = null;

        Coroutine _playbackCoroutine = null;
        int _length = 0;
        int _desiredPlaybackResumeTime = 0;

        public void Show(AudioClip clip)
        {
            if (_audioSource == null)
            {
                _audioSource = GetComponent<AudioSource>();
            }

            _audioSource.clip = clip;
            // Length is in samples, matching timeSamples, so the slider ratio is samples played
            // over total samples.
            _length = clip.samples;
            // A newly shown clip always starts from the beginning.
            _desiredPlaybackResumeTime = 0;

            Show();
        }

        // Ensure that linked components within the editor are set to call one of these methods.
        // All of them should call the relevant base method via an override
        // DO NOT CALL THE PROTECTED AND INTERNAL METHODS DIRECTLY
        // (They should end in a Button, but these are not included for separation, due to editor issues)
        public void OnPlayButtonPressed()
        {
            Play();
        }
        public void OnPauseButtonPressed()
        {
            Pause();
        }
        public void OnStopButtonPressed()
        {
            Stop();
        }

        protected override void Play()
        {
            // Stops any previous monitor so only one coroutine updates the slider.
            if (_playbackCoroutine != null)
            {
                StopCoroutine(_playbackCoroutine);
            }

            // Resumes from the sample saved by Pause, or 0 after Stop or a new clip.
            _audioSource.timeSamples = _desiredPlaybackResumeTime;

            base.Play();
            _audioSource.Play();

            _playbackCoroutine = StartCoroutine(MonitorPlayback());
        }

        protected override void Pause()
        {
            // Saves the position before pausing so the next Play seeks back to it.
            _desiredPlaybackResumeTime = _audioSource.timeSamples;

            _audioSource.Pause();
            base.Pause();
        }

        protected override void Stop()
        {
            if (_playbackCoroutine != null)
            {
                StopCoroutine(_playbackCoroutine);
            }
            _desiredPlaybackResumeTime = 0;

            _audioSource.Stop();
            base.Stop();

            SetSlider(0f);
        }

        IEnumerator MonitorPlayback()
        {
            while (_audioSource.isPlaying)
            {
                yield return null;
                // For example 22050 of 44100 samples puts the slider at 0.5.
                SetSlider(_audioSource.timeSamples / (float)_length);
            }

            // Playback that ends by itself while still in the playing state is treated as a stop,
            // resetting position and slider.
            if (_state == MediaState.Playing)
            {
                Stop();
            }
        }

        void Awake()
        {
            if (_audioSource == null)
            {
                _audioSource = GetComponent<AudioSource>();
            }
        }

        void OnDisable()
        {
            // Disabling the object keeps the current position so playback can resume from it.
            Pause();
        }
    }
}
