namespace XR.Measurement
{
    /// <summary>
    /// Lightweight wrapper of measurement data for transferring a single ruler instance
    /// </summary>
    public struct RulerDataStruct
    {
        /// <summary>
        /// Which ruler kind this is; it decides how many entries pointData holds and what they
        /// mean.
        /// </summary>
        public MeasurementType type; //!< type of ruler instance
        public int instanceId; //!< id of ruler instance
        public bool isClientRuler; //!< flagged as true when owned by a connected client
        /// <summary>
        /// The array length varies with type, so readers must check it rather than assume a fixed
        /// count.
        /// </summary>
        public XRServer.StringVector3Struct[] pointData; //!< Point data associated with instance (Detail is dependant on ruler type)
    }
}
