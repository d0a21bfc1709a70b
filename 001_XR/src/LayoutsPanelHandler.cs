using Solrelia;
using UnityEngine;

/// <summary>
/// Attached to the "LayoutsPanel" within ModelReadMessages.
/// Summons Interaction Menu when the layout panel becomes enabled while the InteractionMenu is hidden or fading out.
/// </summary>
public class LayoutsPanelHandler : MonoBehaviour
{
    /// <summary>
    /// Handler for the layouts panel being shown. It calls SetMenuActive(true), which moves the
    /// menu in front of the user and fades it in.
    /// </summary>
    public void OnLayoutsMessagingPanelShow()
    {
        // summon interaction menu if layouts panel is enabled while the menu is hidden / is in the process of fading out / or fully hidden
        // (other cases are model selection while the menu is already showing, and auto summons on quiz complete when the menu is already summoned)
        FadeState interactionMenuFadeState = InteractionMenuManager.Instance.CurrentFadeState;
        // A menu that is fully visible or fading in is left as it is, so it is not moved again. A
        // menu fading out is brought back.
        if (interactionMenuFadeState == FadeState.FullyHidden || interactionMenuFadeState == FadeState.FadingOut)
        {
            Debug.LogWarning("Layout Messaging panel Enabled while Interaction Menu is hidden, summoning now");
            InteractionMenuManager.Instance.SetMenuActive(true);
        }
    }
}
