namespace XRServer
{
    /// <summary>
    /// Eyewear should not be active simultaneously.
    /// </summary>
    public enum AvatarEyewear
    {
        /// <summary>
        /// A single value is held, so only one eyewear can be chosen at a time.
        /// </summary>
        None,
        Glasses,
        HMD
    }
}
