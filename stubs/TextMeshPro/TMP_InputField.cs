// Stand-in for Unity's TextMeshPro package (TMPro.TMP_InputField): holds its text, kept to its line type, its
// character validation (set directly or by the content type), its validator and its character limit, and
// shows it (masked for passwords) in its text component. Fires onValueChanged when the text changes (not when
// set without notify), onSelect/onDeselect with the selection, onEndEdit when editing ends and onSubmit on
// submit. No keyboard is present: text comes in through text/SetTextWithoutNotify.
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_InputValidator : ScriptableObject
    {
        public abstract char Validate(ref string text, ref int pos, char ch);
    }

    public class TMP_InputField : Selectable, IPointerClickHandler, ISubmitHandler, ICancelHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum InputType { Standard, AutoCorrect, Password }
        public enum CharacterValidation { None, Digit, Integer, Decimal, Alphanumeric, Name, Regex, EmailAddress, CustomValidator }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }

        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SelectionEvent : UnityEvent<string> { }
        [Serializable] public class TextSelectionEvent : UnityEvent<string, int, int> { }

        [SerializeField] protected RectTransform m_TextViewport;
        [SerializeField] protected TMP_Text m_TextComponent;
        [SerializeField] protected Graphic m_Placeholder;
        [SerializeField] ContentType m_ContentType = ContentType.Standard;
        [SerializeField] InputType m_InputType = InputType.Standard;
        [SerializeField] char m_AsteriskChar = '*';
        /// <summary>
        /// No touch-screen keyboard is ever opened in this stub, so this type has no effect.
        /// TextMeshPro opens TouchScreenKeyboard with it when the field is focused on a touch
        /// device.
        /// </summary>
        [SerializeField] TouchScreenKeyboardType m_KeyboardType = TouchScreenKeyboardType.Default;
        [SerializeField] LineType m_LineType = LineType.SingleLine;
        [SerializeField] CharacterValidation m_CharacterValidation = CharacterValidation.None;
        [SerializeField] string m_RegexValue = string.Empty;
        [SerializeField] TMP_InputValidator m_InputValidator;
        [SerializeField] int m_CharacterLimit;
        [SerializeField] SubmitEvent m_OnEndEdit = new SubmitEvent();
        [SerializeField] SubmitEvent m_OnSubmit = new SubmitEvent();
        [SerializeField] SelectionEvent m_OnSelect = new SelectionEvent();
        [SerializeField] SelectionEvent m_OnDeselect = new SelectionEvent();
        /// <summary>
        /// The text-selection events are kept but never invoked in this stub. TextMeshPro fires
        /// them when text is selected and when the selection ends.
        /// </summary>
        [SerializeField] TextSelectionEvent m_OnTextSelection = new TextSelectionEvent();
        [SerializeField] TextSelectionEvent m_OnEndTextSelection = new TextSelectionEvent();
        [SerializeField] OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [SerializeField] protected string m_Text = string.Empty;
        [SerializeField] bool m_ReadOnly;
        [SerializeField] bool m_OnFocusSelectAll = true;
        [SerializeField] bool m_ResetOnDeActivation = true;
        [SerializeField] bool m_RestoreOriginalTextOnEscape = true;
        [SerializeField] protected TMP_FontAsset m_GlobalFontAsset;
        [SerializeField] protected float m_GlobalPointSize = 14f;
        [SerializeField] bool m_ShouldActivateOnSelect = true;

        OnValidateInput m_OnValidateInput;
        int m_StringPosition;
        int m_StringSelectPosition;
        bool m_AllowInput;
        bool m_ShouldActivateNextUpdate;
        string m_OriginalText = "";
        bool m_WasCanceled;

        protected TMP_InputField() { }

        public string text
        {
            get => m_Text;
            set => SetText(value, true);
        }
        public void SetTextWithoutNotify(string input) => SetText(input, false);
        public bool isFocused => m_AllowInput;
        public bool readOnly { get => m_ReadOnly; set => m_ReadOnly = value; }
        public bool multiLine => m_LineType != LineType.SingleLine;

        public SubmitEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }
        public SelectionEvent onSelect { get => m_OnSelect; set => m_OnSelect = value; }
        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        public ContentType contentType
        {
            get => m_ContentType;
            set
            {
                if (m_ContentType == value) return;
                m_ContentType = value;
                EnforceContentType();
            }
        }

        /// <summary>Sets the line type, input type, keyboard and validation that the content type stands for.</summary>
        void EnforceContentType()
        {
            switch (m_ContentType)
            {
                case ContentType.Standard: Apply(m_LineType, InputType.Standard, TouchScreenKeyboardType.Default, CharacterValidation.None); break;
                case ContentType.Autocorrected: Apply(m_LineType, InputType.AutoCorrect, TouchScreenKeyboardType.Default, CharacterValidation.None); break;
                case ContentType.IntegerNumber: Apply(LineType.SingleLine, InputType.Standard, TouchScreenKeyboardType.NumberPad, CharacterValidation.Integer); break;
                case ContentType.DecimalNumber: Apply(LineType.SingleLine, InputType.Standard, TouchScreenKeyboardType.NumbersAndPunctuation, CharacterValidation.Decimal); break;
                case ContentType.Alphanumeric: Apply(LineType.SingleLine, InputType.Standard, TouchScreenKeyboardType.ASCIICapable, CharacterValidation.Alphanumeric); break;
                case ContentType.Name: Apply(LineType.SingleLine, InputType.Standard, TouchScreenKeyboardType.Default, CharacterValidation.Name); break;
                case ContentType.EmailAddress: Apply(LineType.SingleLine, InputType.Standard, TouchScreenKeyboardType.EmailAddress, CharacterValidation.EmailAddress); break;
                case ContentType.Password: Apply(LineType.SingleLine, InputType.Password, TouchScreenKeyboardType.Default, CharacterValidation.None); break;
                case ContentType.Pin: Apply(LineType.SingleLine, InputType.Password, TouchScreenKeyboardType.NumberPad, CharacterValidation.Digit); break;
            }
        }

        void Apply(LineType line, InputType input, TouchScreenKeyboardType keyboard, CharacterValidation validation)
        {
            m_LineType = line;
            m_InputType = input;
            m_KeyboardType = keyboard;
            m_CharacterValidation = validation;
            if (m_TextComponent != null) m_TextComponent.enableWordWrapping = multiLine;
            SetText(m_Text, true);
            UpdateLabel();
        }

        /// <summary>The character to insert at pos under the character validation, or '\0' to refuse it.</summary>
        protected char Validate(string text, int pos, char ch)
        {
            switch (m_CharacterValidation)
            {
                case CharacterValidation.None: return ch;
                case CharacterValidation.Digit: return InputValidation.Validate(InputValidation.Rule.Digit, text, pos, ch);
                case CharacterValidation.Integer: return InputValidation.Validate(InputValidation.Rule.Integer, text, pos, ch);
                case CharacterValidation.Decimal: return InputValidation.Validate(InputValidation.Rule.Decimal, text, pos, ch);
                case CharacterValidation.Alphanumeric: return InputValidation.Validate(InputValidation.Rule.Alphanumeric, text, pos, ch);
                case CharacterValidation.Name: return InputValidation.Validate(InputValidation.Rule.Name, text, pos, ch);
                case CharacterValidation.EmailAddress: return InputValidation.Validate(InputValidation.Rule.EmailAddress, text, pos, ch);
                case CharacterValidation.Regex:
                    return string.IsNullOrEmpty(m_RegexValue) || Regex.IsMatch(ch.ToString(), m_RegexValue) ? ch : '\0';
                case CharacterValidation.CustomValidator:
                    if (m_InputValidator == null) return ch;
                    // The validator gets copies here, so any change it makes to the text or the
                    // caret position is dropped; TextMeshPro takes the changed text and position
                    // back into the field.
                    string t = text;
                    int p = pos;
                    return m_InputValidator.Validate(ref t, ref p, ch);
            }
            return ch;
        }

        void SetText(string value, bool sendCallback)
        {
            Func<string, int, char, char> validator = null;
            if (m_OnValidateInput != null) validator = (t, i, c) => m_OnValidateInput(t, i, c);
            else if (m_CharacterValidation != CharacterValidation.None) validator = Validate;
            string newText = InputValidation.Process(value, m_LineType == LineType.SingleLine, validator, m_CharacterLimit);
            if (newText == m_Text) return;
            m_Text = newText;
            m_StringPosition = Mathf.Clamp(m_StringPosition, 0, m_Text.Length);
            m_StringSelectPosition = Mathf.Clamp(m_StringSelectPosition, 0, m_Text.Length);
            if (sendCallback) m_OnValueChanged.Invoke(m_Text);
            UpdateLabel();
        }

        /// <summary>Shows the text (masked for passwords) in the text component and the placeholder when it is empty.</summary>
        protected void UpdateLabel()
        {
            if (m_TextComponent != null)
                m_TextComponent.text = m_InputType == InputType.Password ? new string(m_AsteriskChar, m_Text.Length) : m_Text;
            if (m_Placeholder != null) m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            m_Text ??= string.Empty;
            UpdateLabel();
        }

        protected override void OnDisable()
        {
            DeactivateInputField();
            base.OnDisable();
        }

        /// <summary>
        /// Only the deferred activation runs here. TextMeshPro's LateUpdate also drives the
        /// touch-screen keyboard.
        /// </summary>
        protected virtual void LateUpdate()
        {
            if (!m_ShouldActivateNextUpdate) return;
            m_ShouldActivateNextUpdate = false;
            ActivateInputFieldInternal();
        }

        /// <summary>Focuses the field on the next frame (it must be active and interactable and have a text component).</summary>
        public void ActivateInputField()
        {
            if (m_TextComponent == null || !IsActive() || !IsInteractable()) return;
            if (isFocused) return;
            m_ShouldActivateNextUpdate = true;
        }

        void ActivateInputFieldInternal()
        {
            if (EventSystem.current == null) return;
            if (EventSystem.current.currentSelectedGameObject != gameObject) EventSystem.current.SetSelectedGameObject(gameObject);
            m_AllowInput = true;
            m_OriginalText = m_Text;
            m_WasCanceled = false;
            if (m_OnFocusSelectAll)
            {
                m_StringPosition = 0;
                m_StringSelectPosition = m_Text.Length;
            }
            else m_StringPosition = m_StringSelectPosition = m_Text.Length;
        }

        /// <summary>Ends editing: restores the text if editing was cancelled, then fires onEndEdit.</summary>
        public void DeactivateInputField(bool preserveSelection = false)
        {
            m_ShouldActivateNextUpdate = false;
            if (!m_AllowInput) return;
            m_AllowInput = false;
            if (m_WasCanceled && m_RestoreOriginalTextOnEscape) text = m_OriginalText;
            if (!preserveSelection && m_ResetOnDeActivation) m_StringPosition = m_StringSelectPosition = 0;
            m_OnEndEdit.Invoke(m_Text);
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            m_OnSelect.Invoke(m_Text);
            if (m_ShouldActivateOnSelect) ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
            m_OnDeselect.Invoke(m_Text);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            ActivateInputField();
        }

        /// <summary>Focuses an unfocused field; a focused one sends onSubmit with its text.</summary>
        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;
            if (!isFocused) m_ShouldActivateNextUpdate = true;
            else m_OnSubmit.Invoke(m_Text);
        }

        /// <summary>Cancels editing: the field ends with its text from before the edit.</summary>
        public virtual void OnCancel(BaseEventData eventData)
        {
            if (!isFocused) return;
            m_WasCanceled = true;
            DeactivateInputField();
        }
    }
}
