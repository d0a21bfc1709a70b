namespace XRServer
{
    /// <summary>
    /// The kinds of networked action. The number is the action type sent as the first argument of
    /// every NetworkedBehaviourManager RPC, so the values must stay as they are.
    /// </summary>
    public enum NetworkedActionType
    {
        Layout = 2,
        Snapshot = 3,
        Animation = 4,
        Measurement = 5,
        HideShow = 6,
        Manipulation = 7,
        SwapMaterial = 8,
        Waypoints = 9,
        SwapComponent = 10,
        ProductStructure = 11,
        Undo = 50
    }
}
