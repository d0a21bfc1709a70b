/*
 * Pen tool that gives its renderer a private copy of a colour material at a set slot, so tool
 * colour changes tint only this pen. During first initialisation it also picks its equip offset by
 * device platform. The colour handler calls Initialise first, so a colour event that arrives
 * before setup still finds the copy.
 */
using UnityEngine;
using XR.General;

namespace XR.ProductionLayout
{
    public class Pen : LayoutTool
    {
        [Header("Pen Specific Fields")]
        [SerializeField]
        private Material _penColorTemplateMaterial;
        [SerializeField]
        private Renderer _penTool;
        /// <summary>
        /// Slot in the renderer's materials array that shows the colour; it must be below the
        /// array's length.
        /// </summary>
        [SerializeField]
        private int _colorIndicatorMaterialIndex = 1;

        /// <summary>
        /// Vive and HTC Focus 3 share an offset with no x shift; the other three controller offsets
        /// are equal.
        /// </summary>
        private readonly Vector3 OCULUS_OFFSET = new Vector3(0.035f, -0.01f, 0.09f);
        private readonly Vector3 VIVE_OFFSET = new Vector3(0f, -0.01f, 0.09f);
        private readonly Vector3 INDEX_OFFSET = new Vector3(0.035f, -0.01f, 0.09f);
        private readonly Vector3 WINDOWSMR_OFFSET = new Vector3(0.035f, -0.01f, 0.09f);
        private readonly Vector3 ROTATION_OFFSET = Vector3.zero;

        private Material _penColorInstanceMaterial;

        public override void SetToolActiveState(bool active)
        {
            base.SetToolActiveState(active);
        }

        public override void Initialise()
        {
            if (!_hasInitialised)
            {
                base.Initialise();

                _penColorInstanceMaterial = Instantiate(_penColorTemplateMaterial);
                _penColorInstanceMaterial.name = "PenColor-Instance";
                // Renderer.materials hands back an array, so the changed array is assigned back
                // for the swap to take effect.
                Material[] mats = _penTool.materials;
                mats[_colorIndicatorMaterialIndex] = _penColorInstanceMaterial;
                _penTool.materials = mats;

                // HoloLens, HoloLens 2, Magic Leap and any unlisted platform keep zero offsets,
                // which are used only when the grip-locator placement can't run.
                switch (BaseDeviceManager.Instance.CurrentDevicePlatform)
                {
                    case XRServer.DevicePlatform.HoloLens:
                        break;
                    case XRServer.DevicePlatform.HoloLens2:
                        break;
                    case XRServer.DevicePlatform.MagicLeap:
                        break;
                    case XRServer.DevicePlatform.Oculus:
                        SetValues(OCULUS_OFFSET, ROTATION_OFFSET);
                        break;
                    case XRServer.DevicePlatform.Vive:
                        SetValues(VIVE_OFFSET, ROTATION_OFFSET);
                        break;
                    case XRServer.DevicePlatform.Index:
                        SetValues(INDEX_OFFSET, ROTATION_OFFSET);
                        break;
                    case XRServer.DevicePlatform.WindowsMR:
                        SetValues(WINDOWSMR_OFFSET, ROTATION_OFFSET);
                        break;
                    case XRServer.DevicePlatform.HTCFocus3:
                        SetValues(VIVE_OFFSET, ROTATION_OFFSET);
                        break;
                }
            }
        }

        protected override void OnToolColorChanged(Color newToolColor)
        {
            Initialise();
            _penColorInstanceMaterial.color = newToolColor;
        }
    }
}
