// Stand-in for Dissonance Voice Chat's IMicrophoneCapture and BasicMicrophoneCapture: the component that
// records the microphone for voice chat. This machine has no microphone, so a capture never starts.
using UnityEngine;

namespace Dissonance.Audio.Capture
{
    public interface IMicrophoneCapture
    {
        bool IsRecording { get; }
        string Device { get; }
        bool StartCapture(string name);
        void StopCapture();
    }

    public class BasicMicrophoneCapture : MonoBehaviour, IMicrophoneCapture
    {
        public bool IsRecording { get; private set; }
        public string Device { get; private set; }

        /// <summary>Tries to start recording from the named device (or the default): no device is present, so it stays off.</summary>
        public bool StartCapture(string inputMicName)
        {
            Device = inputMicName;
            IsRecording = false;
            Debug.LogWarning($"[Dissonance] No microphone is available{(string.IsNullOrEmpty(inputMicName) ? "" : $" named '{inputMicName}'")}: voice capture is off.");
            return false;
        }

        public void StopCapture()
        {
            IsRecording = false;
        }
    }
}
