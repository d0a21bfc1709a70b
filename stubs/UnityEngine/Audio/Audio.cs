// Stand-in for Unity's audio module (UnityEngine.AudioClip, AudioSource, Microphone, AudioType): a clip keeps
// its samples; a source plays its clip in time (the play position follows the frame loop's unscaled time, so
// isPlaying ends after the clip's length) without sound output; no microphone is connected.
using System;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }

    public sealed class AudioClip : Object
    {
        float[] m_Data = new float[0];

        AudioClip() { }

        /// <summary>Sample frames (one value per channel each).</summary>
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                m_Data = new float[lengthSamples * channels]
            };
        }

        /// <summary>Copies interleaved samples from the frame offset into data, as many as fit.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0) return false;
            int start = offsetSamples * channels;
            if (start > m_Data.Length) return false;
            Array.Copy(m_Data, start, data, 0, Math.Min(data.Length, m_Data.Length - start));
            return true;
        }

        /// <summary>Writes interleaved samples at the frame offset, as many as fit in the clip.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0) return false;
            int start = offsetSamples * channels;
            if (start > m_Data.Length) return false;
            Array.Copy(data, 0, m_Data, start, Math.Min(data.Length, m_Data.Length - start));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        AudioClip m_Clip;
        bool m_Playing;
        int m_Position;
        float m_StartTime;

        public AudioClip clip
        {
            get => m_Clip;
            set { if (m_Clip != value) { m_Clip = value; m_Playing = false; m_Position = 0; } }
        }
        public float volume { get; set; } = 1f;

        int Elapsed => m_Clip == null ? 0 : (int)((Time.unscaledTime - m_StartTime) * m_Clip.frequency);
        bool Finished => m_Clip == null || m_Position + Elapsed >= m_Clip.samples;

        public bool isPlaying => m_Playing && isActiveAndEnabled && !Finished;

        /// <summary>The play position in sample frames.</summary>
        public int timeSamples
        {
            get
            {
                if (!m_Playing) return m_Position;
                return Finished ? 0 : m_Position + Elapsed;
            }
            set
            {
                m_Position = m_Clip == null ? 0 : Math.Clamp(value, 0, m_Clip.samples);
                m_StartTime = Time.unscaledTime;
            }
        }

        /// <summary>Plays the clip from the position set (or kept by Pause); a playing or ended clip starts again.</summary>
        public void Play()
        {
            if (m_Clip == null || !isActiveAndEnabled) return;
            if (m_Playing || m_Position >= m_Clip.samples) m_Position = 0;
            m_StartTime = Time.unscaledTime;
            m_Playing = true;
        }

        public void Pause()
        {
            if (!m_Playing) return;
            m_Position = timeSamples;
            m_Playing = false;
        }

        public void Stop()
        {
            m_Playing = false;
            m_Position = 0;
        }

        // As in Unity, a source that is disabled or deactivated stops.
        internal override void OnHierarchyDeactivated() => Stop();
        internal override void OnEnabledChanged(bool enabled) { if (!enabled) Stop(); }
        internal override void OnComponentDestroyed() => Stop();
    }

    public static class Microphone
    {
        /// <summary>No microphone is connected.</summary>
        public static string[] devices => new string[0];

        /// <summary>Starts recording on a device: there is none, so nothing records and the clip is null.</summary>
        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            Debug.LogError("Starting microphone failed: no microphone device is connected");
            return null;
        }

        public static void End(string deviceName) { }

        public static void GetDeviceCaps(string deviceName, out int minFreq, out int maxFreq)
        {
            minFreq = 0;
            maxFreq = 0;
        }
    }
}
