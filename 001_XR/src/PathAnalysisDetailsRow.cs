/*
 * Keeps one row's show/hide state and its path color swatch. The show/hide button flips a
 * visibility flag and swaps the button sprite to match. The color button opens the shared color
 * picker with the swatch's current color and passes this row along.
 */
using Solrelia.PathAnalysis;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// An object that controls the loading and display of a PathAnalysisDefinition instance within a definitions details list.
/// </summary>
public class PathAnalysisDetailsRow : MonoBehaviour
{
    [SerializeField] private Image _pathColorButtonImage = null;
    [SerializeField] private Image _pathVisualsButtonImage = null;
    [SerializeField] private Sprite _pathVisualsOffSprite = null;
    [SerializeField] private Sprite _pathVisualsOnSprite = null;

    /// <summary>
    /// Starts true so a new row shows its content; ResetUIState restores both this flag and the on
    /// sprite together so they stay in step.
    /// </summary>
    private bool _linkedContentCurrentlyVisible = true;

    public bool LinkedContentCurrentlyVisible => _linkedContentCurrentlyVisible;

    public void ResetUIState()
    {
        _linkedContentCurrentlyVisible = true;
        _pathVisualsButtonImage.sprite = _pathVisualsOnSprite;
    }

    /// <summary>
    /// Virtual so a subclass can let this flip the flag first, then apply the new value to its own
    /// path visuals.
    /// </summary>
    public virtual void OnShowHidePathDisplayButtonPressed()
    {
        _linkedContentCurrentlyVisible = !_linkedContentCurrentlyVisible;
        _pathVisualsButtonImage.sprite = _linkedContentCurrentlyVisible ? _pathVisualsOnSprite : _pathVisualsOffSprite;
    }

    public void OnPathColorButtonPressed()
    {
        PathAnalysisManager.Instance.Panel.ColorPickerPanel.ShowPanel(_pathColorButtonImage.color, this);
    }

    public virtual void UpdatePathDisplayColor(Color color)
    {
        _pathColorButtonImage.color = color;
    }
}
