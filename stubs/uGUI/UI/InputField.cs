// Stand-in for Unity's uGUI package (UnityEngine.UI.InputField): holds its text, kept to its line type, its
// character validation (set directly or by the content type) and its character limit; fires onValueChanged
// when the text changes (not when set without notify), onEndEdit when editing ends and onSubmit on submit.
// No keyboard is present: text comes in through text/SetTextWithoutNotify.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class InputField : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum InputType { Standard, AutoCorrect, Password }
        public enum CharacterValidation { None, Integer, Decimal, Alphanumeric, Name, EmailAddress }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }

        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class EndEditEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }

        [SerializeField] protected Text m_TextComponent;
        [SerializeField] protected Graphic m_Placeholder;
        [SerializeField] ContentType m_ContentType = ContentType.Standard;
        [SerializeField] InputType m_InputType = InputType.Standard;
        [SerializeField] char m_AsteriskChar = '*';
        [SerializeField] TouchScreenKeyboardType m_KeyboardType = TouchScreenKeyboardType.Default;
        [SerializeField] LineType m_LineType = LineType.SingleLine;
        [SerializeField] CharacterValidation m_CharacterValidation = CharacterValidation.None;
        [SerializeField] int m_CharacterLimit;
        [SerializeField] SubmitEvent m_OnSubmit = new SubmitEvent();
        [SerializeField] EndEditEvent m_OnDidEndEdit = new EndEditEvent();
        [SerializeField] OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        OnValidateInput m_OnValidateInput;
        [SerializeField] protected string m_Text = string.Empty;
        [SerializeField] bool m_ReadOnly;

        int m_CaretPosition;
        int m_SelectAnchor;
        bool m_AllowInput;
        bool m_ShouldActivateNextUpdate;

        protected InputField() { }

        public string text
        {
            get => m_Text;
            set => SetText(value, true);
        }
        public void SetTextWithoutNotify(string input) => SetText(input, false);

        public Text textComponent { get => m_TextComponent; set { m_TextComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; UpdateLabel(); } }
        public bool isFocused => m_AllowInput;
        public bool readOnly { get => m_ReadOnly; set => m_ReadOnly = value; }
        public bool multiLine => m_LineType != LineType.SingleLine;
        public char asteriskChar { get => m_AsteriskChar; set { m_AsteriskChar = value; UpdateLabel(); } }
        public bool wasCanceled { get; private set; }
        public SubmitEvent onSubmit { get => m_OnSubmit; set => m_OnSubmit = value; }
        public EndEditEvent onEndEdit { get => m_OnDidEndEdit; set => m_OnDidEndEdit = value; }
        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public OnValidateInput onValidateInput { get => m_OnValidateInput; set => m_OnValidateInput = value; }
        public int characterLimit
        {
            get => m_CharacterLimit;
            set
            {
                m_CharacterLimit = Math.Max(0, value);
                if (m_CharacterLimit > 0 && m_Text.Length > m_CharacterLimit) SetText(m_Text, true);
            }
        }

        public int caretPosition
        {
            get => m_CaretPosition;
            set { m_CaretPosition = Mathf.Clamp(value, 0, m_Text.Length); m_SelectAnchor = m_CaretPosition; }
        }
        public int selectionAnchorPosition { get => m_SelectAnchor; set => m_SelectAnchor = Mathf.Clamp(value, 0, m_Text.Length); }
        public int selectionFocusPosition { get => m_CaretPosition; set => m_CaretPosition = Mathf.Clamp(value, 0, m_Text.Length); }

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
        public LineType lineType { get => m_LineType; set { if (m_LineType == value) return; m_LineType = value; SetToCustomIfContentTypeIsNot(ContentType.Standard, ContentType.Autocorrected); } }
        public InputType inputType { get => m_InputType; set { if (m_InputType == value) return; m_InputType = value; SetToCustom(); } }
        public TouchScreenKeyboardType keyboardType { get => m_KeyboardType; set { if (m_KeyboardType == value) return; m_KeyboardType = value; SetToCustom(); } }
        public CharacterValidation characterValidation { get => m_CharacterValidation; set { if (m_CharacterValidation == value) return; m_CharacterValidation = value; SetToCustom(); } }

        /// <summary>Sets the line type, input type, keyboard and validation that the content type stands for.</summary>
        void EnforceContentType()
        {
            switch (m_ContentType)
            {
                case ContentType.Standard: Apply(m_LineType, InputType.Standard, TouchScreenKeyboardType.Default, CharacterValidation.None); return;
                case ContentType.Autocorrected: Apply(m_LineType, InputType.AutoCorrect, TouchScreenKeyboardType.Default, CharacterValidation.None); return;
                case ContentType.IntegerNumber: Apply(LineType.SingleLine, InputType.Standard, TouchScreenKeyboardType.NumberPad, CharacterValidation.Integer); return;
                case ContentType.DecimalNumber: Apply(LineType.SingleLine, InputType.Standard, TouchScreenKeyboardType.NumbersAndPunctuation, CharacterValidation.Decimal); return;
                case ContentType.Alphanumeric: Apply(LineType.SingleLine, InputType.Standard, TouchScreenKeyboardType.ASCIICapable, CharacterValidation.Alphanumeric); return;
                case ContentType.Name: Apply(LineType.SingleLine, InputType.Standard, TouchScreenKeyboardType.Default, CharacterValidation.Name); return;
                case ContentType.EmailAddress: Apply(LineType.SingleLine, InputType.Standard, TouchScreenKeyboardType.EmailAddress, CharacterValidation.EmailAddress); return;
                case ContentType.Password: Apply(LineType.SingleLine, InputType.Password, TouchScreenKeyboardType.Default, CharacterValidation.None); return;
                case ContentType.Pin: Apply(LineType.SingleLine, InputType.Password, TouchScreenKeyboardType.NumberPad, CharacterValidation.Integer); return;
            }
        }

        void Apply(LineType line, InputType input, TouchScreenKeyboardType keyboard, CharacterValidation validation)
        {
            m_LineType = line;
            m_InputType = input;
            m_KeyboardType = keyboard;
            m_CharacterValidation = validation;
            SetText(m_Text, true);
        }

        void SetToCustomIfContentTypeIsNot(params ContentType[] allowedContentTypes)
        {
            if (m_ContentType == ContentType.Custom) return;
            if (Array.IndexOf(allowedContentTypes, m_ContentType) >= 0) return;
            m_ContentType = ContentType.Custom;
        }

        void SetToCustom()
        {
            if (m_ContentType == ContentType.Custom) return;
            m_ContentType = ContentType.Custom;
        }

        static InputValidation.Rule RuleOf(CharacterValidation v) => v switch
        {
            CharacterValidation.Integer => InputValidation.Rule.Integer,
            CharacterValidation.Decimal => InputValidation.Rule.Decimal,
            CharacterValidation.Alphanumeric => InputValidation.Rule.Alphanumeric,
            CharacterValidation.Name => InputValidation.Rule.Name,
            CharacterValidation.EmailAddress => InputValidation.Rule.EmailAddress,
            _ => InputValidation.Rule.None
        };

        protected char Validate(string text, int pos, char ch) => InputValidation.Validate(RuleOf(m_CharacterValidation), text, pos, ch);

        void SetText(string value, bool sendCallback)
        {
            Func<string, int, char, char> validator = null;
            if (m_OnValidateInput != null) validator = (t, i, c) => m_OnValidateInput(t, i, c);
            else if (m_CharacterValidation != CharacterValidation.None) validator = Validate;
            string newText = InputValidation.Process(value, m_LineType == LineType.SingleLine, validator, m_CharacterLimit);
            if (newText == m_Text) return;
            m_Text = newText;
            m_CaretPosition = Mathf.Clamp(m_CaretPosition, 0, m_Text.Length);
            m_SelectAnchor = Mathf.Clamp(m_SelectAnchor, 0, m_Text.Length);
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

        protected virtual void LateUpdate()
        {
            if (m_ShouldActivateNextUpdate)
            {
                m_ShouldActivateNextUpdate = false;
                ActivateInputFieldInternal();
            }
        }

        public void ActivateInputField()
        {
            if (m_TextComponent == null || !IsActive() || !IsInteractable()) return;
            m_ShouldActivateNextUpdate = true;
        }

        void ActivateInputFieldInternal()
        {
            if (EventSystem.current == null) return;
            if (EventSystem.current.currentSelectedGameObject != gameObject) EventSystem.current.SetSelectedGameObject(gameObject);
            m_AllowInput = true;
            wasCanceled = false;
            m_CaretPosition = m_SelectAnchor = m_Text.Length;
        }

        public void DeactivateInputField()
        {
            if (!m_AllowInput) return;
            m_AllowInput = false;
            m_OnDidEndEdit.Invoke(m_Text);
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            ActivateInputField();
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;
            if (!isFocused) m_ShouldActivateNextUpdate = true;
            else m_OnSubmit.Invoke(m_Text);
        }
    }
}
