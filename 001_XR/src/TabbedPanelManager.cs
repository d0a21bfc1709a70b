/*
 * Shows one panel of a tabbed group at a time. Start collects the child tabs and their panels. A
 * tab selection then recolours every tab, switches on only the matching panel and sets the header
 * to that panel's name.
 */
using TMPro;
using UnityEngine;

public class TabbedPanelManager : MonoBehaviour
{

    [SerializeField]
    private PanelTab _defaultTabToShowOnStart;
    [SerializeField]
    private TextMeshProUGUI _header;

    protected ITabbedPanel[] _panels;
    protected PanelTab[] _tabs;
    protected PanelTab _activeTab;

    public void ShowActiveTab()
    {
        if (_activeTab != null)
        {
            _activeTab.SelectTab();
        }
    }

    public virtual void TabSelected(PanelTab selectedTab, ITabbedPanel panelToSwitchOn)
    {
        foreach (PanelTab currTab in _tabs)
        {
            currTab.TabSelected(selectedTab);
        }
        SwitchOnPanel(panelToSwitchOn);
    }

    public void SwitchOnPanel(ITabbedPanel panelToSwitchOn)
    {
        for (int i = 0; i < _panels.Length; i++)
        {
            // This is a reference comparison, so only the panel instance passed in is switched on
            // and all the others are switched off.
            _panels[i].SetPanelActiveState(object.ReferenceEquals(panelToSwitchOn, _panels[i]));
        }

        _activeTab = panelToSwitchOn.RespectiveTab;
        _header.text = panelToSwitchOn.PanelName;
    }

    // Start is called before the first frame update
    void Start()
    {
        _tabs = this.GetComponentsInChildren<PanelTab>();
        // _panels[i] is the panel of _tabs[i]. GetComponentsInChildren skips inactive tabs, so
        // their panels are not managed.
        _panels = new ITabbedPanel[_tabs.Length];
        for (int i = 0; i < _panels.Length; i++)
        {
            _panels[i] = _tabs[i].PanelRepresented;
        }
        _defaultTabToShowOnStart.SelectTab();
    }

}
