/*
 * A singleton panel that replaces any earlier instance when it wakes, initialises itself, and
 * places itself one unit in front of the main camera. It then follows the interaction menu's mode.
 * Only the single-user and multi-user-host layout modes make it available. DestroyPanel drops the
 * mode subscription before the base teardown.
 */
using Solrelia.InteractionMenu;
using UnityEngine;

public class AddComponentPanel : BasePanelBehaviour
{
    public static AddComponentPanel Instance;

    private void Awake()
    {
        if (Instance != null)
        {
            // The old instance's handler is removed before that instance is destroyed, so the
            // manager's event no longer points at a destroyed panel.
            InteractionMenuManager.Instance.MenuModeChanged -= Instance.OnMenuModeChanged;
            Destroy(Instance.gameObject);
        }

        Instance = this;

        InitialisePanel();

        InteractionMenuManager.Instance.SetInteractionMenuMode(InteractionMenuManager.Instance.InteractionMenuMode);
        InteractionMenuManager.Instance.MenuModeChanged += OnMenuModeChanged;
        // The current mode is applied directly, so availability is right from the start rather
        // than after the next mode change.
        OnMenuModeChanged(InteractionMenuManager.Instance.InteractionMenuMode);

        transform.position = (Camera.main.transform.position + Camera.main.transform.forward);
    }

    public override void DestroyPanel()
    {
        InteractionMenuManager.Instance.MenuModeChanged -= OnMenuModeChanged;

        base.DestroyPanel();
    }

    private void OnMenuModeChanged(InteractionMenuMode newMenuMode)
    {
        bool isAvailable = false;

        if (newMenuMode == InteractionMenuMode.SingleUserLayouts || newMenuMode == InteractionMenuMode.MultiUserHostLayouts)
        {
            isAvailable = true;
        }

        SetPanelIsAvailable(isAvailable);
    }
}
