/// <summary>
/// Chooses how a toggle shows its state: outline, sprite or string swap, or combinations.
/// </summary>
public enum ToggleType
{
    Outline,
    SpriteSwap,
    StringSwap,
    BothSwap,
    SpriteSwapOutline
}
