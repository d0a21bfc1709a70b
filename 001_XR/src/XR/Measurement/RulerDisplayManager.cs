/*
 * A scene-wide singleton that formats ruler distances. It divides a metre value by a global scale,
 * converts it to the unit set in MeasurementConfiguration, prints a fixed number of decimals and
 * strips trailing zeros. It also exposes label heights and a delete-mode flag.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace XR.Measurement
{
    public class RulerDisplayManager : MonoBehaviour
    {
        public static RulerDisplayManager Instance { get; private set; }

        [SerializeField, Range(0, 6)]
        private int m_decimalPlaces = 3;

        [SerializeField]
        private float m_labelAboveNodeHeight = 0.075f;

        [SerializeField]
        private float _lineHeight = 0.01f;

        private float _scale = 1f;

        public float LabelAboveNodeHeight => m_labelAboveNodeHeight;

        public float LabelHeight => _lineHeight;

        public bool IsDeleteMode { get; set; }

        public void SetGlobalScale(float scale)
        {
            // A zero or negative scale falls back to 1, which keeps the division below finite.
            _scale = scale > 0f ? scale : 1f;
        }

        public string GetDistanceString(float value)
        {
            float conversionFactor = 1f;
            string unitIdentifier = "m";

            switch (MeasurementConfiguration.DimensionUnits)
            {
                case MeasurementUnitType.Millimeters:
                    conversionFactor = 1000f;
                    unitIdentifier = "mm";
                    break;
                case MeasurementUnitType.Inches:
                    conversionFactor = 1f / 0.0254f;
                    unitIdentifier = "in";
                    break;
            }

            // With 3 decimals, millimetres and scale 1, the value 1.5 becomes 1500 and prints as
            // 1500.000, which the trimming turns into 1500mm; 0.0254 in inches gives 1in.
            float convertedValue = (value / _scale) * conversionFactor;
            string distance = string.Format(new NumberFormatInfo { NumberDecimalDigits = m_decimalPlaces }, "{0:F}", convertedValue);

            // Trimming runs only when a decimal point exists, so with zero decimals 1500 keeps its
            // zeros.
            if (distance.Contains("."))
            {
                distance = distance.TrimEnd('0');
                distance = distance.TrimEnd('.');
            }

            return distance + unitIdentifier;
        }

        #region Unity event

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        #endregion
    }
}
