/// <summary>
/// None leaves the menu mode in force, and the other members replace it for a dedicated setup flow.
/// </summary>
public enum InteractionMenuOverrideState
{
    None,
    LayoutComponentManipulationAnalysis,
    ComponentAnimationSetup,
    PhysicalGraphAnalysis,
    FullClose,
    PartialClose
}
