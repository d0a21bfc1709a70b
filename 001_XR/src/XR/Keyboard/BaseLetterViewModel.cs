/*
 * Turns a key's child label into a typeable character: Awake reads the label text as the letter,
 * SetCase rewrites both letter and label in the chosen case, and OnButtonPress sends the letter's
 * first character to the registered callback.
 */
using System;
using TMPro;
using UnityEngine;

namespace XR.Keyboard
{
	public class BaseLetterViewModel : MonoBehaviour
	{
		private TMP_Text _text;
		private string _letter;

		private Action<char> _buttonPress;
		
		public void SetCallback(Action<char> buttonPress)
		{
			_buttonPress = buttonPress;
		}

		public void SetCase(bool isUpperCase)
		{
			_letter = isUpperCase ? _letter.ToUpper() : _letter.ToLower();

			_text.text = _letter;
		}

		public void OnButtonPress()
		{
			_buttonPress?.Invoke(_letter[0]);
		}

		protected virtual void Awake()
		{
			_text = GetComponentInChildren<TMP_Text>();

			_letter = _text.text;
		}
	}
}
