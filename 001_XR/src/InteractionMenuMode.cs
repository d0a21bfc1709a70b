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

    // Read by older panels and handlers; MultiUserHostLayoutsLocked is set by LayoutBehaviour.
    MultiUserHostLayoutsLocked,
    MultiUserHostLayouts3DView,
    MultiUserHostLayouts3DEdit,
    MultiUserOperatorView,
    MultiUserSupervisorView,
    Menu,
    ProductStructure,
    ProductionLayout,
    Collaboration,
    BroadcastCollaboration,
    PreTourMenu,
    InTourMenu,
    Pointer,
    COMPOUND,
    PLANT,
    INTEGRATED,
}
