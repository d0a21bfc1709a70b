/*
 * Shows a tooltip with a name and description against a RectTransform, or hides it.
 */
using UnityEngine;

public interface ITooltipManager
{
    void HideTooltip();
    void ShowTooltip(string name, string description, RectTransform targetRect);
}
