using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// View model responsible for the Summon Menu buttons that exist within the Pointer controller tutoral panel
/// these buttons allow for the activation and de-activation of the summon menu toggle located on the menu
/// panel
/// </summary>
public class SummonMenuButtonViewModel : MonoBehaviour
{
    [SerializeField]
    private GameObject _summonMenuToggleContainer = default;

    [SerializeField]
    private Toggle _summonMenuToggle = default;

    /// <summary>
    /// Determine the visibility of the summon menu buttons
    /// </summary>
    /// <param name="visible">Whether or not the visibility of the buttons should be set to visible or hidden</param>
    public void SetButtonVisibility(bool visible)
    {
        _summonMenuToggleContainer.SetActive(visible);
        // The toggle is synced to the live menu state without firing its change event, so showing
        // the buttons never summons or hides the menu.
        _summonMenuToggle.SetIsOnWithoutNotify(InteractionMenuManager.Instance.InteractionMenuActive);
    }

    /// <summary>
    /// Method for handling changes to the summon toggle on the pointer controller panel
    /// when the toggle value changes, the Menu Controller tutorial summon toggle will
    /// also change and show the summon menu or put the central interaction behind the user
    /// </summary>
    /// <param name="isOn">Whether or not the toggle is on</param>
    public void OnSummonMenuToggleValueChanged(bool isOn)
    {
        // The menu state is set before summoning so the summon acts on an active menu.
        InteractionMenuManager.Instance.SetInteractionMenuActiveState(isOn);

        if (isOn)
        {
            InteractionMenuManager.Instance.SummonMenuInFrontOfUser();
        }

        // Other summon toggles are updated through the canvas manager; they must use the no-notify
        // setter, or this handler would fire again.
        ControllerCanvasManager.Instance.SetSummonMenuButtonsToggleState(isOn);
    }

    /// <summary>
    /// Set the state of the toggle without triggering it to activate its toggle behaviour / sub behaviours
    /// </summary>
    /// <param name="isOn">Whether or not the toggle is on</param>
    public void SetToggleState(bool isOn)
    {
        // Used when another panel drives the state, so this toggle's handler does not run again.
        _summonMenuToggle.SetIsOnWithoutNotify(isOn);
    }
}
