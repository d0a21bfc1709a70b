/// <summary>
/// Gives tooltip placements around a controller, and two controller roles, pointer and menu.
/// </summary>
public enum ControllerTooltipOrientation
{
    Above,
    Below,
    Left,
    Right
}

public enum ControllerType
{
    Pointer,
    Menu
}
