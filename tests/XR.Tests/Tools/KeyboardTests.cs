/*
 * Builds the virtual keyboard's objects by hand, opens the keyboard by clicking an input field,
 * and presses its keys to check the edited text, the caret, shift and caps lock, the keyboard
 * chosen for each content type, and the suggestions. BuildKeyboard must run first. It fills the
 * key and suggestion-button tables that Press, Label and Labels read, and it sets the keyboard as
 * ApplicationManager.Instance.KeyboardVM before any field is clicked. Each test then steps one
 * frame, clicks the field and runs three more frames before pressing keys.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using XR.Keyboard;
using Xunit;

namespace XR.Tests.Tools
{
    /// <summary>Typing into an input field with the virtual keyboard.</summary>
    public class KeyboardTests : EngineTest
    {
        KeyboardViewModel _keyboard;
        InputPanelViewModel _panel;
        GameObject _fullKeyboard, _numericKeyboard, _decimalButton, _capsIndicator, _suggestionPanel;
        /// <summary>
        /// Letter keys are stored under their letter, control keys under KeyCode.ToString() (such
        /// as "LeftShift" or "Backspace"), and the numeric keyboard's return key under
        /// "NumericReturn". Press looks keys up by these names, so an unknown name throws
        /// KeyNotFoundException.
        /// </summary>
        readonly Dictionary<string, Button> _keys = new Dictionary<string, Button>();
        /// <summary>
        /// Kept in creation order, so Label(i) reads slot i.
        /// </summary>
        readonly List<Button> _suggestionButtons = new List<Button>();

        /// <summary>The keyboard prefab as the scene holds it: hidden, its keys under the body (child 0).</summary>
        void BuildKeyboard()
        {
            _keyboard = Make<KeyboardViewModel>("Keyboard");
            var body = new GameObject("Body", typeof(RectTransform));
            body.transform.SetParent(_keyboard.transform, false);
            _fullKeyboard = Child(body, "Full");
            _numericKeyboard = Child(body, "Numeric");
            _decimalButton = Child(_numericKeyboard, "Decimal");
            _capsIndicator = Child(body, "CapsOn");
            _suggestionPanel = Child(body, "Suggestions");
            // Only a and b exist, so tests can type no other letters. Each letter key carries a
            // TextMeshPro label child holding its letter.
            foreach (var letter in new[] { "a", "b" })
            {
                var key = Child(_fullKeyboard, "Key " + letter);
                _keys[letter] = key.AddComponent<Button>();
                Child(key, "Label").AddComponent<TextMeshProUGUI>().text = letter;
                key.AddComponent<LetterViewModel>();
            }
            // Each control key gets a ControlViewModel whose keyCode is set to the code. The same
            // component then acts as shift, caps lock, backspace, delete, caret left or return.
            foreach (var code in new[] { KeyCode.LeftShift, KeyCode.CapsLock, KeyCode.Backspace, KeyCode.Delete, KeyCode.LeftArrow, KeyCode.Return })
            {
                var key = Child(_fullKeyboard, code.ToString());
                _keys[code.ToString()] = key.AddComponent<Button>();
                SetField(key.AddComponent<ControlViewModel>(), "keyCode", code);
            }
            // The numeric keyboard has its own return key, also KeyCode.Return, because the full
            // keyboard's keys sit under the Full object, which is hidden for number fields.
            var numericReturn = Child(_numericKeyboard, "Numeric Return");
            _keys["NumericReturn"] = numericReturn.AddComponent<Button>();
            SetField(numericReturn.AddComponent<ControlViewModel>(), "keyCode", KeyCode.Return);
            // There are two suggestion slots, so at most two suggestions show at once. The label
            // child is what Label reads back.
            for (int i = 0; i < 2; i++)
            {
                var button = Child(_suggestionPanel, "Suggestion " + i);
                _suggestionButtons.Add(button.AddComponent<Button>());
                Child(button, "Label").AddComponent<TextMeshProUGUI>();
            }

            // The panel mirrors the field. Its Text and its text component, which is masked for
            // passwords, are what the tests compare against the field.
            var panelGo = Child(body, "InputPanel");
            _panel = panelGo.AddComponent<InputPanelViewModel>();
            var text = Child(panelGo, "Text").AddComponent<TextMeshProUGUI>();
            var cursorGo = Child(panelGo, "Cursor");
            cursorGo.AddComponent<Image>();
            SetField(_panel, "_textComponent", text);
            SetField(_panel, "_cursor", cursorGo.AddComponent<TextCursor>());

            // The keyboard's references are set by field name, so each string must match a field
            // of KeyboardViewModel.
            SetField(_keyboard, "_textField", _panel);
            SetField(_keyboard, "_suggestionPanel", _suggestionPanel);
            SetField(_keyboard, "_capsLockOnIndicator", _capsIndicator);
            SetField(_keyboard, "_canvasRectTransform", (RectTransform)body.transform);
            SetField(_keyboard, "_fullKeyboard", _fullKeyboard);
            SetField(_keyboard, "_numericKeyboard", _numericKeyboard);
            SetField(_keyboard, "_numericDecimalButton", _decimalButton);
            ApplicationManager.Instance.KeyboardVM = _keyboard;
        }

        static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        /// <summary>An input field that opens the application's keyboard when clicked.</summary>
        static TMP_InputField MakeField(string text, TMP_InputField.ContentType type = TMP_InputField.ContentType.Standard)
        {
            var go = new GameObject("Field", typeof(RectTransform));
            var field = go.AddComponent<TMP_InputField>();
            field.contentType = type;
            field.text = text;
            go.AddComponent<InputFieldSelectBehaviour>();
            return field;
        }

        /// <summary>
        /// Sends a pointer click straight to the target's click handlers through the current
        /// EventSystem, with no raycast involved.
        /// </summary>
        static void Click(Component target) =>
            ExecuteEvents.Execute(target.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);

        /// <summary>
        /// Invokes each key's onClick in the given order, all within the same frame.
        /// </summary>
        void Press(params string[] keys)
        {
            foreach (var key in keys) _keys[key].onClick.Invoke();
        }

        [Fact]
        public void ClickingAFieldOpensTheKeyboardAndTheKeysEditItsText()
        {
            BuildKeyboard();
            var field = MakeField("x");
            string ended = null;
            field.onEndEdit.AddListener(t => ended = t);
            // Lets the new field and its select behaviour run a frame before the click.
            FrameLoop.Step();

            Click(field);
            // Three frames let the keyboard open and take the field's text before the asserts run.
            FrameLoop.Run(3);
            Assert.True(_keyboard.IsShowing);
            Assert.True(_keyboard.gameObject.activeSelf);
            Assert.Same(field, _keyboard.InputField);
            Assert.Equal("x", _panel.Text);

            // Trace: "x" plus a gives "xa". Shift then b gives "xaB". Shift has ended, so the next
            // b gives "xaBb", and backspace leaves "xaB".
            Press("a", "LeftShift", "b", "b", "Backspace");
            Assert.Equal("xaB", field.text);

            // Return closes the keyboard and deactivates its object, and the field's onEndEdit
            // receives the final text.
            Press("Return");
            Assert.False(_keyboard.IsShowing);
            Assert.False(_keyboard.gameObject.activeSelf);
            Assert.Equal("xaB", ended);
        }

        [Fact]
        public void ShiftLastsOneLetterCapsLockStaysAndTheCaretEditsInPlace()
        {
            BuildKeyboard();
            var field = MakeField("");
            FrameLoop.Step();
            Click(field);
            FrameLoop.Run(3);

            // Shift applies to the first a only, giving "Aa". With caps lock on, both b and a come
            // out upper case, so the text becomes "AaBA".
            Press("LeftShift", "a", "a");
            Assert.Equal("Aa", field.text);

            Press("CapsLock", "b", "a");
            Assert.True(_capsIndicator.activeSelf);
            Assert.Equal("AaBA", field.text);
            Press("CapsLock");
            Assert.False(_capsIndicator.activeSelf);

            // caret two left of the end: backspace takes the letter before it, delete the one after
            Press("LeftArrow", "LeftArrow", "Backspace");
            // Trace: two lefts move the caret from 4 to 2, between "Aa" and "BA". Backspace
            // removes the a at index 1, giving "ABA" with the caret at 1. Delete removes the B,
            // giving "AA", and the typed a is inserted at the caret, giving "AaA".
            Assert.Equal("ABA", field.text);
            Press("Delete");
            Assert.Equal("AA", field.text);
            Press("a");
            Assert.Equal("AaA", field.text);

            // backspace at the start of the text does nothing
            Press("LeftArrow", "LeftArrow", "LeftArrow", "Backspace", "LeftArrow");
            // The caret was at 2 after typing a. Three lefts reach 0 and stop there, backspace
            // removes nothing, and the last left also stays at 0, so b goes in at the very start.
            Assert.Equal("AaA", field.text);
            Press("b");
            Assert.Equal("bAaA", field.text);
        }

        [Fact]
        public void PasswordAndNumberFieldsGetTheirOwnKeyboard()
        {
            BuildKeyboard();
            // The field starts with "secret", which the panel must not show.
            var password = MakeField("secret", TMP_InputField.ContentType.Password);
            FrameLoop.Step();
            Click(password);
            FrameLoop.Run(3);
            // a password is never shown back: the keyboard starts empty and masks what is typed
            Assert.Equal("", _panel.Text);
            Press("a", "b");
            Assert.Equal("ab", password.text);
            // The panel's text component shows one asterisk per typed character, while the field
            // itself holds the real text.
            Assert.Equal("**", GetField<TMP_Text>(_panel, "_textComponent").text);
            Assert.True(_fullKeyboard.activeSelf);
            // Return closes the keyboard before the next field is opened.
            Press("Return");

            // An integer field gets the numeric keyboard without its decimal key. The decimal
            // field below gets it with the key.
            var integer = MakeField("12", TMP_InputField.ContentType.IntegerNumber);
            FrameLoop.Step();
            Click(integer);
            FrameLoop.Run(3);
            Assert.Equal("12", _panel.Text);
            Assert.False(_fullKeyboard.activeSelf);
            Assert.True(_numericKeyboard.activeSelf);
            Assert.False(_decimalButton.activeSelf);
            // The full keyboard's Return is hidden now, so the numeric one closes this field.
            Press("NumericReturn");

            var decimalField = MakeField("1.5", TMP_InputField.ContentType.DecimalNumber);
            FrameLoop.Step();
            Click(decimalField);
            FrameLoop.Run(3);
            Assert.True(_numericKeyboard.activeSelf);
            Assert.True(_decimalButton.activeSelf);
        }

        [Fact]
        public void SuggestionsMatchTheTypedPrefixNewestFirst()
        {
            BuildKeyboard();
            var field = MakeField("");
            FrameLoop.Step();
            Click(field);
            FrameLoop.Run(3);

            // Trace: with nothing typed, every word matches. Taken newest first, the list runs
            // apricot, avocado, banana, apple, and only the two slots fill.
            _keyboard.SetSuggestions(new[] { "apple", "banana", "avocado", "apricot" });
            Assert.True(_suggestionPanel.activeSelf);
            Assert.Equal(new[] { "apricot", "avocado" }, Labels());

            Press("b");
            // After b only banana matches, so the second slot's button is hidden and Labels
            // returns one entry.
            Assert.Equal(new[] { "banana" }, Labels());
            Assert.False(_suggestionButtons[1].gameObject.activeSelf);

            // matching is by case-sensitive prefix: "bA" matches nothing
            Press("LeftShift", "a");
            // With no match, the first slot shows "No Matches" and is made non-interactable, so it
            // cannot be chosen.
            Assert.Equal("No Matches", Label(0));
            Assert.False(_suggestionButtons[0].interactable);

            Press("Backspace");
            // Backspace brings the text back to "b", so slot 0 holds banana again. Using that slot
            // replaces the typed prefix with the whole word in both the field and the panel.
            _keyboard.UseSuggestion(0);
            Assert.Equal("banana", field.text);
            Assert.Equal("banana", _panel.Text);
        }

        string Label(int i) => _suggestionButtons[i].GetComponentInChildren<TextMeshProUGUI>().text;

        /// <summary>
        /// Collects the labels of the active suggestion buttons in slot order. Hidden slots are
        /// skipped, so the array length is the number of suggestions shown.
        /// </summary>
        string[] Labels()
        {
            var labels = new List<string>();
            for (int i = 0; i < _suggestionButtons.Count; i++)
                if (_suggestionButtons[i].gameObject.activeSelf) labels.Add(Label(i));
            return labels.ToArray();
        }
    }
}
