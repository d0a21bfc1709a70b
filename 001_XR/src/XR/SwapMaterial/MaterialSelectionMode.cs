namespace XR.SwapMaterial
{
    /// <summary>
    /// Determines if changes will be on a specific Mesh (component) or defaults or all siblings of the panel entity
    /// Note: Some methods invoke as a true / false boolean, which is a C# "direct cast". True = Default, False = Selected for minimum legacy code refactoring
    /// </summary>
    public enum MaterialSelectionMode
    {
        /// <summary>
        /// Components are grouped,  materials to go on only selected components
        /// </summary>
        Selected = 0,
        /// <summary>
        /// Similar to Selected but used to change the defaults
        /// </summary>
        Default = 1,
        /// <summary>
        /// Materials to go on all other assembles in the node's category
        /// </summary>
        Siblings = 2
    }
}
