namespace XR.MetaData
{
    /// <summary>
    /// Categorical visibility states storage
    /// </summary>
    public enum CategoryVisibilityState
    {
        /// <summary>
        /// Mixed reports a category whose members are partly visible and partly hidden.
        /// </summary>
        AllOn = 0,
        AllOff = 1,
        Mixed = 2
    }
}
