/*
 * Eraser tool that, once initialised, stores its equip offset and the gaze manager's pointer ray.
 * Each time it is activated it starts a per-frame loop that draws its line from the ray's origin
 * to the ray's position.
 */
using System.Collections;
using UnityEngine;

namespace XR.ProductionLayout
{
    public class Eraser : LayoutTool
    {
        [Header("Eraser Specific Fields")]
        [SerializeField]
        private LineRenderer _lineRenderer;
        private readonly Vector3 POSITION_OFFSET = new Vector3(0.035f, -0.01f, 0.09f);
        private readonly Vector3 ROTATION_OFFSET = Vector3.zero;

        private GazeRayHandler _pointerRayHandler;

        public override void SetToolActiveState(bool active)
        {
            base.SetToolActiveState(active);
            if (active)
                StartCoroutine(ShowIndicator());
        }

        /// <summary>
        /// The body runs once before the check, then once each frame while the tool object is
        /// active; the first frame after deactivation ends the loop.
        /// </summary>
        private IEnumerator ShowIndicator()
        {
            do
            {
                _lineRenderer.SetPosition(0, _pointerRayHandler.Origin);
                _lineRenderer.SetPosition(1, _pointerRayHandler.Position);
                yield return null;
            } while (ToolObject.activeSelf);
        }

        public override void Initialise()
        {
            if (!_hasInitialised)
            {
                base.Initialise();
                SetValues(POSITION_OFFSET, ROTATION_OFFSET);
                _pointerRayHandler = Solrelia.OpenXR.GazeManager.Instance.PointerRay;
            }
        }
    }
}
