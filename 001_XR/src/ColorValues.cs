/// <summary>
/// Submission to list the HSV and RGBA values in a list
/// </summary>
public enum ColorValues
{
    /// <summary>
    /// Explicit values 0 to 6 allow each member to act as an index, with RGBA at 0 to 3 and HSV at
    /// 4 to 6.
    /// </summary>
    R = 0,
    G = 1,
    B = 2,
    A = 3,
    Hue = 4,
    Saturation = 5,
    Value = 6
}
