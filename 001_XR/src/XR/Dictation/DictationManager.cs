using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Windows.Speech;

namespace XR.Dictation
{
	/// <summary>
	/// Speech to text through the platform's dictation recognizer. One panel dictates at a time:
	/// a panel that takes over closes the one before. The recognizer ends a session after a
	/// silence, so while dictation is wanted it is started again after a short delay; any other
	/// end is reported as a failure with its reason.
	/// </summary>
	public class DictationManager : MonoBehaviour, IDictationManager
	{
		/// <summary>
		/// Seconds between the end of one recognition session and the start of the next.
		/// </summary>
		[SerializeField] private float _restartDelaySeconds = 0.5f;

		private DictationRecognizer _recognizer;
		private IDictationPanel _currentPanel;
		private Action<SpeechSystemStatus> _availabilityChangedCallback;
		private Action<string> _resultCallback;
		private Action<string> _hypothesisCallback;
		private bool _isDictationWanted;
		private string _errorMessage = string.Empty;
		private Coroutine _restart;

		public static DictationManager Instance { get; private set; }

		/// <summary>
		/// The application's dictation manager, made on first use when no scene provides one.
		/// </summary>
		public static DictationManager GetOrCreateInstance()
		{
			if (Instance == null)
			{
				new GameObject(nameof(DictationManager)).AddComponent<DictationManager>();
			}

			return Instance;
		}

		public bool IsDictating => _isDictationWanted;
		public IDictationPanel CurrentPanel => _currentPanel;

		public void StartDictationRecognizer(Action<SpeechSystemStatus> availabilityChangedCallback,
			Action<string> resultCallback, Action<string> hypothesisCallback = null)
		{
			_availabilityChangedCallback = availabilityChangedCallback;
			_resultCallback = resultCallback;
			_hypothesisCallback = hypothesisCallback;
			_errorMessage = string.Empty;
			_isDictationWanted = true;

			StartRecognizer();
		}

		public void StopDictationRecognizer(IDictationPanel panel = null)
		{
			// A panel that is no longer the current one cannot stop another panel's dictation.
			if (panel != null && _currentPanel != null && panel != _currentPanel)
			{
				return;
			}

			bool wasDictating = _isDictationWanted;
			_isDictationWanted = false;
			StopRecognizer();

			if (wasDictating)
			{
				_availabilityChangedCallback?.Invoke(SpeechSystemStatus.Stopped);
			}
		}

		public void RestartDictationRecognizer()
		{
			if (!_isDictationWanted)
			{
				return;
			}

			if (_restart != null)
			{
				StopCoroutine(_restart);
			}
			_restart = StartCoroutine(RestartAfterDelay());
		}

		public void SetCurrentDictationPanel(IDictationPanel panel)
		{
			if (_currentPanel != null && _currentPanel != panel)
			{
				IDictationPanel previousPanel = _currentPanel;
				previousPanel.ClosePanel();
			}

			_currentPanel = panel;
		}

		public string GetErrorMessage()
		{
			return _errorMessage;
		}

		/// <summary>
		/// The message shown for a recognition session that ended for the given reason.
		/// </summary>
		public static string GetCompletionMessage(DictationCompletionCause cause)
		{
			switch (cause)
			{
				case DictationCompletionCause.AudioQualityFailure:
					return "Dictation stopped: the audio quality was too poor.";
				case DictationCompletionCause.MicrophoneUnavailable:
					return "Dictation stopped: no microphone is available.";
				case DictationCompletionCause.NetworkFailure:
					return "Dictation stopped: the speech service could not be reached.";
				case DictationCompletionCause.Canceled:
					return "Dictation was cancelled.";
				default:
					return "Dictation stopped unexpectedly.";
			}
		}

		private void StartRecognizer()
		{
			StopRecognizer();

			_recognizer = new DictationRecognizer();
			_recognizer.DictationResult += OnDictationResult;
			_recognizer.DictationHypothesis += OnDictationHypothesis;
			_recognizer.DictationComplete += OnDictationComplete;
			_recognizer.DictationError += OnDictationError;
			_recognizer.Start();

			// A recognizer that has not started yet reports its state through its events.
			if (_recognizer.Status != SpeechSystemStatus.Stopped)
			{
				_availabilityChangedCallback?.Invoke(_recognizer.Status);
			}
		}

		private void StopRecognizer()
		{
			if (_restart != null)
			{
				StopCoroutine(_restart);
				_restart = null;
			}

			if (_recognizer == null)
			{
				return;
			}

			_recognizer.DictationResult -= OnDictationResult;
			_recognizer.DictationHypothesis -= OnDictationHypothesis;
			_recognizer.DictationComplete -= OnDictationComplete;
			_recognizer.DictationError -= OnDictationError;

			if (_recognizer.Status == SpeechSystemStatus.Running)
			{
				_recognizer.Stop();
			}
			_recognizer.Dispose();
			_recognizer = null;
		}

		private IEnumerator RestartAfterDelay()
		{
			yield return new WaitForSecondsRealtime(_restartDelaySeconds);
			_restart = null;

			if (_isDictationWanted)
			{
				StartRecognizer();
			}
		}

		private void OnDictationResult(string text, ConfidenceLevel confidence)
		{
			if (confidence != ConfidenceLevel.Rejected)
			{
				_resultCallback?.Invoke(text);
			}
		}

		private void OnDictationHypothesis(string text)
		{
			_hypothesisCallback?.Invoke(text);
		}

		private void OnDictationComplete(DictationCompletionCause cause)
		{
			if (!_isDictationWanted)
			{
				return;
			}

			switch (cause)
			{
				case DictationCompletionCause.TimeoutExceeded:
				case DictationCompletionCause.PauseLimitExceeded:
				case DictationCompletionCause.Complete:
					// A session ends after a silence or its time limit; dictation goes on.
					RestartDictationRecognizer();
					break;
				default:
					if (string.IsNullOrEmpty(_errorMessage))
					{
						_errorMessage = GetCompletionMessage(cause);
					}
					_isDictationWanted = false;
					StopRecognizer();
					_availabilityChangedCallback?.Invoke(SpeechSystemStatus.Failed);
					break;
			}
		}

		private void OnDictationError(string error, int hresult)
		{
			_errorMessage = error;
			Debug.LogWarning($"[Dictation] {error} (0x{hresult:X8})");
		}

		private void Awake()
		{
			if (Instance == null)
			{
				Instance = this;
			}
		}

		private void OnDestroy()
		{
			_isDictationWanted = false;
			StopRecognizer();

			if (Instance == this)
			{
				Instance = null;
			}
		}
	}
}
