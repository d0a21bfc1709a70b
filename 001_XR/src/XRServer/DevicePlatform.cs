namespace XRServer
{
    /// <summary>
    /// The device platform on which a client display is running. Enumeration allows for platform-specific access.
    /// </summary>
    public enum DevicePlatform
    {
        /// <summary>
        /// None is 0 and marks an unknown platform; new platforms should go at the end to keep
        /// existing values.
        /// </summary>
        None,
        Desktop,
        Vive,
        Oculus,
        WindowsMR,
        Index,
        HoloLens,
        HoloLens2,
        MagicLeap,
        HTCFocus3
    }
}
