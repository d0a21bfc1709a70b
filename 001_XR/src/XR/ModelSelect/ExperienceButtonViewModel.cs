/*
 * Model-select experience button that, while interactable, gives haptic feedback and shows its
 * tooltip anchored to its own rect when the pointer enters.
 */
using Solrelia.InteractionMenu;
using Solrelia.OpenXR;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using XR.External;

namespace XR.ModelSelect
{
    public class ExperienceButtonViewModel : BaseExperienceButtonViewModelBase
    {
        RectTransform _thisRect;

        public override void OnPointerEnter(PointerEventData eventData)
        {
            if (_button.interactable)
            {
                GestureManager.Instance.HapticFeedback(GestureManager.HapticEvent.PointerEnter, eventData);
                _tooltipManager.ShowTooltip(_tipText, "", _thisRect);
            }
        }

        void Start()
        {
           // Always takes the shared tooltip manager, and caches its own rect for anchoring the
           // tooltip.
           _tooltipManager = TooltipManager.Instance;
           _thisRect       = GetComponent<RectTransform>();
        }
    }
}
