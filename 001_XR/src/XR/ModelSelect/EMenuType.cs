namespace XR.ModelSelect
{
    /// <summary>
    /// Categorical distictions of menu type for convenience in swapping out or handling state and content properly
    /// </summary>
    public enum EMenuType
    {
        /// <summary>
        /// None is 2, not 0, so a default-initialised field reads as Main rather than None.
        /// </summary>
        Main = 0,
        Layout = 1,
        None = 2
    }

}
