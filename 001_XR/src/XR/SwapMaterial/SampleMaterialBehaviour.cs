/*
 * A material sample that, when gazed at, plays gaze-over audio at its position and shows its
 * material's name on the Far tooltip of that gaze ray, then hides the tooltip on exit.
 */
using UnityEngine;
using XR.General;
using Solrelia.OpenXR;

namespace XR.SwapMaterial
{
    public class SampleMaterialBehaviour : BaseSampleMaterialBehaviour, IGazeEnterExitHandler
    {
        public void OnGazeEnter(IGazeRay gazeRayHandler)
        {
            // Runs before _renderer is read below.
            Initialize();
            AudioFeedbackManager.Instance.GazeOver(transform.position);

            var toolTipHandler = GazeManager.Instance.GetCorrectGazeRayTooltipHandler(gazeRayHandler);


            if (string.IsNullOrEmpty(_renderer.sharedMaterial.name))
            {
                toolTipHandler.ShowTooltip(GazeRayTooltipHandler.GazeRayTooltipType.Far, "Unnamed Material", true);
            }
            else
            {
                toolTipHandler.ShowTooltip(GazeRayTooltipHandler.GazeRayTooltipType.Far, _renderer.sharedMaterial.name, true);
            }
        }

        public void OnGazeExit(IGazeRay gazeRayHandler)
        {
            var toolTipHandler = GazeManager.Instance.GetCorrectGazeRayTooltipHandler(gazeRayHandler);
            toolTipHandler.HideTooltip(GazeRayTooltipHandler.GazeRayTooltipType.Far);
        }

        public string GetName()
        {
            // Returns the GameObject's name, not the material's name.
            return name;
        }
    }
}
