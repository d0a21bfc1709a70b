/*
 * Holds the process-wide unit that RulerDisplayManager formats distances in.
 */
namespace XR.Measurement
{
    public static class MeasurementConfiguration
    {
        public static MeasurementUnitType DimensionUnits { get; set; }
    }
}
