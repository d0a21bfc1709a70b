namespace XR.ProductionLayout
{
    /// <summary>
    /// The chosen incremental move step. Small, Medium and Large index the preset step table, so
    /// they come first and in that order; the custom steps come after them.
    /// </summary>
    public enum MaxIncrementType
    {
        Small = 0,
        Medium = 1,
        Large = 2,
        CustomMaxSelect = 3,
        CustomTextField = 4
    }
}
