/*
 * Routes a UI element's tooltip to the gaze ray that raised the pointer event. Its _text is shown
 * or hidden as a Close-type tooltip on that ray's handler.
 */
using Solrelia.OpenXR;
using UnityEngine;
using UnityEngine.EventSystems;
using XR.General;

namespace XR.ProductionLayout
{
    public class TextTipBehaviour : BaseTextTipBehaviour
    {
        public override void ShowTip(PointerEventData eventData)
        {
            ShowTip(GazeManager.Instance.GetGazeRayForPointerEventData(eventData));
        }

        public override void HideTip(PointerEventData eventData)
        {
            HideTip(GazeManager.Instance.GetGazeRayForPointerEventData(eventData));
        }
        
        /// <summary>
        /// These overloads can also be called directly when the ray is already known.
        /// </summary>
        public void ShowTip(IGazeRay gazeRay)
        {
            GazeManager.Instance.GetCorrectGazeRayTooltipHandler(gazeRay).ShowTooltip(GazeRayTooltipHandler.GazeRayTooltipType.Close, _text.text, true);
        }

        public void HideTip(IGazeRay gazeRay)
        {
            GazeManager.Instance.GetCorrectGazeRayTooltipHandler(gazeRay).HideTooltip(GazeRayTooltipHandler.GazeRayTooltipType.Close);
        }
    }
}
