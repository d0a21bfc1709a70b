namespace XR.SwapMaterial
{
    /// <summary>
    /// The different properties of a Material which are changeable (colour, metallic and smoothness)
    /// </summary>
    public enum MaterialPropertyType
    {
        /// <summary>
        /// One member per colour channel, so each channel can be edited on its own.
        /// </summary>
        ColourR,
        ColourG,
        ColourB,
        ColourA,
        Metallic,
        Smoothness
    }
}
