namespace XR.Measurement
{
    /// <summary>
    /// Mode storage for representing the currently-selected type of measurement operation.
    /// </summary>
    public enum MeasurementMode 
    {
        /// <summary>
        /// Explicit values keep the modes stable if they are stored or sent as integers.
        /// </summary>
        CreateNode = 0,
        ModifyNode = 1,
        DeleteNode = 2
    }
}
