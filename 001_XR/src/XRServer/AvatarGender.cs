namespace XRServer
{
    /// <summary>
    /// Used to retrieve prefab if required. Never used in Ninja Renderer 3.
    /// </summary>
    public enum AvatarGender
    {
        /// <summary>
        /// Neutral is 0, so it is the default.
        /// </summary>
        Neutral,
        Male,
        Female
    }
}
