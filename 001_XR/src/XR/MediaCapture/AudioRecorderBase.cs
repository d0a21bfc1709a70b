using System.Collections;
using UnityEngine;

namespace XR.MediaCapture
{
	[RequireComponent(typeof(AudioSource))]
	public class AudioRecorderBase : MonoBehaviour
	{
		[SerializeField] private AudioSource  _audioSource = null;
        
        public bool CanRecordAudio { get; private set; } = false;
        public bool IsRecording { get; private set; } = false;

        private const int FREQUENCY = 44100; //44.1k Hz per second
        /// <summary>
        /// 441 samples at 44100 Hz is 10 ms.
        /// </summary>
        private const int MINIMUM_SAMPLES = 441; //10ms at 44.1k Hz per second

        /// <summary>
        /// Max time, in seconds, of the audio being recorded
        /// </summary>
        private int _maximumTime = 0;
        private int _frequency = 0;

        public int MaxTime
        {
            get => _maximumTime;

            set => _maximumTime = value;
        }
        
        /// <summary>
        /// A clip of 10 samples or fewer counts as no audio.
        /// </summary>
        public bool HasAudio => Clip != null && Clip.samples > 10;

        /// <summary>
        /// The recorded audio
        /// </summary>
        public AudioClip Clip { get; private set; }


		/// <summary>
		/// Internal use only
		/// </summary>
		public virtual void StartRecording()
		{
            if (!IsRecording && CanRecordAudio) 
            {
                IsRecording = true;
                Clip = null;

                // An empty device name selects the default microphone; with loop false, capture
                // stops by itself after MaxTime seconds.
                _audioSource.clip = Microphone.Start(string.Empty, false, MaxTime, _frequency);
            }
		}

		/// <summary>
		/// Stop recording
		/// </summary>
		public virtual void StopRecording(bool trimAllAudio = true)
		{
            if (IsRecording)
            {
                IsRecording = false;
                Microphone.End(string.Empty);

                if (trimAllAudio)
                {
                    // Silence below 0.005 is trimmed from both ends, or only the end; the result
                    // is null if every sample is below the threshold.
                    Clip = SaveWav.TrimSilence(_audioSource.clip, 0.005f);
                }
                else
                {
                    Clip = SaveWav.TrimEndSilence(_audioSource.clip, 0.005f);
                }

                // Voice chat is restored a frame later so the trimmed clip is stored before the
                // microphone is handed back.
                StartCoroutine(ResetVoiceChat());
            }
        }

        /// <summary>
        /// Ensure we have a clip - if none was recorded, an empty clip of the minimum length (0.01s) is created.
        /// </summary>
        public void EnsureHasClip()
        {
            if (Clip == null)
            {
                // Mono, 441 samples at 44100 Hz, so 0.01 s of silence.
                Clip = AudioClip.Create("Audio", MINIMUM_SAMPLES, 1, FREQUENCY, false);
            }
        }

        /// <summary>
        /// Get the raw audio as a web ready WAV file ready to be sent
        /// </summary>
        public byte[] GetAudio()
        {
            byte[] bytes;

            using (var stream = SaveWav.ConvertToWAV(Clip) as System.IO.MemoryStream)
            {
                // GetAudio throws if Clip is null; callers check HasAudio or call EnsureHasClip
                // first.
                bytes = stream.ToArray();
            }
            
            return bytes;
        }

        /// <summary>
        /// Let's reset the audio back to what it was before recording
        /// </summary>
        private IEnumerator ResetVoiceChat() 
        {
            yield return null; //let the clip save first
            
            DissonanceClient.Instance.SetIsListening(true);
            DissonanceClient.Instance.DissonanceComms.ResetMicrophoneCapture();
        }

        void Awake()
        {
            if (_audioSource == null)
            {
                _audioSource = GetComponent<AudioSource>();
            }
      
            CanRecordAudio = Microphone.devices.Length > 0;

            if (CanRecordAudio)
            {
                Microphone.GetDeviceCaps(string.Empty, out var minFrequency, out var maxFrequency);

                // The rate is capped at 44100 Hz; a reported maximum of 0 means any rate is
                // accepted, so 44100 is used.
                if (maxFrequency == 0 || maxFrequency > FREQUENCY)
                {
                    _frequency = FREQUENCY;
                }
                else
                {
                    _frequency = maxFrequency;
                }
            }
            else
            {
                Debug.LogWarning("There are no microphones!");
            }
        }
    }
}
