using UnityEngine;

/// <summary>
/// A panel stays tied to a single tab and is shown only while that tab is active.
/// </summary>
public interface ITabbedPanel
{
    public PanelTab RespectiveTab { get; } // the tab that is associated with this panel
    public string PanelName { get; } // the name of the panel
    public void SetPanelActiveState(bool active);   // the panel will be activated if its tab is active

    public void SetRespectiveTab(PanelTab tab); // the panel will be associated with a specific tab

}
