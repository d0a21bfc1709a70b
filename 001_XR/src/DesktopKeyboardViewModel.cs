/*
 * Holds keyboard-wide shift and caps lock state. Each toggle flips its flag and pushes the new
 * value to every listed key. Instance is assigned in Start, not Awake.
 */
using System.Collections.Generic;
using UnityEngine;

public class DesktopKeyboardViewModel : MonoBehaviour
{
    public static DesktopKeyboardViewModel Instance;

    [SerializeField] private List<CharacterKeyViewModel> _characterKeys = new List<CharacterKeyViewModel>();

    private bool _shift;
    private bool _caps;

    /// <summary>
    /// Setting Shift stores the flag without updating any key.
    /// </summary>
    public bool Shift { get => _shift; set => _shift = value; }

    public void ToggleShift()
    {
        _shift = !_shift;
        foreach (CharacterKeyViewModel key in _characterKeys)
        {
            key.ToggleShift(_shift);
        }
    }

    public void ToggleCaps()
    {
        _caps = !_caps;
        foreach (CharacterKeyViewModel key in _characterKeys)
        {
            key.ToggleCaps(_caps);
        }
    }

    private void Start()
    {
        Instance = this;    
    }
}
