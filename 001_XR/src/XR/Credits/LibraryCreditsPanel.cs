/*
 * Gives each credit entry the panel's world-space vertical bounds when it is created, then checks
 * every entry against them on each scroll change and after the layout rebuilds that follow Show.
 */
using System.Collections;
using XR.Utility;
using UnityEngine;

namespace XR.Credits
{
    public class LibraryCreditsPanel : LibraryCreditsPanelBase
    {
        public void OnScrollViewValueChanged()
        {
            foreach (var credit in _instantiatedCreditDisplays)
            {
                credit.UpdateRenderingStateFromCurrentWorldHeight();
            }
        }

        protected override void PrepareCreditsDisplay(System.Action<LibraryCreditDisplayElement> optionalCreditDisplayAction = null)
        {
            (transform as RectTransform).GetWorldSpaceYPosExtremes(out var minY, out var maxY);

            // The bounds come from the panel's own rect and are captured once, when the entries
            // are built.
            base.PrepareCreditsDisplay((creditDisplay) =>
            {
                creditDisplay.SetScrollViewClipHeights(minY, maxY);
            });
        }

        protected override IEnumerator UpdateInterfaceAfterFrame()
        {
            yield return base.UpdateInterfaceAfterFrame();
            OnScrollViewValueChanged();
        }
    }
}
