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
}
