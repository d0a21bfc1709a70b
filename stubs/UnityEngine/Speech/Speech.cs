// Stand-in for Unity's Windows speech API (UnityEngine.Windows.Speech: SpeechSystemStatus, PhraseRecognitionSystem,
// DictationRecognizer): no speech recognizer or microphone is available, so the system reports Failed and a
// dictation that is started ends on the next frame through DictationError and DictationComplete
// (MicrophoneUnavailable), without results.
using System;

namespace UnityEngine.Windows.Speech
{
    public enum SpeechSystemStatus { Stopped, Running, Failed }
    public enum ConfidenceLevel { High, Medium, Low, Rejected }
    public enum DictationCompletionCause { Complete, AudioQualityFailure, Canceled, TimeoutExceeded, PauseLimitExceeded, NetworkFailure, MicrophoneUnavailable, UnknownError }

    public sealed class DictationRecognizer : IDisposable
    {
        public delegate void DictationHypothesisDelegate(string text);
        public delegate void DictationResultDelegate(string text, ConfidenceLevel confidence);
        public delegate void DictationCompletedDelegate(DictationCompletionCause cause);
        public delegate void DictationErrorHandler(string error, int hresult);

#pragma warning disable CS0067 // no speech is recognized, so no hypothesis or result is raised
        public event DictationHypothesisDelegate DictationHypothesis;
        public event DictationResultDelegate DictationResult;
#pragma warning restore CS0067
        public event DictationCompletedDelegate DictationComplete;
        public event DictationErrorHandler DictationError;

        public SpeechSystemStatus Status { get; private set; } = SpeechSystemStatus.Stopped;
        bool m_Disposed;

        /// <summary>Would start listening: with no recognizer the start fails, reported on the next frame.</summary>
        public void Start()
        {
            if (m_Disposed) throw new ObjectDisposedException(nameof(DictationRecognizer));
            Status = SpeechSystemStatus.Failed;
            FrameLoop.MainThreadSynchronizationContext.Post(_ =>
            {
                if (m_Disposed) return;
                DictationError?.Invoke("Dictation failed to start: no speech recognizer or microphone is available.", unchecked((int)0x80004005));
                DictationComplete?.Invoke(DictationCompletionCause.MicrophoneUnavailable);
            }, null);
        }

        public void Stop()
        {
            if (Status == SpeechSystemStatus.Running) Status = SpeechSystemStatus.Stopped;
        }

        public void Dispose()
        {
            m_Disposed = true;
            Status = SpeechSystemStatus.Stopped;
        }
    }
}
