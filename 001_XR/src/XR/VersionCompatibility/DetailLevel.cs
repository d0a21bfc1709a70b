namespace XR.VersionCompatibility
{
    /// <summary>
    /// Describes levels of specificity for version compatibility code so that we can ignore different parts of versions as appropriate
    /// i.e. We can ignore revision number changes, or release name changes (for example, changing the "VR / SuperConcrete" part of version numbers etc.)
    /// </summary>
    public enum DetailLevel
    {
        /// <summary>
        /// Levels go from the narrowest part of a version to the broadest.
        /// </summary>
        Revision,
        Release,
        Year
    }
}
