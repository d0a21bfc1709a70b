namespace XR.ProductionLayout
{
    /// <summary>
    /// The step size chosen for incremental moves. Small, Medium and Large index the preset step
    /// sizes; the two custom settings come after them and take the step from the slider or from
    /// the text field.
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
