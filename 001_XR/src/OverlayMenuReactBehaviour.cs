using UnityEngine;

/// <summary>
/// Contains essential overlay menu reference and standard behaviour for reacting to changes in overlay menu state
/// </summary>
public class OverlayMenuReactBehaviour : MonoBehaviour
{
    private enum OverlayMenuReactType { MatchActiveState, InvertActiveState }

    [SerializeField]
    private OverlayMenuReactType _reaction = OverlayMenuReactType.InvertActiveState;    // Desired behaviour of this object in reaction to changes in overlay menu state

    private OverlayMenuManager _overlayMenuManager;

    #region Monobehaviours
    /// <summary>
    /// The manager must exist before this Awake; if it is missing, nothing is subscribed and this
    /// object never reacts to the menu.
    /// </summary>
    void Awake()
    {
        _overlayMenuManager = OverlayMenuManager.Instance;

        if (_overlayMenuManager != null)
        {
            _overlayMenuManager.OverlayMenuActiveStateChanged += OnOverlayMenuActiveStateChanged;
        }
    }

    void OnDestroy()
    {
        if (_overlayMenuManager != null)
        {
            _overlayMenuManager.OverlayMenuActiveStateChanged -= OnOverlayMenuActiveStateChanged;
	    }
    }
    #endregion // Monobehaviours

    private void OnOverlayMenuActiveStateChanged(bool overlayMenuActive)
    {
        switch (_reaction)
        {
            case OverlayMenuReactType.MatchActiveState:
                gameObject.SetActive(overlayMenuActive);
                break;
            // The default reaction: this object hides while the overlay menu is open and shows
            // while it is closed.
            case OverlayMenuReactType.InvertActiveState:
                gameObject.SetActive(!overlayMenuActive);
                break;
        }
    }
}
