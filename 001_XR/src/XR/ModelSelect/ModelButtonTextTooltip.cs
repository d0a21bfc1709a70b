/*
 * Tooltip that shows a capped count with a short text beside it and an expanded label with the
 * noun, plural when needed. It rebuilds its layout straight after each change so the button
 * resizes to the new text.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace XR.ModelSelect
{
    public class ModelButtonTextTooltip : ModelButtonIconTooltip
    {
        [SerializeField]
        TextMeshProUGUI _baseText;
        [SerializeField]
        TextMeshProUGUI _expandedText;

        string _baseString = "";
        string _expandedString = "";
        RectTransform _thisRect;

        protected override void UpdateAppearance()
        {
            base.UpdateAppearance();

            if (_thisRect == null)
            {
                _thisRect = GetComponent<RectTransform>();
            }
            
            // The text length changes the button's width, so the layout is rebuilt now instead of
            // at the next layout pass.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_thisRect);
            _thisRect.ForceUpdateRectTransforms();
        }

        public void SetCountText(int count, string text, int limit = 99)
        {
            // Counts above the limit are capped and marked with "+". With limit 99 and text
            // "file", 150 gives "99+" and "99+ files", 1 gives "1 file" and 0 gives "0 files".
            int limitedCount = (count > limit) ? limit : count;
            _baseString = string.Format("{0}{1}", limitedCount, (count == limitedCount) ? "" : "+");
            _expandedString = string.Format("{0} {1}{2}", _baseString, text, (limitedCount == 1) ? "" : "s");

            _baseText.text = _baseString;
            _expandedText.text = _expandedString;

            UpdateAppearance();
        }
    }
}
