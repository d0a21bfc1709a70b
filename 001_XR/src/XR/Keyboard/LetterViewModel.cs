using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace XR.Keyboard
{
	/// <summary>
	/// Represents a single letter key on the XR keyboard.
	/// </summary>
	[RequireComponent(typeof(Button))]
	public class LetterViewModel : BaseLetterViewModel, IPointerEnterHandler, IPointerClickHandler
	{
		private Button _button;

		/// <summary>
		/// Gaze and tap sounds play only for interactable keys.
		/// </summary>
		public void OnPointerEnter(PointerEventData eventData)
		{
			if (_button.interactable)
			{
				AudioFeedbackManager.Instance.GazeOver(transform.position);
			}
		}

		public void OnPointerClick(PointerEventData eventData)
		{
			if (_button.interactable)
			{
				AudioFeedbackManager.Instance.Tap(transform.position);
			}
		}

		protected override void Awake()
		{
			base.Awake();
			_button = GetComponent<Button>();
		}

		private void OnEnable()
		{
			// Registered on enable and removed on disable so a re-enabled key does not fire twice.
			// RemoveAllListeners also drops any listener added elsewhere.
			_button.onClick.AddListener(OnButtonPress);
		}

		private void OnDisable()
		{
			_button.onClick.RemoveAllListeners();
		}
	}
}
