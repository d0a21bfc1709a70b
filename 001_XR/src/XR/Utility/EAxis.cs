namespace XR_General
{
    /// <summary>
    /// One of the three model axes a visualisation translate or revolve works along. The value is
    /// sent over the network as a number, so the order must not change.
    /// </summary>
    public enum EAxis
    {
        X,
        Y,
        Z
    }
}
