namespace XR_General
{
    /// <summary>
    /// One of the six directions of a transform's local axes: right (x), left (x_minus), up (y),
    /// down (y_minus), forward (z) and back (z_minus). The named forms are the same values.
    /// </summary>
    public enum EAxisDirection
    {
        x,
        x_minus,
        y,
        y_minus,
        z,
        z_minus,

        RightX = x,
        LeftX = x_minus,
        UpY = y,
        DownY = y_minus,
        ForwardZ = z,
        BackZ = z_minus
    }
}
