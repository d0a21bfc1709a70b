/// <summary>
/// Sets whether the touchpad is split horizontally or used as one area.
/// </summary>
public enum TouchpadSplit
{
    Horizontal,
    Full
}
