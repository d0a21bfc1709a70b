using UnityEngine;

namespace Tallafen.Guides.UI
{
    /// <summary>
    /// The tabs of the author info panel: the main tab, the ghosts tab (for objects that can have
    /// ghosts) and the groups tab (for assemblies, their nodes and groups).
    /// </summary>
    public class AuthorMenuTabbedPanelManager : TabbedPanelManager
    {
        [SerializeField] private PanelTab _mainTab;
        [SerializeField] private PanelTab _ghostsTab;
        [SerializeField] private PanelTab _groupsTab;

        public void ShowMainPanel()
        {
            if (_mainTab != null) _mainTab.SelectTab();
        }

        public void ShowGhostsPanel()
        {
            if (_ghostsTab != null && _ghostsTab.IsVisible)
            {
                _ghostsTab.SelectTab();
            }
        }

        /// <summary>
        /// Shows only the tabs that apply to the object; when the open tab goes, the main tab
        /// opens.
        /// </summary>
        public void OnNewObjectHighlighted(GuidesObject guidesObject)
        {
            bool ghostsApply = guidesObject != null && guidesObject.IsGhostParent;
            bool groupsApply = guidesObject != null && (guidesObject.IsAssembly || guidesObject.IsAssemblyNode || guidesObject.IsGroup);

            if (_ghostsTab != null) _ghostsTab.SetTabVisible(ghostsApply);
            if (_groupsTab != null) _groupsTab.SetTabVisible(groupsApply);

            if ((_activeTab == _ghostsTab && !ghostsApply) || (_activeTab == _groupsTab && !groupsApply))
            {
                ShowMainPanel();
            }
        }
    }
}
