/*
 * Icon tooltip that is fully visible while hovered and invisible otherwise, set through its canvas
 * group's alpha.
 */
using XR.UI;

namespace XR.ModelSelect
{
    public class ModelButtonIconTooltip : BaseModelButtonIconTooltip
    {
        protected override void UpdateAppearance()
        {
            if (_iconTooltipCanvasGroup != null)
            {
                _iconTooltipCanvasGroup.alpha = _isHovered ? 1.0f : 0.0f;
            }
            base.UpdateAppearance();
        }
        
        protected override void Awake()
        {
            if (_iconTooltipCanvasGroup != null)
            {
                // The tooltip object is switched on once at start, so from then on only the alpha
                // set in UpdateAppearance controls whether it shows. A missing canvas group is
                // skipped.
                _iconTooltipCanvasGroup.gameObject.SetActive(true);
            }
            base.Awake();
        }
    }
}
