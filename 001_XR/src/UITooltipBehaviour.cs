/*
 * Shows a tooltip through the tooltip manager while the pointer is over this UI element, with
 * optional haptic and audio feedback on entry. The element passes itself to the manager, which can
 * read its name, description and rect. Pointer exit hides the tooltip. Disabling the element hides
 * it only if this element is the one currently shown.
 */
using Solrelia.InteractionMenu;
using Solrelia.OpenXR;
using UnityEngine;
using UnityEngine.EventSystems;

public class UITooltipBehaviour : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [Header("Tooltip")]
    [SerializeField] private string _tooltipName = string.Empty;
    [SerializeField, TextArea(3, 15)] private string _tooltipDescription = string.Empty;

    [SerializeField] private RectTransform _thisRect;
    [SerializeField] private bool _onHoverFeedback = true;
    [SerializeField] private int _fontSize;

    public string Name { get => _tooltipName; set => _tooltipName = value; }
    public string Description { get => _tooltipDescription; set => _tooltipDescription = value; }
    public RectTransform Rect { get => _thisRect; }

    public bool TooltipMatchesZRotation { get; set; }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (_onHoverFeedback)
        {
            GestureManager.Instance.HapticFeedback(GestureManager.HapticEvent.PointerEnter, eventData);
            AudioFeedbackManager.Instance.GazeOver(transform.position);
        }
        
        // Both branches pass the value of _fontSize, because the first is taken only when it is 0.
        if (_fontSize == 0)
        {
            TooltipManager.Instance.ShowTooltip(this, 0);
        }
        else
        {
            TooltipManager.Instance.ShowTooltip(this, _fontSize);
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        TooltipManager.Instance.HideTooltip();
    }

    private void OnDisable()
    {
        // The null check covers the element being disabled after the tooltip manager is gone.
        if (TooltipManager.Instance != null)
        {
            if (TooltipManager.Instance.CurrentTooltipBehaviour == this)
            {
                TooltipManager.Instance.HideTooltip();
            }
        }
    }
}
