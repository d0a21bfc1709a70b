namespace XRServer
{
    /// <summary>
    /// How a user's laser pointer is drawn for the other users. NotSet is 0, so a pointer whose
    /// state was never chosen reads as NotSet.
    /// </summary>
    public enum LaserVisualState
    {
        NotSet,
        FullLaser,
        ConstrainedLaser,
        PartialLaser,
        NoLaser,
        FullGaze
    }
}
