/// <summary>
/// Lists when grip applies: never, always, or with upper or lower.
/// </summary>
public enum GripOn
{
    Never,
    Always,
    WithUpper,
    WithLower
}
