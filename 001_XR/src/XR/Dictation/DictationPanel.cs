using System;
using TMPro;
using UnityEngine;
using UnityEngine.Windows.Speech;
using XR.UI;

namespace XR.Dictation
{
	/// <summary>
	/// Panel shown while the user dictates into an input field. It starts the dictation manager,
	/// shows what is being heard, adds each recognised phrase to the field and reports the write
	/// to the caller. Without a dictation manager (no speech recogniser on this device) it says
	/// that dictation is not available.
	/// </summary>
	public class DictationPanel : MonoBehaviour, IDictationPanel
	{
		/// <summary>
		/// The component that does the speech recognition; it must implement IDictationManager.
		/// When empty, the application's DictationManager is used (made on first use).
		/// </summary>
		[SerializeField] private MonoBehaviour _dictationManager;
		[SerializeField] private TMP_Text _statusText;
		[SerializeField] private TMP_Text _hypothesisText;
		/// <summary>
		/// How each recognised phrase joins the text already in the field.
		/// </summary>
		[SerializeField] private TextJoinType _textJoinType = TextJoinType.FullStop;

		private const string LISTENING_MESSAGE = "Listening...";
		private const string NOT_AVAILABLE_MESSAGE = "Dictation is not available on this device.";
		private const string STOPPED_MESSAGE = "Dictation stopped.";

		private BaseTSInputField _targetInputField;
		private Action _onTextWritten;
		private bool _isDictating;

		public bool IsDictating => _isDictating;
		public BaseTSInputField TargetInputField => _targetInputField;
		public string StatusMessage => _statusText != null ? _statusText.text : string.Empty;

		public TextJoinType TextJoinType
		{
			get => _textJoinType;
			set => _textJoinType = value;
		}

		private IDictationManager DictationManager => _dictationManager != null ? _dictationManager as IDictationManager : XR.Dictation.DictationManager.Instance;

		/// <summary>
		/// Opens the panel and dictates into the given field. onTextWritten is called after each
		/// phrase is added to the field.
		/// </summary>
		public void StartDictationForInputField(BaseTSInputField inputField, Action onTextWritten = null)
		{
			if (_isDictating)
			{
				StopDictation();
			}

			_targetInputField = inputField;
			_onTextWritten = onTextWritten;
			SetHypothesisText(string.Empty);

			gameObject.SetActive(true);

			IDictationManager dictationManager = _dictationManager != null ? _dictationManager as IDictationManager : XR.Dictation.DictationManager.GetOrCreateInstance();
			if (inputField == null || dictationManager == null)
			{
				SetStatusText(NOT_AVAILABLE_MESSAGE);
				return;
			}

			_isDictating = true;
			SetStatusText(LISTENING_MESSAGE);
			dictationManager.SetCurrentDictationPanel(this);
			dictationManager.StartDictationRecognizer(OnAvailabilityChanged, OnDictationResult, OnDictationHypothesis);
		}

		/// <summary>
		/// Stops listening; the text written so far stays in the field.
		/// </summary>
		public void StopDictation()
		{
			if (!_isDictating)
			{
				return;
			}

			_isDictating = false;
			DictationManager?.StopDictationRecognizer(this);
			SetHypothesisText(string.Empty);
			SetStatusText(STOPPED_MESSAGE);
		}

		/// <summary>
		/// Stops listening and closes the panel.
		/// </summary>
		public void ClosePanel()
		{
			StopDictation();
			_targetInputField = null;
			_onTextWritten = null;
			gameObject.SetActive(false);
		}

		/// <summary>
		/// Called by the panel's close button.
		/// </summary>
		public void OnCloseButtonPressed()
		{
			ClosePanel();
		}

		/// <summary>
		/// Adds a phrase to existing text: on a new line, or as a new sentence after a full stop.
		/// </summary>
		public static string JoinText(string existingText, string newText, TextJoinType joinType)
		{
			newText = newText?.Trim() ?? string.Empty;
			if (newText.Length == 0)
			{
				return existingText ?? string.Empty;
			}

			if (string.IsNullOrEmpty(existingText))
			{
				return newText;
			}

			switch (joinType)
			{
				case TextJoinType.NewLine:
					return existingText.TrimEnd() + "\n" + newText;
				default:
					string trimmed = existingText.TrimEnd();
					char last = trimmed.Length > 0 ? trimmed[trimmed.Length - 1] : '.';
					string separator = last == '.' || last == '!' || last == '?' ? " " : ". ";
					return trimmed + separator + newText;
			}
		}

		private void OnDictationResult(string text)
		{
			SetHypothesisText(string.Empty);

			if (!_isDictating || _targetInputField == null || string.IsNullOrWhiteSpace(text))
			{
				return;
			}

			_targetInputField.text = JoinText(_targetInputField.text, text, _textJoinType);
			_onTextWritten?.Invoke();
		}

		private void OnDictationHypothesis(string text)
		{
			if (_isDictating)
			{
				SetHypothesisText(text);
			}
		}

		private void OnAvailabilityChanged(SpeechSystemStatus status)
		{
			switch (status)
			{
				case SpeechSystemStatus.Running:
					SetStatusText(LISTENING_MESSAGE);
					break;
				case SpeechSystemStatus.Failed:
					_isDictating = false;
					string error = DictationManager?.GetErrorMessage();
					SetStatusText(string.IsNullOrEmpty(error) ? NOT_AVAILABLE_MESSAGE : error);
					break;
				default:
					if (_isDictating)
					{
						SetStatusText(STOPPED_MESSAGE);
					}
					break;
			}
		}

		private void SetStatusText(string message)
		{
			if (_statusText != null)
			{
				_statusText.text = message;
			}
		}

		private void SetHypothesisText(string message)
		{
			if (_hypothesisText != null)
			{
				_hypothesisText.text = message;
			}
		}

		private void OnDisable()
		{
			StopDictation();
		}
	}
}
