/// <summary>
/// Four fade phases: two in motion and two at rest.
/// </summary>
public enum FadeState
{
    FadingIn,
    FullyVisible,
    FadingOut,
    FullyHidden
}
