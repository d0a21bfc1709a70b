/// <summary>
/// Control kinds for quick selection, with None as the zero default.
/// </summary>
public enum QuickSelectableType
{
    None,
    Button,
    Toggle,
    ExclusiveToggle
}
