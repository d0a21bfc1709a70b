using Solrelia.Checklists;
using XR;
using XR.External;
using UnityEngine;

/// <summary>
/// This panel displays checklist controls/information
/// </summary>
public class ChecklistsPanel : BasePanelBehaviour
{
    /// <summary>
    /// This manager is accessed when the content is opened via this panel
    /// </summary>
    private ChecklistsManager _checklistsManager;

    /// <summary>
    /// This flag assists in preventing a panel from being initialised multiple times
    /// </summary>
    private bool _hasInitialised = false;

    /// <summary>
    /// This method initialises this checklists panel so that it is updated via the onModeChanged event
    /// </summary>
    public void Initialise(ChecklistsManager checklistsManager)
    {
        // Without this guard a second call would subscribe OnMenuModeChanged again, and it would
        // run twice per mode change.
        if (_hasInitialised)
            return;

        base.InitialisePanel();

        _checklistsManager = checklistsManager;

        // DestroyPanel removes this handler again.
        InteractionMenuManager.Instance.MenuModeChanged += OnMenuModeChanged;

        //Call OnModeChanged to preemtively update this panel
        OnMenuModeChanged(InteractionMenuManager.Instance.InteractionMenuMode);

        _hasInitialised = true;
    }

    /// <summary>
    /// This method handles destruction of this panel
    /// </summary>
    public override void DestroyPanel()
    {
        InteractionMenuManager.Instance.MenuModeChanged -= OnMenuModeChanged;
        base.DestroyPanel();
    }

    /// <summary>
    /// This method deals with this panel's availability in relation to the interaction menu
    /// </summary>
    private void OnMenuModeChanged(InteractionMenuMode newMenuMode)
    {
        //Default false
        bool panelCanBeAvailable = false;

        //Check if the newMenuMode is in either 7 (PreTourMenu) or 8 (InTourMenu) AND
        //the EnableChecklists boolean in the preference manager is set true
        //Checklists are able to be shown only at these times
        if ((newMenuMode == InteractionMenuMode.PreTourMenu || newMenuMode == InteractionMenuMode.InTourMenu) && PreferenceManager.Instance.EnableChecklists)
        {
            // Both conditions are needed: a tour menu mode and checklists enabled in preferences.
            panelCanBeAvailable = true;
        }

        SetPanelIsAvailable(panelCanBeAvailable);
    }

    /// <summary>
    /// This method is overriden here to provide the checklists manager with
    /// information about the mode
    /// </summary>
    /// <param name="enabled"></param>
    public override void SetPanelIsShowing(bool enabled)
    {
        base.SetPanelIsShowing(enabled);

        if (_checklistsManager != null)
        {
            // _checklistsManager is null before Initialise, in which case only the base panel
            // state changes.
            _checklistsManager.SetModeActiveState(enabled);
        }
    }
}
