/// <summary>
/// Members are grouped by session kind: single-user, then multi-user host, client and connecting
/// states.
/// </summary>
public enum InteractionMenuMode
{
    NoInteraction,

    SelectModel,

    SingleUserVisualisation,
    SingleUserExperience,
    SingleUserLayouts,
    SingleUserGuides,

    MultiUserHost,
    MultiUserHostLayouts,
    MultiUserClient,
    MultiUserConnecting,

    PanoramicImages,

    // Other names for the modes above, each read in one file: PresenterViewPanelBehaviour,
    // PathAnalysisManager, ProductStructurePanel, ChecklistsPanel, ControllerTooltipsManager,
    // CommentsPanel; MultiUserHostLayoutsLocked is set by LayoutBehaviour for a locked layout.
    MultiUserHostLayoutsLocked = MultiUserClient,
    MultiUserHostLayouts3DView = MultiUserClient,
    MultiUserHostLayouts3DEdit = MultiUserHost,
    MultiUserOperatorView = MultiUserClient,
    MultiUserSupervisorView = MultiUserHostLayouts,
    Menu = SingleUserVisualisation,
    ProductStructure = SingleUserExperience,
    ProductionLayout = SingleUserLayouts,
    Collaboration = MultiUserHost,
    BroadcastCollaboration = MultiUserHostLayouts,
    PreTourMenu = MultiUserHostLayouts,
    InTourMenu = MultiUserClient,
    Pointer = NoInteraction,
    COMPOUND = MultiUserHost,
    PLANT = MultiUserHostLayouts,
    INTEGRATED = MultiUserClient,
}
