/*
 * Pairs one menu button with one panel, found through IHandheldMenuPanel on _panelObject. A click
 * toggles the panel. An opening panel reports back through PanelOpened so the author menu can
 * handle selection across buttons, and without a menu the button selects itself. Selection changes
 * only the background colour.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Tallafen.Guides.UI
{
    /// <summary>
    /// A button of the author's handheld menu that opens and closes one panel.
    /// </summary>
    public class HandheldMenuPanelButton : MonoBehaviour
    {
        [Tooltip("Must hold a component that implements IHandheldMenuPanel")]
        [SerializeField] private GameObject _panelObject;
        [SerializeField] private Button _button;
        [SerializeField] private Image _background;
        [SerializeField] private Color _selectedColor = Color.cyan;
        [SerializeField] private Color _defaultColor = Color.white;

        private IHandheldMenuPanel _panel;

        /// <summary>
        /// Looked up on first use and cached. A null result is not cached, so the lookup runs again
        /// on the next access.
        /// </summary>
        public IHandheldMenuPanel Panel => _panel ?? (_panel = _panelObject != null ? _panelObject.GetComponent<IHandheldMenuPanel>() : null);
        public bool IsSelected { get; private set; }

        /// <summary>
        /// Called by the panel when it opens: the menu closes the others.
        /// </summary>
        public void PanelOpened(IHandheldMenuPanel panel)
        {
            // The panel that reported opening replaces the cached one.
            _panel = panel;
            // The panel's own AuthorMenu wins, and the singleton is the fallback.
            var menu = panel.AuthorMenu != null ? panel.AuthorMenu : AuthorMenu.Instance;
            if (menu != null)
            {
                menu.PanelOpened(this);
            }
            else
            {
                SetSelected(true);
            }
        }

        public void ClosePanel()
        {
            // Closing leaves the selection as it is.
            if (Panel != null && Panel.IsActive)
            {
                Panel.SetPanelActiveState(false);
            }
        }

        public void SetSelected(bool selected)
        {
            IsSelected = selected;
            if (_background != null)
            {
                _background.color = selected ? _selectedColor : _defaultColor;
            }
        }

        private void OnClicked()
        {
            if (Panel == null)
            {
                return;
            }
            // Only closing deselects here. Opening leaves selection to PanelOpened.
            bool open = !Panel.IsActive;
            Panel.SetPanelActiveState(open);
            if (!open)
            {
                SetSelected(false);
            }
        }

        private void Awake()
        {
            if (_button == null) _button = GetComponent<Button>();
            if (_button != null) _button.onClick.AddListener(OnClicked);
        }
    }
}
