/*
 * Connects a ColorPicker to the inherited material creation logic: the base pushes colours into
 * the picker, and picker changes flow back through OnColourPickerValueChanged.
 */
using UnityEngine;

namespace XR.SwapMaterial
{
    public class MaterialCreationBehaviour : BaseMaterialCreationBehaviour
    {
        [SerializeField]
        private ColorPicker _colorPicker;

        protected override void SetColourPickerColour(Color colour)
        {
            _colorPicker.CurrentColor = colour;
        }

        protected override void InitializeDefaultProperties()
        {
            base.InitializeDefaultProperties();
            _colorPicker.onValueChanged.AddListener(OnColourPickerValueChanged);
            // Feeds the picker's starting colour through once.
            OnColourPickerValueChanged(_colorPicker.CurrentColor);
        }
    }
}
