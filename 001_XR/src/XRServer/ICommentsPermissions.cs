namespace XRServer
{
    /// <summary>
    /// Comment object permissions interface, relates to the Experience Manifest
    /// </summary>
    public interface ICommentsPermissions
    {
        /// <summary>
        /// Applies the permission level read from the experience manifest.
        /// </summary>
        void SetCommentsPermissions(CommentsPermissions permissions);
    }
}
