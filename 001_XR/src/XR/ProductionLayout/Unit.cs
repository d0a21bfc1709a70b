namespace XR.ProductionLayout
{
    /// <summary>
    /// Length unit of the incremental move steps. The values match MeasurementUnitType, whose
    /// setting they are compared with as numbers.
    /// </summary>
    public enum Unit
    {
        Millimeters = 0,
        Inches = 1
    }
}
