using System.Collections.Generic;
using UnityEngine;

namespace Solrelia.InteractionMenu
{
    /// <summary>
    /// Holds the panels an experience adds beside the Interaction Menu and shows at most one of
    /// them at a time; showing a panel hides the one shown before. The Interaction Menu moves and
    /// hides this object with the menu.
    /// </summary>
    public class SinglePanelManager : MonoBehaviour
    {
        [Tooltip("Parent the added panels are placed under; this object when empty")]
        [SerializeField] private Transform _panelContainer = null;

        private readonly List<GameObject> _panels = new List<GameObject>();
        private GameObject _currentPanel;

        private Transform PanelContainer => _panelContainer != null ? _panelContainer : transform;

        /// <summary>
        /// Places the panel under this manager. A panel that arrives shown becomes the shown panel,
        /// hiding any other. Adding a panel twice does nothing more.
        /// </summary>
        public void AddPanel(GameObject panel)
        {
            if (panel == null)
            {
                return;
            }

            RemoveDestroyedPanels();

            if (!_panels.Contains(panel))
            {
                _panels.Add(panel);
                panel.transform.SetParent(PanelContainer, false);
            }

            if (panel.activeSelf)
            {
                ShowPanel(panel);
            }
        }

        /// <summary>
        /// Shows the panel and hides every other one. A panel not added yet is added first.
        /// </summary>
        public void ShowPanel(GameObject panel)
        {
            if (panel == null)
            {
                return;
            }

            if (!_panels.Contains(panel))
            {
                _panels.Add(panel);
                panel.transform.SetParent(PanelContainer, false);
            }

            RemoveDestroyedPanels();

            foreach (GameObject other in _panels)
            {
                if (other != panel && other.activeSelf)
                {
                    other.SetActive(false);
                }
            }

            panel.SetActive(true);
            _currentPanel = panel;
        }

        /// <summary>
        /// Hides the panel if this manager holds it.
        /// </summary>
        public void HidePanel(GameObject panel)
        {
            if (panel == null || !_panels.Contains(panel))
            {
                return;
            }

            panel.SetActive(false);

            if (_currentPanel == panel)
            {
                _currentPanel = null;
            }
        }

        /// <summary>
        /// Forgets the panel; the panel itself is left to its owner. Unknown panels are ignored.
        /// </summary>
        public void RemovePanel(GameObject panel)
        {
            if (panel == null)
            {
                return;
            }

            _panels.Remove(panel);

            if (_currentPanel == panel)
            {
                _currentPanel = null;
            }
        }

        public bool HasPanel(GameObject panel)
        {
            return panel != null && _panels.Contains(panel);
        }

        /// <summary>
        /// Panels destroyed by their owners without being removed compare equal to null and are
        /// dropped.
        /// </summary>
        private void RemoveDestroyedPanels()
        {
            _panels.RemoveAll(p => p == null);
        }
    }
}
