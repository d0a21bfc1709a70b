namespace XR.VersionCompatibility
{
    /// <summary>
    /// Categorical distinctions between software types so that we can check compatibility of version numbering based on the version properties of both the local and server-side software
    /// </summary>
    public enum SoftwareType
    {
        /// <summary>
        /// Representation of TVP proxy-server software for connecting Ninja Renderer to TVP website
        /// </summary>
        TVP,
        /// <summary>
        /// Kept beside TVP so both ends of a connection can be checked for version compatibility.
        /// </summary>
        XRServer //!< Ninja Renderer 3 VR client software
    }
}
