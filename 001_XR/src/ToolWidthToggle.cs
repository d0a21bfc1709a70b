/*
 * One preset width button: it shows a tool's width at one index, scaled for display, and asks
 * ToolManager to apply that index when pressed.
 */
using TMPro;
using UnityEngine;
using XR.ProductionLayout;

public class ToolWidthToggle: MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI _widthText;
    [SerializeField] private GameObject _toggleOnGraphic;
    
    private int _widthIndex;
    private float _widthValue;

    private ToolManager _toolManager;

    public void Initialise(ToolManager toolManager)
    {
        _toolManager = toolManager;
    }

    /// <summary>
    /// The label is width × displayFactor plus the unit, e.g. 0.005 with 1000 and "mm" gives "5mm";
    /// widthIndex must be within tool.AvailableWidths.
    /// </summary>
    public void SetLinkedTool(LayoutTool tool, int widthIndex, float displayFactor, string unitString)
    {
        _widthIndex = widthIndex;
        _widthValue = tool.AvailableWidths[widthIndex];

        _widthText.text = string.Format("{0}{1}", _widthValue * displayFactor, unitString);
    }

    public void SetIsOnState(bool isOn)
    {
        _toggleOnGraphic.SetActive(isOn);
    }

    public void OnWidthButtonPressed()
    {
        _toolManager.SetCurrentToolWidth(_widthIndex);
        // Only this toggle's graphic is switched on here; the others are not cleared by this
        // method.
        SetIsOnState(true);
    }
}
