/*
 * Runs one timed microphone recording through the assigned recorder and reports the result.
 * RecordAudio sets the length and starts a coroutine. The coroutine resets the shared base state,
 * starts the recorder and updates progress each frame until the recorder stops or the time is up.
 * It then hands the WAV bytes and the clip to OnAudioRecorded, or records an error.
 */
using System;
using System.Collections;
using UnityEngine;
using XR.Utility;

namespace XR.MediaCapture
{
	/// <summary>
	/// Main entry point for a audio capture
	/// </summary>
	public class AudioCaptureManager : ContinuousMediaCaptureManagerBase
	{
		[SerializeField] private AudioRecorder  _audioRecorder = null;
        
        [SerializeField] private bool _destroyWhenRecordingCompleted = true;

        /// <summary>
        /// Callback for when audio is captured, with the WAV bytes and the recorded AudioClip
        /// </summary>
        public Action<byte[], AudioClip>  OnAudioRecorded;

		/// <summary>
		/// Begin recording of new audio, maxTime in seconds
		/// </summary>
		public void RecordAudio(int maxTime)
		{
			// MaxTime sets both the microphone buffer length in seconds and the divisor used for
			// progress.
			_audioRecorder.MaxTime = maxTime;

			StartCoroutine(StartRecordingAudio());
		}

		/// <summary>
		/// Finish recording the current audio
		/// </summary>
		public void StopRecordingAudio()
        {
            _audioRecorder.StopRecording();
        }


		private IEnumerator StartRecordingAudio()
		{
            try
            {
                _recordingErrorMessage = string.Empty;
                _recordingError = false;
                _isRecording = true;
                _progress = 0;
                float startTime = Time.time;
                
                _audioRecorder.StartRecording();
                yield return null;

                while (_audioRecorder.IsRecording && _progress < 1)
                {
                    // Progress is elapsed time over MaxTime: with MaxTime 10, four seconds in
                    // gives 0.4, and the loop ends once it reaches 1.
                    _progress = (Time.time - startTime) / _audioRecorder.MaxTime;
                    yield return null;
                }

                // Still recording here means the time ran out; stopping trims the clip and stores
                // it.
                if (_audioRecorder.IsRecording)
                {
                    _audioRecorder.StopRecording();
                }

                // Fails when trimming removed everything or left 10 samples or fewer.
                if (_audioRecorder.HasAudio)
                {
                    yield return null;
                    OnAudioRecorded?.Invoke(_audioRecorder.GetAudio(), _audioRecorder.Clip);
                    yield return null;
                }
                else
                {
                    _recordingErrorMessage = "No Audio Recorded";
                    _recordingError = true;
                }
            }
            finally
            {
                _isRecording = false;
            
                // Reached on every exit from the try block, so an instance set to destroy itself
                // serves a single recording.
                if (_destroyWhenRecordingCompleted)
                {
                    Destroy(gameObject);
                }
            }
            yield return null;
        }
    }
}
