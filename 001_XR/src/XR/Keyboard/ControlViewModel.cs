/*
 * Wires a Button to the inherited key-code callback and plays gaze-over and tap sounds at the
 * key's position through AudioFeedbackManager.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace XR.Keyboard
{
	/// <summary>
	/// Represents a generic control key on the XR keyboard.
	/// </summary>
	[RequireComponent(typeof(Button))]
	public class ControlViewModel : BaseControlViewModel, IPointerEnterHandler, IPointerClickHandler
	{
		private Button _button;

		public void OnPointerEnter(PointerEventData eventData)
		{
			AudioFeedbackManager.Instance.GazeOver(transform.position);
		}

		public void OnPointerClick(PointerEventData eventData)
		{
			AudioFeedbackManager.Instance.Tap(transform.position);
		}

		private void Awake()
		{
			_button = GetComponent<Button>();
		}

		private void OnEnable()
		{
			_button.onClick.AddListener(OnButtonPress);
		}

		private void OnDisable()
		{
			// Listeners are re-added on every OnEnable, so clearing runtime listeners here keeps a
			// press from firing the callback more than once.
			_button.onClick.RemoveAllListeners();
		}
	}
}
