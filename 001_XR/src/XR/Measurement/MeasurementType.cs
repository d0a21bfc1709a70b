namespace XR.Measurement
{
    /// <summary>
    /// Object read by measure ruler setup methods to determine action
    /// </summary>
    public enum MeasurementType
    {
        /// <summary>
        /// Implicit values start at zero, so inserting a member shifts every later value.
        /// </summary>
        None,
        PointToPoint,
        Offset,
        Floor,
        Position,
        Surface
    }
}
