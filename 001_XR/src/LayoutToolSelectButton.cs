/*
 * Binds one button in the tool list to a tool and forwards its presses to the ToolSelector that
 * created it, which also switches its selected indicator.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.ProductionLayout;

public class LayoutToolSelectButton : MonoBehaviour
{
    [SerializeField] private Image _iconImage;
    [SerializeField] private TextMeshProUGUI _nameText;

    [SerializeField] private GameObject _selectedIndicator;

    private ToolSelector _toolSelector;
    private LayoutTool _linkedTool;

    /// <summary>
    /// A null tool marks the "No Tool" button; its icon and name are set separately by the caller
    /// through SetVisualElements.
    /// </summary>
    public void SetLinkedTool(ToolSelector toolSelector, LayoutTool tool)
    {
        _toolSelector = toolSelector;
        _linkedTool = tool;

        if (tool != null)
        {
            SetVisualElements(tool.IconSprite, tool.Name);
        }
    }

    public void SetVisualElements(Sprite icon, string name)
    {
        _iconImage.sprite = icon;
        _nameText.text = name;
    }

    public void OnToolSelectButtonPressed()
    {
        _toolSelector.ToolSelectButtonPressed(_linkedTool);
    }

    public void SetButtonSelectedState(bool isSelected)
    {
        _selectedIndicator.SetActive(isSelected);
    }
}
