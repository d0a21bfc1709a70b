/*
 * Tabbed side-bar panel titled "Actions": showing or hiding it toggles its GameObject, and it
 * keeps the tab it was assigned.
 */
using UnityEngine;
namespace  Tallafen.Guides.UI {
    public class MainSideBarPanel : MonoBehaviour, ITabbedPanel {
        public string PanelName { get { return "Actions"; } }
        public void SetPanelActiveState(bool active) {
            gameObject.SetActive(active);
        }
        public void SetRespectiveTab(PanelTab tab) {
            RespectiveTab = tab;
        }
        public PanelTab RespectiveTab { get; private set; }
    }
}
