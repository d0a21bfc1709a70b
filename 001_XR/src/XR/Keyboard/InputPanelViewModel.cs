using System;
using TMPro;
using UnityEngine;

namespace XR.Keyboard
{
	/// <summary>
	/// Represents a text field for use with the XR keyboard.
	/// </summary>
	public class InputPanelViewModel : MonoBehaviour
	{
		[SerializeField] private TMP_Text _textComponent;
		[SerializeField] private TextCursor _cursor;

		private string _text = String.Empty;

		private bool _isPasswordMode;
		private int _caretPosition;

		public string Text => _text;

		public bool IsPasswordMode
		{
			get => _isPasswordMode;
			set
			{
				_isPasswordMode = value;

				UpdateTextComponentDisplay();
			}
		}
		
		public void SetText(string text)
		{
			_text = text;

			UpdateTextComponentDisplay();
			// The caret moves to the end of the new text, or 0 when it is null or empty.
			_caretPosition = string.IsNullOrEmpty(text) ? 0 : text.Length;
			UpdateCursor();
		}

		public void Insert(char key)
		{
			_text = _text.Insert(_caretPosition, key.ToString());

			UpdateTextComponentDisplay();
			_caretPosition++;
			UpdateCursor();
		}

		public void Insert(string text)
		{
			_text = _text.Insert(_caretPosition, text);

			UpdateTextComponentDisplay();
			_caretPosition += text.Length;
			UpdateCursor();
		}

		/// <summary>
		/// Does nothing at the start of the text.
		/// </summary>
		public void Backspace()
		{
			var index = _caretPosition - 1;
			if (index >= 0)
			{
				_text = _text.Remove(index, 1);

				UpdateTextComponentDisplay();
				_caretPosition--;
				UpdateCursor();
			}
		}

		/// <summary>
		/// Removes the character after the caret, which stays in place, so the cursor is not moved.
		/// </summary>
		public void Delete()
		{
			if (_text.Length > _caretPosition)
			{
				_text = _text.Remove(_caretPosition, 1);
				UpdateTextComponentDisplay();
			}
		}

		public void MoveLeft()
		{
			if (_caretPosition > 0)
			{
				_caretPosition--;
				UpdateCursor();
			}
		}

		public void MoveRight()
		{

			if (_caretPosition < _text.Length)
			{
				_caretPosition++;
				UpdateCursor();
			}
		}

		public void MoveTextStart()
		{
			if(_caretPosition != 0)
			{
				_caretPosition = 0;

				UpdateCursor();
			}
		}

		public void MoveTextEnd()
		{
			if(_caretPosition < _text.Length)
			{
				_caretPosition = _text.Length;

				UpdateCursor();
			}
		}

		public void UpdateCursor()
		{
			// if cursor is at base position -> move it manually
			if (_caretPosition == 0)
			{
				_cursor.SetPosition(_textComponent.rectTransform.rect.x);
				return;
			}
			
			// Force a text update to get updated textInfo
			_textComponent.ForceMeshUpdate();
			var textInfo = _textComponent.textInfo;

			// if cursor is at last char's position -> move it after last char
			if (_caretPosition == textInfo.characterCount)
			{
				_cursor.SetPosition(textInfo.characterInfo[_caretPosition - 1].bottomRight.x);
				return;
			}

			// cursor is between two chars: locate it between them
			_cursor.SetPosition((textInfo.characterInfo[_caretPosition].bottomLeft.x + textInfo.characterInfo[_caretPosition - 1].bottomRight.x) / 2.0f);
		}

		private void UpdateTextComponentDisplay()
		{
			// Password mode shows one asterisk per character, so the caret indices still match the
			// character info.
			_textComponent.text = IsPasswordMode ? new string('*', _text.Length) : _text;

			// WORKAROUND: A space character is inserted to force a placeholder to correctly calculate height, this bug is within the TMP plugin
			if (string.IsNullOrEmpty(_text))
			{
				_textComponent.text = " ";
			}
		}
	}
}
