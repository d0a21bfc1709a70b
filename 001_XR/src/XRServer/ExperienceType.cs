namespace XRServer
{
    /// <summary>
    /// Type of experience.
    /// </summary>
    public enum ExperienceType
    {
        /// <summary>
        /// None is 0, so a default value means no experience type.
        /// </summary>
        None,
        Visualization,
        Snapshots,
        Layout,
        FactoryLayout,
        DesignReview
    }
}
