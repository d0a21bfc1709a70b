/// <summary>
/// A world scene runs either for a single user or in collaboration.
/// </summary>
public enum WorldSceneMode
{
    SingleUser,
    Collaboration
}
