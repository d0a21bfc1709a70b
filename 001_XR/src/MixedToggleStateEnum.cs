/// <summary>
/// A three-way toggle state with Mixed between Off and On, numbered 0 to 2.
/// </summary>
public enum MixedToggleStateEnum
{
    Off,
    Mixed,
    On
}
