/// <summary>
/// Kinds of minimap markers; Undefined comes last, so it is 5, not 0.
/// </summary>
public enum MinimapElementType
{
    Player,
    CollaborationHost,
    CollaborationUser,
    Pin,
    Waypoint,
    Undefined
}
