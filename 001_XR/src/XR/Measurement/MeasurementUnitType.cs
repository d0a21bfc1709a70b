namespace XR.Measurement
{
    public enum MeasurementUnitType
    {
        /// <summary>
        /// Implicit values: Millimetres is 0 and the default for an unset field.
        /// </summary>
        Millimetres,
        Inches
    }
}
