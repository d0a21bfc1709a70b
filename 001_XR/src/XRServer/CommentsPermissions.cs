namespace XRServer
{
    /// <summary>
    /// Comment object permission settings, referenced in the Experience Manifiest parser
    /// </summary>
    public enum CommentsPermissions
    {
        /// <summary>
        /// None is 0, so by default no comment permission is given.
        /// </summary>
        None,
        Write,
        Edit
    }
}
