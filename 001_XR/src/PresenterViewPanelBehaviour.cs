/*
 * A panel set up by an explicit Initialise call, which does nothing after the first time. On setup
 * it becomes Instance, subscribes to menu mode changes, applies the current mode, and starts
 * hidden. The three multi-user host modes make it available; any other mode leaves availability as
 * it was.
 */
using Solrelia.InteractionMenu;
using UnityEngine;

public class PresenterViewPanelBehaviour : BasePanelBehaviour
{
    private bool _hasInitialised;

    public static PresenterViewPanelBehaviour Instance;

    public void Initialise()
    {
        if (!_hasInitialised)
        {
            Instance = this;

            InitialisePanel();

            InteractionMenuManager.Instance.MenuModeChanged += OnMenuModeChanged;
            OnMenuModeChanged(InteractionMenuManager.Instance.InteractionMenuMode);

            SetPanelIsShowing(false);

            _hasInitialised = true;
        }
    }

    private void OnMenuModeChanged(InteractionMenuMode newMenuMode)
    {
        if (newMenuMode == InteractionMenuMode.MultiUserHostLayouts ||
            newMenuMode == InteractionMenuMode.MultiUserHostLayouts3DView ||
            newMenuMode == InteractionMenuMode.MultiUserHostLayouts3DEdit)
        {
            SetPanelIsAvailable(true);
        }
    }

    public override void DestroyPanel()
    {
        InteractionMenuManager.Instance.MenuModeChanged -= OnMenuModeChanged;

        base.DestroyPanel();
    }
}
