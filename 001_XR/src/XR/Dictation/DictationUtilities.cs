using UnityEngine.Windows.Speech;

namespace XR.Dictation
{
	public interface IDictationManager
	{
		/// <summary>
		/// The hypothesis callback is optional and receives partial text before a final result.
		/// </summary>
		void StartDictationRecognizer(System.Action<SpeechSystemStatus> availabilityChangedCallback,
			System.Action<string> resultCallback, System.Action<string> hypothesisCallback = null);

		/// <summary>
		/// A null panel stops recognition whichever panel is current.
		/// </summary>
		void StopDictationRecognizer(IDictationPanel panel = null);

		/// <summary>
		/// Restarts dictation recognizer after a delay as the endless dictation feature supports no more than 1 minute of input per call.
		/// </summary>
		void RestartDictationRecognizer();

		/// <summary>
		/// The current panel is the one that receives results and can be closed when dictation
		/// stops.
		/// </summary>
		void SetCurrentDictationPanel(IDictationPanel panel);

		/// <summary>
		/// Gives the message for the most recent dictation failure.
		/// </summary>
		string GetErrorMessage();
	}

	public interface IDictationPanel
	{
		void ClosePanel();
	}

	/// <summary>
	/// Whenever calling StartDictationAndEndOnPunctuation, we need to indicate how the previous text block should combine with the new input
	/// </summary>
	public enum TextJoinType
	{
		/// <summary>
		/// Chooses whether new dictated text goes on a new line or after a full stop.
		/// </summary>
		NewLine,
		FullStop
	}
}
