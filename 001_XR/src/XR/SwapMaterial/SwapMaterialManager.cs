using System.Globalization;
using UnityEngine;
using XR.General;
using XR.Assembly;
using Solrelia.OpenXR;

namespace XR.SwapMaterial
{
    /**
     * Implementation of the SwapMaterialManagerScript
     * Manages the Material Tool for single user and multi-player experiences
     */
    public class SwapMaterialManager : BaseSwapMaterialManager
    {
        private GazeRayHandler _pointerRayHandler = null;
        private IGazeRay _gazeRayHandler;

        /**
         * Called when a new scene has been loaded (called by reverting scenes or by loading a new
         * MAAP experience), null if swap material has just been toggled on
         */
        public override void CloseSwapUI()
        {
        }


        /// <summary>
        /// Fields are comma separated and the string always ends with a trailing comma, e.g.
        /// "Steel,0.5,0.5,0.5,1,1,0.8,". Floats use the invariant culture, so the decimal
        /// separator is always a point. The material needs _Metallic and
        /// _Glossiness properties.
        /// </summary>
        public string CreateStringFromMaterial(Material material)
        {
            string data = "";

            data += material.name + ",";

            data += material.color.r.ToString(CultureInfo.InvariantCulture) + ",";
            data += material.color.g.ToString(CultureInfo.InvariantCulture) + ",";
            data += material.color.b.ToString(CultureInfo.InvariantCulture) + ",";
            data += material.color.a.ToString(CultureInfo.InvariantCulture) + ",";

            data += material.GetFloat("_Metallic").ToString(CultureInfo.InvariantCulture) + ",";
            data += material.GetFloat("_Glossiness").ToString(CultureInfo.InvariantCulture) + ",";

            return data;
        }

        /**
         * Implementation method that must be defined to update the swap mode of manager
         * which adds the gaze callback if swapping is enabled
         */
        protected override void UpdateSwapMode(bool isSwapping)
        {
            // The gaze callback is only assigned when swapping turns on; turning it off leaves the
            // last assignment in place.
            if (isSwapping)
            {
                ApplicationManager.Instance.OnGazeEnterMeshNode = GazeEnter;
            }

            base.UpdateSwapMode(isSwapping);
        }

        /**
         * The current object being gazed
         */
        protected override GameObject CurrentFocus
        {
            // Reads the pointer ray cached in Start, so this is null before Start has run.
            get { return _pointerRayHandler.FocusedObject; }
        }


        /**
         * Displays the tip next to the pointer
         */
        protected override void ShowTooltip(string tip)
        {
            // Uses the ray from the most recent mesh gaze; before any gaze _gazeRayHandler is
            // null.
            GazeManager.Instance.
                GetCorrectGazeRayTooltipHandler(_gazeRayHandler).
                ShowTooltip(GazeRayTooltipHandler.GazeRayTooltipType.Close, tip, true);
        }

        /**
         * Hides the tooltip next to the pointer
         */
        protected override void HideTooltip()
        {
            // Hides through the application pointer tooltip rather than the ray stored in
            // ShowTooltip, so the two can address different handlers.
            ApplicationManager.Instance.PointerTooltip.HideTooltip(GazeRayTooltipHandler.GazeRayTooltipType.Close);
        }

        /**
         * Called when the user gazes at a mesh node update its material
         */
        private void GazeEnter(MeshNodeViewModel node, IGazeRay gazeRayHandler)
        {
            // The ray is stored before the base call so that any tooltip shown during it targets
            // this ray.
            _gazeRayHandler = gazeRayHandler;

            //updates the mesh node preview sample
            GazeEnter(node);
        }

        /**
         * Called by Unity engine to initialise the SwapMaterialManager
         */
        protected override void Start()
        {
            base.Start();

            // base.Start runs first; the pointer ray is fetched after, so nothing in base.Start
            // can rely on CurrentFocus.
            _pointerRayHandler = GazeManager.Instance.PointerRay;
        }
    }
}
