/*
 * Drives one on-screen keyboard key from its child text components. A key with one text flips that
 * text's case for shift and caps lock. A key with two texts swaps the first text between its main
 * and shifted labels. A press sends the shown label to the desktop manager and, if shift was on,
 * turns shift off again.
 */
using TMPro;
using UnityEngine;

public class CharacterKeyViewModel : MonoBehaviour
{
    private TextMeshProUGUI _currentKey;
    private TextMeshProUGUI[] _texts;
    private string _mainKey;
    private string _shiftKey;
    private bool _shift;

    void Start()
    {
        _texts = GetComponentsInChildren<TextMeshProUGUI>();
        // The first child text is always the one shown and sent, so Start throws if the key has no
        // text children.
        _currentKey = _texts[0];
        if (_texts.Length > 1)
        {
            _mainKey = _texts[0].text;
            _shiftKey = _texts[1].text;
        }
    }

    public void ToggleShift(bool shift)
    {
        _shift = shift;
        if (_texts.Length == 1)
        {
            _currentKey.text = shift ? _currentKey.text.ToUpper() : _currentKey.text.ToLower();
        }
        else
        {
            _currentKey.text = shift ? _shiftKey : _mainKey;
        }
    }

    public void ToggleCaps(bool capsLock)
    {
        if (_texts.Length == 1)
        {
            _currentKey.text = capsLock ? _currentKey.text.ToUpper() : _currentKey.text.ToLower();
        }
    }

    public void SimulatePress()
    {
        VdmDesktopManager.Instance.SimulateKeyPress(_currentKey.text);
        if (_shift)
        {
            ToggleShift(false);
            // The keyboard flips its own shift flag and pushes it to every key, so this clears
            // shift across the whole keyboard only while that flag is still on.
            DesktopKeyboardViewModel.Instance.ToggleShift();
        }
    }
}
