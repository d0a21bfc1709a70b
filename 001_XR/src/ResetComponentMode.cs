/// <summary>
/// Chooses whether a reset restores orientation, position or both.
/// </summary>
public enum ResetComponentMode
{
    ResetOrientation,
    ResetPosition,
    ResetOrientationAndPosition
}
