namespace XRServer
{
    /// <summary>
    /// Headwear shouldn't be active simultaneously
    /// </summary>
    public enum AvatarHeadwear
    {
        /// <summary>
        /// CapWithHair is its own member, since only one headwear value is held.
        /// </summary>
        None,
        Hair, 
        Cap,
        CapWithHair
    }
}
