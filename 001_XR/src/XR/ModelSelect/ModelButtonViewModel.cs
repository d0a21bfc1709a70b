/*
 * Model button that gives haptic feedback and shows its tooltip when the pointer enters. This
 * happens only while the button is interactable.
 */
using Solrelia.InteractionMenu;
using Solrelia.OpenXR;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using XR.External;

namespace XR.ModelSelect
{
    public class ModelButtonViewModel : BaseModelButtonViewModelBase, IPointerEnterHandler, IEventSystemHandler
    {
        RectTransform _thisRect;

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (_button.interactable)
            {
                GestureManager.Instance.HapticFeedback(GestureManager.HapticEvent.PointerEnter, eventData);
                // The tooltip is anchored to this button's own rect, which Start caches.
                _tooltipManager.ShowTooltip(_tipText, "", _thisRect);
            }
        }

        void Start()
        {
            // Keeps a tooltip manager the base class has already assigned, and falls back to the
            // shared instance only when none is set.
            if (_tooltipManager == null)
            {
                _tooltipManager = TooltipManager.Instance;
            }
            _thisRect = GetComponent<RectTransform>();
        }
    }
}
