/*
 * Opens a keyboard for the attached TMP_InputField when it is clicked, and closes it when this
 * component is disabled or HideKeyboard is called. The inherited text, interactable and
 * SetTextWithoutNotify members forward to that input field. The keyboard comes from the serialized
 * field or, on the first click without one, from ApplicationManager's primary keyboard, and it is
 * only shown when not already showing.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using XR.UI;
using XR.Utility;

namespace XR.Keyboard
{
	/// <summary>
	/// Component which allows an input field to be clicked to show the on screen keyboard.
	/// </summary>
	[RequireComponent(typeof(TMP_InputField))]
	public class InputFieldSelectBehaviour : BaseTSInputField, IPointerClickHandler
	{
		[SerializeField] private KeyboardViewModel keyboardVM;

		[Tooltip("Override the position and scale of the linked keyboard, leave as null if no override")]
		[SerializeField]
		private Transform _anchorOverride = null;

		private TMP_InputField _inputField;

		public TMP_InputField InputField
		{
			get
			{
				// Lazily fetched so callers reading InputField before Awake still get the
				// component.
				if(_inputField == null)
				{
					_inputField = GetComponent<TMP_InputField>();
				}

				return _inputField;
			}
		}

		#region IDELayoutNodeComponent<string>
		public override string text
		{
			get => InputField.text;
			set => InputField.text = value;
		}
		#endregion IDELayoutNodeComponent<string>
		
		#region IDELayoutNodeComponent<bool>
		public override bool interactable
		{
			get => _inputField.enabled;
			set => _inputField.enabled = value;
		}
		#endregion IDELayoutNodeComponent<bool>

		public override void SetTextWithoutNotify(string text)
		{
			_inputField.SetTextWithoutNotify(text);
		}

		public void OnDisable()
		{
			// Closing here keeps a shown keyboard from staying linked to an input field that can
			// no longer be clicked.
			if(keyboardVM != null && keyboardVM.IsShowing)
			{
				Debug.LogWarningFormat("InputFieldSelectBehaviour on {0} has been disabled, closing linked keyboard now", gameObject.name);

				keyboardVM.Close();
			}
		}

		public void OnPointerClick(PointerEventData eventData)
		{
			if (_inputField.interactable)
			{
				// If no keyboard is set, assume is the primary keyboard from the application manager - done in a lazy manner for now
				if (keyboardVM == null)
				{
					// The fallback is stored, so later clicks reuse it.
					keyboardVM = ApplicationManager.Instance.KeyboardVM;
				}

				if (keyboardVM != null)
				{
					if (!keyboardVM.IsShowing)
					{
						keyboardVM.ShowKeyboard(_inputField, _anchorOverride);
					}
				}
				else
				{
					Debug.LogWarning("Failed to find keyboard!");
				}
			}
		}

		public void HideKeyboard()
		{
			if (keyboardVM != null && keyboardVM.IsShowing)
			{
				keyboardVM.Close();
			}
		}

		private void Awake()
		{
			_inputField = GetComponent<TMP_InputField>();
		}
	}
}
