/*
 * Measurement units; no explicit values, so Millimeters is 0 and the default.
 */
namespace XR.Measurement
{
    public enum MeasurementUnitType
    {
        Millimeters,
        Inches
    }
}
