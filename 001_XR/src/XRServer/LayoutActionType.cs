namespace XRServer
{
    /// <summary>
    /// The action type that layout actions are sent under: the number of NetworkedActionType.Layout.
    /// </summary>
    public enum LayoutActionType
    {
        ProductionAction = (int)NetworkedActionType.Layout
    }
}
