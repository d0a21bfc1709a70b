/*
 * Drives an on-screen keyboard that edits a target TMP_InputField through an InputPanelViewModel.
 * Initialise, run from Awake, points every letter, symbol and control key at KeyPress or
 * ControlPress. ShowKeyboard binds a target, picks the full or numeric layout, positions the
 * keyboard and loads the target's text. Each edit is made on the panel, copied to the target's
 * text, and then suggestions are refiltered. Close hides the keyboard, fires the target's
 * onEndEdit and raises KeyboardClosed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.Utility;

namespace XR.Keyboard
{
	/// <summary>
	/// Controls all keyboard input and layout.
	/// </summary>
	public class KeyboardViewModel : MonoBehaviour
	{
		#region Editor
		[SerializeField] private InputPanelViewModel _textField;

		/// <summary>
		/// When true and the transform is not controlled externally, the component stays enabled so
		/// Update follows the target every frame.
		/// </summary>
		[SerializeField] private bool _isTrackingTarget;
		[SerializeField] private GameObject _suggestionPanel;
		[SerializeField] private GameObject _capsLockOnIndicator;
		[SerializeField] private bool _transformControlledExternally;
		[SerializeField] private RectTransform _canvasRectTransform;

		[Header("Keyboard Variants")]
		[SerializeField] private GameObject _fullKeyboard;
		[SerializeField] private GameObject _numericKeyboard;
		[SerializeField] private GameObject _numericDecimalButton;

		#endregion Editor

		#region Fields

		public static event Action<KeyboardViewModel> KeyboardInvoked;

		public event Action<KeyboardViewModel> KeyboardClosed;

		private readonly List<string> _suggestions = new List<string>();

		private LetterViewModel[] _letterKeys;
		private SymbolViewModel[] _symbolKeys;
		private ControlViewModel[] _controlKeys;
		private Button[] _suggestionButtons;

		private bool _isCapsLock;
		private bool _isShifted;

		/// <summary>
		/// Tracks whether child 0 has been lowered for the suggestion panel, so the 0.015 offset is
		/// applied and undone only once each.
		/// </summary>
		private bool _hasSuggestions;

		private TMP_InputField _targetText;
		private Transform _targetTrans;

		private Vector3 _position;

		private bool _isInitialised;

		#endregion Fields

		#region Properties

		public TMP_InputField InputField => _targetText;

		public bool IsShowing { get; private set; }

		#endregion Properties
		
		/// <summary>
		/// Show the keyboard and attach it to this input field
		/// 
		/// </summary>
		/// <param name="targetText">The TMP_InputField that is being populated by the keyboard.</param>
		/// <param name="anchorOverride">Optional argument which sets the position and scale for the keyboard. Set position/scale to null is not being used.</param>
		public void ShowKeyboard(TMP_InputField targetText, Transform anchorOverride = null)
		{
			_targetText = targetText;

			// Password targets show asterisks in the panel and, further down, start from empty
			// text rather than the target's current value.
			_textField.IsPasswordMode = targetText.contentType == TMP_InputField.ContentType.Password;

			// Integer and decimal content use the numeric layout; only decimal content shows the
			// decimal-point key.
			var isNumeric = targetText.contentType == TMP_InputField.ContentType.DecimalNumber || targetText.contentType == TMP_InputField.ContentType.IntegerNumber;
			_fullKeyboard.SetActive(!isNumeric);
			_numericKeyboard.SetActive(isNumeric);
			_numericDecimalButton.SetActive(targetText.contentType == TMP_InputField.ContentType.DecimalNumber);

			if (!_transformControlledExternally)
			{
				if (anchorOverride != null)
				{
					_targetTrans = anchorOverride;
					transform.localScale = anchorOverride.localScale;
				}
				else
				{
					_targetTrans = targetText.gameObject.transform;
					transform.localScale = Vector3.one;
				}

				// Without tracking, the keyboard is placed once and disabled so Update stops
				// moving it; it is also disabled when something else controls the transform.
				if (!_isTrackingTarget)
				{
					SetFixedPosition();
					enabled = false;
				}
			}
			else
			{
				enabled = false;
			}
			gameObject.EnsureActive();

			IsShowing = true;

			if (targetText.contentType == TMP_InputField.ContentType.Password)
			{
				_textField.SetText(string.Empty);
			}
			else
			{
				_textField.SetText(targetText.text);
			}

			// Undoes the lowering from SetSuggestions so each show starts from the base layout
			// with the panel hidden.
			if (_hasSuggestions)
			{
				transform.GetChild(0).transform.position += new Vector3(0, 0.015f, 0);
				_hasSuggestions = false;
			}

			_suggestions.Clear();
			if (_suggestionPanel != null)
			{
				_suggestionPanel.SetActive(false);
			}

			KeyboardInvoked?.Invoke(this);

			// The layout and the caret position are refreshed only after a couple of frames; see
			// FixLayoutNextFrame.
			StartCoroutine(FixLayoutNextFrame());
		}

		public void SetSuggestions(IEnumerable<string> suggestions)
		{
			_suggestions.Clear();
			_suggestions.AddRange(suggestions);

			if(_suggestions.Count > 0)
			{
				_suggestionPanel.SetActive(true);
				UpdateSuggestions();
				if (!_hasSuggestions)
				{
					_hasSuggestions = true;
					transform.GetChild(0).transform.position -= new Vector3(0, 0.015f, 0);
				}
			}
			else
			{
				_suggestionPanel.SetActive(false);
			}
		}

		public void RefreshInputText()
		{
			_textField.SetText(_targetText.text);
		}

		public void Close()
		{
			gameObject.SetActive(false);
			IsShowing = false;

			_targetText.onEndEdit.Invoke(_targetText.text);

			KeyboardClosed?.Invoke(this);
		}

		public void Clear()
		{
			_textField.SetText(string.Empty);
			_targetText.text = string.Empty;

			UpdateSuggestions();
		}

		public void UseSuggestion(int index)
		{
			// The button's label replaces the whole panel text, and SetText moves the caret to its
			// end.
			_textField.SetText(_suggestionButtons[index].GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
			_targetText.text = _textField.Text;
			UpdateSuggestions();
		}

		#region Update Methods

		// Change the displayed text suggestions depending on the input string
		private void UpdateSuggestions()
		{
			// Fills at most one match per button, scanning the list from its end so later entries
			// come first; a non-empty input keeps only case-sensitive prefix matches. Example:
			// list [alpha, beta, apple], input "a" and three buttons give apple then alpha, with
			// the third button hidden.
			if (_suggestions.Count > 0)
			{
				var maxMatchCount = _suggestionButtons.Length;

				string input = _textField.Text;

				var matches = new string[maxMatchCount];
				var matchCount = 0;
				if (string.IsNullOrEmpty(input))
				{
					for (int i = _suggestions.Count - 1; i >= 0 && matchCount < maxMatchCount; i--)
					{
						matches[matchCount++] = _suggestions[i];
					}
				}
				else
				{
					for (int i = _suggestions.Count - 1; i >= 0 && matchCount < maxMatchCount; i--)
					{
						if(_suggestions[i].StartsWith(input))
						{
							matches[matchCount++] = _suggestions[i];
						}
					}
				}

				if (matchCount > 0)
				{
					_suggestionButtons[0].interactable = true;
					
					for (int i = 0; i < matchCount; i++)
					{
						_suggestionButtons[i].GetComponentInChildren<TMPro.TextMeshProUGUI>().text = matches[i];
						_suggestionButtons[i].gameObject.SetActive(true);
					}

					for (int i = matchCount; i < maxMatchCount; i++)
					{
						_suggestionButtons[i].gameObject.SetActive(false);
					}
				}
				else
				{
					// With no match, the first button stays visible as a non-interactable notice
					// and the rest are hidden.
					_suggestionButtons[0].GetComponentInChildren<TMPro.TextMeshProUGUI>().text = "No Matches";
					_suggestionButtons[0].interactable = false;

					for(int i = 1; i < maxMatchCount; i++)
					{
						_suggestionButtons[i].gameObject.SetActive(false);
					}
				}
			}
		}

		/// <summary>
		/// Places the keyboard 0.4 units below and 0.1 units behind the target along its own axes,
		/// with the target's rotation. Example: target at (0, 1.5, 2) with up +y and forward +z
		/// gives (0, 1.1, 1.9).
		/// </summary>
		private void SetFixedPosition() {
			var pos = _targetTrans.position;
			pos -= _targetTrans.up * 0.4f;
			pos -= _targetTrans.forward * 0.1f;
			
			transform.position = pos;
			transform.rotation = _targetTrans.rotation;
		}

		private void SetTrackedPosition()
		{
			_position = _targetTrans.position;
			transform.position = _position;
			transform.rotation = _targetTrans.rotation;
		}

		private void KeyPress(char key)
		{
			_textField.Insert(key);
			
			// If we're entering a shifted character, toggle shift
			if (_isShifted)
			{
				ShiftToggle();
			}

			// Copying after the shift change keeps the target in step with the panel after each
			// typed character.
			_targetText.text = _textField.Text;
			UpdateSuggestions();
		}

		private void ControlPress(KeyCode key)
		{
			// Key codes not listed, like the listed no-op ones, leave text and state unchanged;
			// Return closes the keyboard and F1 inserts ".com" at the caret.
			switch(key)
			{
				case KeyCode.Backspace:
					_textField.Backspace();
					_targetText.text = _textField.Text;
					UpdateSuggestions();
					break;
				case KeyCode.Delete:
					_textField.Delete();
					_targetText.text = _textField.Text;
					UpdateSuggestions();
					break;
				case KeyCode.CapsLock:
					CapsToggle();
					break;
				case KeyCode.Return:
					Close();
					break;
				case KeyCode.LeftShift:
					ShiftToggle();
					break;
				case KeyCode.RightShift:
					ShiftToggle();
					break;
				case KeyCode.LeftArrow:
					_textField.MoveLeft();
					break;
				case KeyCode.RightArrow:
					_textField.MoveRight();
					break;
				case KeyCode.F1:
					_textField.Insert(".com");
					_targetText.text = _textField.Text;
					UpdateSuggestions();
					break;
				case KeyCode.Space:
					_textField.Insert(' ');
					_targetText.text = _textField.Text;
					UpdateSuggestions();
					break;
				case KeyCode.Home:
					_textField.MoveTextStart();
					break;
				case KeyCode.End:
					_textField.MoveTextEnd();
					break;
				case KeyCode.Tab:
				case KeyCode.Insert:
				case KeyCode.PageUp:
				case KeyCode.PageDown:
				case KeyCode.ScrollLock:
					break;
			}
		}

		private void ShiftToggle()
		{
			// Letters show upper case when exactly one of caps lock and shift is on; for example,
			// caps lock on with shift on gives lower case.
			_isShifted = !_isShifted;
			foreach (var symbol in _symbolKeys)
			{
				symbol.SetShift(_isShifted);
			}

			foreach (var letter in _letterKeys)
			{
				letter.SetCase(_isCapsLock ^ _isShifted);
			}
		}

		private void CapsToggle()
		{
			// Here letter case comes from caps lock alone, and the indicator follows the new
			// state.
			_isCapsLock = !_isCapsLock;
			_capsLockOnIndicator.SetActive(_isCapsLock);

			foreach (var letter in _letterKeys)
			{
				letter.SetCase(_isCapsLock);
			}
		}
		#endregion Update Methods

		private IEnumerator FixLayoutNextFrame()
		{
			// Two end-of-frame waits let the layout settle before a forced rebuild, after which
			// the caret is placed using fresh character positions.
			yield return new WaitForEndOfFrame();
			yield return new WaitForEndOfFrame();

			LayoutRebuilder.ForceRebuildLayoutImmediate(_canvasRectTransform);
			_textField.UpdateCursor();
		}
		
		#region Lifecycle Methods

		private void Initialise()
		{
			if(!_isInitialised)
			{
				// Passing true includes inactive keys, so keys in whichever full or numeric
				// variant is hidden are wired too.
				_letterKeys = GetComponentsInChildren<LetterViewModel>(true);
				_symbolKeys = GetComponentsInChildren<SymbolViewModel>(true);
				_controlKeys = GetComponentsInChildren<ControlViewModel>(true);

				foreach (var k in _letterKeys)
				{
					k.SetCallback(KeyPress);
				}

				foreach (var k in _symbolKeys)
				{
					k.SetCallback(KeyPress);
				}

				foreach (var k in _controlKeys)
				{
					k.SetCallback(ControlPress);
				}

				_capsLockOnIndicator.SetActive(_isCapsLock);

				if (_suggestionPanel != null)
				{
					_suggestionButtons = _suggestionPanel.GetComponentsInChildren<Button>();
				}

				_isInitialised = true;
			}
		}

		private void Awake()
		{
			Initialise();
		}

		private void Update()
		{
			SetTrackedPosition();
		}
		#endregion Lifecycle Methods
	}

}
