/// <summary>
/// Picks head or feet as the point that IPlayerManager.GetPosition returns.
/// </summary>
public enum PlayerPositioningType
{
    HeadPosition,
    FeetPosition,
}
