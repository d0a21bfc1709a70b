namespace XR.SwapMaterial
{
    /// <summary>
    /// The different modes for the custom material panel. Can be for changing a Custom Material only or for changing or creating a Custom Material
    /// </summary>
    public enum CustomMaterialPanelMode
    {
        /// <summary>
        /// Implicit values: None is last, so it is 2, not 0.
        /// </summary>
        CustomMaterial,
        CreateMaterial,

        None
    }
}
