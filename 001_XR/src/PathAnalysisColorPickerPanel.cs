using Solrelia.PathAnalysis.UI;
using UnityEngine;
using XR.Utility;

public class PathAnalysisColorPickerPanel : MonoBehaviour
{
    [SerializeField] private ColorPicker _colorPicker;

    private Color _startingColor;
    private PathAnalysisDetailsRow _currentDetailsRow;

    /// <summary>
    /// Shows the color picker, assigning the color starting color
    /// </summary>
    /// <param name="startingColor">What color the color picker shows as soon as it is opened</param>
    /// <param name="pathAnalysisDetailsRow">The path analysis details row which requested the color picker</param>
    public void ShowPanel(Color startingColor, PathAnalysisDetailsRow pathAnalysisDetailsRow)
    {
        _currentDetailsRow = pathAnalysisDetailsRow;
        _startingColor = startingColor;
        gameObject.SetActive(true);
        _colorPicker.AssignColor(startingColor);
        // Each picker change recolours the row's path while the panel is open. Confirm or cancel
        // must follow every ShowPanel to remove this listener, or listeners pile up.
        _colorPicker.onValueChanged.AddListener(_currentDetailsRow.UpdatePathDisplayColor);
    }

    public void OnConfirmColorPickerButtonPressed()
    {
        // The stored colour is always fully opaque.
        Color col = _colorPicker.CurrentColor.ModifyAlpha(1);

        // Only overview rows store the colour, as an RGBA string. Other rows keep only the live
        // preview.
        if (_currentDetailsRow is PathOverviewObjectDetailsRow)
        {
            (_currentDetailsRow as PathOverviewObjectDetailsRow).LinkedPathDisplay.PathToDisplay.Color = col.ToRGBAString();
        }

        _colorPicker.onValueChanged.RemoveListener(_currentDetailsRow.UpdatePathDisplayColor);
        gameObject.SetActive(false);
    }

    public void OnCancelColorPickerButtonPressed()
    {
        // Returns the picker to its opening colour. Nothing is stored on cancel.
        _colorPicker.AssignColor(_startingColor);
        _colorPicker.onValueChanged.RemoveListener(_currentDetailsRow.UpdatePathDisplayColor);
        gameObject.SetActive(false);
    }
}
