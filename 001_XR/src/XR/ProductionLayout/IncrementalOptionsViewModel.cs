/*
 * Holds the increment step chosen in the incremental-move options panel and converts it to metres
 * for the layout. The preset buttons, the slider and the custom text field each set
 * _incrementSetting and switch the layout into increment mode. IncrementValue then reads either a
 * preset from _values or the stored slider or text value. Preset labels and the text value follow
 * the current measurement units and are refreshed each time the panel is enabled.
 */
using TMPro;
using Solrelia.InteractionMenu;
using UnityEngine;
using UnityEngine.UI;
using XR.Measurement;

namespace XR.ProductionLayout
{
    public class IncrementalOptionsViewModel : MonoBehaviour
    {
        [SerializeField] private TMP_Text smallLabel;
        [SerializeField] private TMP_Text mediumLabel;
        [SerializeField] private TMP_Text largeLabel;
        [SerializeField] private TMP_InputField _customInputField;
        [SerializeField] private TMP_Text _customValueLabel;

        [SerializeField] private Toggle mediumToggle;
        [SerializeField] private Toggle customToggle;
        [SerializeField] private Toggle _customTextToggle;

        [SerializeField] private TMP_Text _incrementalMoveValueText;
        [SerializeField] private Slider _incrementalMoveSlider;

        [SerializeField] private LayoutBehaviour layoutBehaviour;
        [SerializeField] private InteractionMenuSelectable _incrementalToggle;

        private const float MM_INCH_CONVERSION_VALUE = 25.4f;

        public float IncrementValue
        {
            get
            {
                // Row 0 of _values holds millimetre presets and row 1 inch presets. The factor
                // converts one unit to metres, so Medium in millimetres gives 100 × 0.001 = 0.1 m.
                int index = MeasurementConfiguration.DimensionUnits == MeasurementUnitType.Millimeters ? 0 : 1; //0 = mm, 1 = in
                float metresPerUnit = index == 0 ? 0.001f : 0.0254f;

                // Preset settings are used directly as a column index into _values, so they must
                // stay below CustomMaxSelect and map to columns 0–2.
                if (_incrementSetting < (int) MaxIncrementType.CustomMaxSelect)
                {
                    return _values[index][_incrementSetting] * metresPerUnit;
                }
                else
                {
                    // The slider value is already scaled to whole display units, ×10 in
                    // millimetres. A slider at 5 in millimetres is stored as 50 and returns 0.05
                    // m.
                    return (_incrementSetting == (int) MaxIncrementType.CustomMaxSelect ? _incrementMoveSliderValue : _incrementMoveTextFieldValue) * metresPerUnit;
                }
            }
        }

        private readonly int[][] _values =
        {
            new[] {20, 100, 500},   //mm
            new[] {1, 6, 12}        //in
        };

        private int _incrementSetting;
        private int _incrementMoveSliderValue;
        private float _incrementMoveTextFieldValue;
        /// <summary>
        /// Units index seen at the last enable. It starts at 0, which matches millimetres, so a
        /// panel first enabled in inches converts the text value once.
        /// </summary>
        private int _previousUnits;

        public void SetSmallValue()
        {
            _incrementSetting = (int) MaxIncrementType.Small;
            layoutBehaviour.SetIncrementModeOn();
        }

        public void SetMediumValue()
        {
            _incrementSetting = (int) MaxIncrementType.Medium;
            layoutBehaviour.SetIncrementModeOn();
        }

        public void SetLargeValue()
        {
            _incrementSetting = (int) MaxIncrementType.Large;
            layoutBehaviour.SetIncrementModeOn();
        }

        public void SetCustomValue()
        {
            _incrementSetting = (int) MaxIncrementType.CustomMaxSelect;
            layoutBehaviour.SetIncrementModeOn();
        }

        public void SetCustomValueText()
        {
            _incrementSetting = (int) MaxIncrementType.CustomTextField;
            layoutBehaviour.SetIncrementModeOn();
        }

        public void OnIncrementalMoveSliderValueChanged(float value)
        {
            // Slider steps count as whole units and the fraction is dropped. In millimetres each
            // step is 10 mm, so 7.6 shows as 70mm.
            int displayValue = (int) value;

            if (MeasurementConfiguration.DimensionUnits == MeasurementUnitType.Millimeters)
            {
                displayValue *= 10;
                _incrementalMoveValueText.text = $"{displayValue}mm";
            }
            else
            {
                _incrementalMoveValueText.text = $"{displayValue}\"";
            }

            _incrementMoveSliderValue = displayValue;
        }

        public void OnIncrementalCustomValueChanged(string value)
        {
            // Text that does not parse leaves the previous value and the toggle untouched.
            if (float.TryParse(value, out float floatResult))
            {
                _customTextToggle.isOn = true;
                
                // Bounds match the slider's range in display units, with the maximum ten times
                // larger in millimetres. An out-of-range entry is clamped and written back into
                // the field.
                float maxValue = MeasurementConfiguration.DimensionUnits == MeasurementUnitType.Millimeters ? _incrementalMoveSlider.maxValue * 10.0f : _incrementalMoveSlider.maxValue;
                float minValue = _incrementalMoveSlider.minValue;
                
                if (floatResult > maxValue)
                {
                    floatResult = maxValue;
                    _customInputField.text = floatResult.ToString();
                }
                else if(floatResult < minValue)
                {
                    floatResult = minValue;
                    _customInputField.text = floatResult.ToString();
                }

                _incrementMoveTextFieldValue = floatResult;
            }
        }

        private void Awake()
        {
            _incrementSetting = (int) MaxIncrementType.Medium;
            mediumToggle.isOn = true;
        }

        private void OnEnable()
        {
            int index = MeasurementConfiguration.DimensionUnits == MeasurementUnitType.Millimeters ? 0 : 1; //0 = mm, 1 = in
            string formattedLabel = index == 0 ? "mm" : "\"";

            smallLabel.text = _values[index][0] + formattedLabel;
            mediumLabel.text = _values[index][1] + formattedLabel;
            largeLabel.text = _values[index][2] + formattedLabel;
            _customValueLabel.text = formattedLabel;

            if (_previousUnits != index)
            {
                // Converts the kept custom value into the new units, so 2 inches becomes 50.8 mm.
                // It is then clamped to the slider range for those units.
                _incrementMoveTextFieldValue = index == 0 ? _incrementMoveTextFieldValue * MM_INCH_CONVERSION_VALUE : _incrementMoveTextFieldValue / MM_INCH_CONVERSION_VALUE;
                
                float maxValue = index == 0 ? (int) _incrementalMoveSlider.maxValue * 10 : (int) _incrementalMoveSlider.maxValue;
                _incrementMoveTextFieldValue = Mathf.Clamp(_incrementMoveTextFieldValue, _incrementalMoveSlider.minValue, maxValue);
                
                _customInputField.text = _incrementMoveTextFieldValue.ToString();
                _previousUnits = index;
            }
           
            // The slider value itself is not converted; Refresh only re-reads it and re-labels it
            // in the current units.
            Refresh();

            // The panel's own tooltip is suppressed while it is open and restored in OnDisable.
            _incrementalToggle.HasTooltip = false;
            TooltipManager.Instance.HideTooltip();
        }

        private void OnDisable()
        {
            _incrementalToggle.HasTooltip = true;
        }

        public void Refresh()
        {
            OnIncrementalMoveSliderValueChanged(_incrementalMoveSlider.value);
        }

        /// <summary>
        /// Handles activating ability to slide to valid values on slider release
        /// </summary>
        public void OnIncrementalMoveSliderReleased()
        {
            // Dragging the slider alone does not change the setting. Releasing it selects the
            // slider as the custom increment if that toggle was not already on.
            if (!customToggle.isOn)
            {
                customToggle.isOn = true;
                SetCustomValue();
            }
        }
    }
}
