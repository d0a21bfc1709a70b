/*
 * Before the base opens the microphone, stops the voice chat client's microphone capture, mutes it
 * if it is unmuted and stops listening. The base restores listening and capture one frame after
 * StopRecording.
 */
using UnityEngine;
using XR.Utility;

namespace XR.MediaCapture
{
	public class AudioRecorder : AudioRecorderBase
	{
        public override void StartRecording()
        {
            if (!IsRecording && CanRecordAudio && DissonanceClient.Instance != null)
            {
                DissonanceClient.Instance.DissonanceComms.MicrophoneCapture.StopCapture();

                if (!DissonanceClient.Instance.IsMuted)
                {
                    DissonanceClient.Instance.SetMicrophoneMuted(true);
                }
                DissonanceClient.Instance.SetIsListening(false);
            }
            base.StartRecording();
        }
    }
}
