/// <summary>
/// None leaves the menu mode in force, and the other members replace it for a dedicated setup flow.
/// </summary>
public enum InteractionMenuOverrideState
{
    None,
    LayoutComponentManipulationAnalysis,
    ComponentAnimationSetup,
    // Other names for the states above: PhysicalGraphAnalysis is read by BasePanelBehaviour,
    // FullClose and PartialClose by PathAnalysisPanel.
    PhysicalGraphAnalysis = ComponentAnimationSetup,
    FullClose = LayoutComponentManipulationAnalysis,
    PartialClose = ComponentAnimationSetup
}
