/*
 * Shows and hides the reset control's tooltip on the gaze ray that raised the pointer event. Each
 * call looks up that ray's tooltip handler and uses the Close tooltip type.
 */
using UnityEngine;
using Solrelia.OpenXR;
using UnityEngine.EventSystems;

namespace XR.SwapMaterial
{
    public class ResetMaterialBehaviour : BaseResetMaterialBehaviour
    {
        protected override void ShowTooltip(PointerEventData eventData, string tip)
        {
            var gazeRay = GazeManager.Instance.GetGazeRayForPointerEventData(eventData);

            GazeManager.Instance.GetCorrectGazeRayTooltipHandler(gazeRay).
                 ShowTooltip(GazeRayTooltipHandler.GazeRayTooltipType.Close, tip, true);

        }

        protected override void HideTooltip(PointerEventData eventData)
        {
            var gazeRay = GazeManager.Instance.GetGazeRayForPointerEventData(eventData);

            GazeManager.Instance.GetCorrectGazeRayTooltipHandler(gazeRay).
                HideTooltip(GazeRayTooltipHandler.GazeRayTooltipType.Close);
        }
    }
}
