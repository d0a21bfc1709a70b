/*
 * Sends a symbol character to a registered callback, choosing between a main label and an optional
 * shifted one; SetShift picks which label's text is sent and whitens it while greying the other.
 */
using System;
using TMPro;
using UnityEngine;

namespace XR.Keyboard
{
	public class BaseSymbolViewModel : MonoBehaviour
	{
		private TMP_Text _textMain;
		private TMP_Text _textShift;
		private string _letter;

		private Action<char> _buttonPress;
		
		public void SetCallback(Action<char> buttonPress)
		{
			_buttonPress = buttonPress;
		}

		public void SetShift(bool isShifted)
		{
			if(_textShift != null)
			{
				_textShift.color = isShifted ? Color.white : Color.gray;
				_textMain.color = isShifted ? Color.gray : Color.white;

				_letter = isShifted ? _textShift.text : _textMain.text;
			}
		}

		public void OnButtonPress()
		{
			_buttonPress?.Invoke(_letter[0]);
		}

		protected virtual void Awake()
		{
			var texts = GetComponentsInChildren<TMP_Text>();

			_textMain = texts[0];
			
			// Only exactly two labels enable shifting; otherwise the main label's text is fixed
			// and SetShift does nothing.
			if (texts.Length == 2)
			{
				_textShift = texts[1];
				SetShift(false);
			}
			else
			{
				_letter = _textMain.text;
			}
		}
	}
}
