/// <summary>
/// Names the menu row kinds, with None as the zero default.
/// </summary>
public enum ExclusiveMenuRowType
{
    None,
    Explode,
    Alignment
}
