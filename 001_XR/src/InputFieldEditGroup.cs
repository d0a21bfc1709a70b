/*
 * Lets a text value be shown read-only or edited in place by swapping between a display group and
 * an edit group. Starting an edit copies the displayed text into the input field and remembers it.
 * Accepting copies the field back and raises ValueEditAccepted, while discarding restores the
 * remembered text.
 */
using TMPro;
using UnityEngine;
using System;
using XR.Keyboard;
using System.Collections;
using UnityEngine.UI;

public class InputFieldEditGroup : MonoBehaviour
{
    [Header("Display Group")]
    [SerializeField]
    private TextMeshProUGUI _displayText;
    [SerializeField]
    private GameObject _textDisplayGroup;
    [SerializeField]
    private Button _editTextButton;

    [Header("Edit Group")]

    [SerializeField]
    private GameObject _editTextGroup;
    [SerializeField]
    private InputFieldSelectBehaviour _editTextInputField;

    public Action<string> ValueEditAccepted;

    private string _textBeforeEdit;

    private bool _currentlyEditingText;

    private bool _canEdit;

    public bool CanEdit
    {
        get => _canEdit;
        // Turning editing off mid-edit discards the pending change rather than leaving the edit
        // group open.
        set
        {
            _canEdit = value;

            _editTextButton.gameObject.SetActive(_canEdit);

            if(_currentlyEditingText && !_canEdit)
            {
                OnDiscardEditButtonPressed();
            }
        }
    }

    public string Text
    {
        get
        {
            return _displayText.text;
        }
        // Setting text during an edit first cancels that edit, so a later discard cannot overwrite
        // the new value with the old remembered text.
        set
        {
            if (_currentlyEditingText)
            {
                OnDiscardEditButtonPressed();
            }

            _displayText.text = value;
        }
    }

    public string TextBeforeEdit
    {
        get
        {
            return _textBeforeEdit;
        }
    }

    public void OnEditTextButtonPressed()
    {
        _textBeforeEdit = _displayText.text;
        _editTextInputField.InputField.text = _displayText.text;
        // The selection waits for the end of the frame, so it runs after
        // SetEditingTextInterfaceState below has hidden the keyboard and activated the edit group.
        StartCoroutine(SelectInputFieldAfterFrame(_editTextInputField));

        SetEditingTextInterfaceState(true);
    }

    IEnumerator SelectInputFieldAfterFrame(InputFieldSelectBehaviour inputField)
    {
        yield return new WaitForEndOfFrame();
        inputField.OnPointerClick(null);
    }

    public void SetInputFieldToDisplayText()
    {
        _editTextInputField.InputField.text = _displayText.text;
    }

    public void OnAcceptEditButtonPressed()
    {
        string newValue = _editTextInputField.InputField.text;
        _displayText.text = newValue;
        SetEditingTextInterfaceState(false);

        if(ValueEditAccepted != null)
        {
            ValueEditAccepted(newValue);
        }
    }

    public void OnDiscardEditButtonPressed()
    {
        // _textBeforeEdit is null until the first edit starts, so a discard before then leaves the
        // displayed text unchanged.
        if (_textBeforeEdit != null)
        {
            _displayText.text = _textBeforeEdit;
        }
        SetInputFieldToDisplayText();
        SetEditingTextInterfaceState(false);
    }

    private void SetEditingTextInterfaceState(bool isEditing)
    {
        _currentlyEditingText = isEditing;

        _textDisplayGroup.SetActive(!isEditing);
        _editTextGroup.SetActive(isEditing);

        _editTextInputField.HideKeyboard();
    }

}
