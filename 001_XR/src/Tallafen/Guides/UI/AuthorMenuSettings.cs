/*
 * Connects a scale slider to the UI scale. Moving the slider resizes the author menu and stores
 * the value in the shared GuidesSettings, and the slider starts at the stored scale. Opening the
 * panel reports it to its handheld menu button.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Tallafen.Guides.UI
{
    public class AuthorMenuSettings : GuidesBasePanel, IHandheldMenuPanel
    {
        [SerializeField] private AuthorMenu _authorMenu;
        [SerializeField] private HandheldMenuPanelButton _panelButton;
        [SerializeField] private Slider _panelScaleSlider;

        public bool IsActive => gameObject.activeSelf;
        public AuthorMenu AuthorMenu => _authorMenu;
        public HandheldMenuPanelButton HandheldMenuPanelButton => _panelButton;

        #region Public Functions
        /// <summary>
        /// Sends the slider value to two places, the author menu scale and the global UI scale, so
        /// they always match.
        /// </summary>
        public void ScaleSliderValueChanged()
        {
            AuthorMenu.SetScale(_panelScaleSlider.value);
            GuidesSettings.Instance.UpdateUIScale(_panelScaleSlider.value);
        }

        public void SetPanelActiveState(bool active)
        {
            if (active)
            {
                ShowPanel();
                HandheldMenuPanelButton.PanelOpened(this);
            }
            else
            {
                ClosePanel();
            }
        }
        #endregion

        /// <summary>
        /// Reads the stored scale so the slider shows the current value the first time the panel is
        /// seen.
        /// </summary>
        private void Start()
        {
            _panelScaleSlider.value = GuidesSettings.Instance.UIScale;
        }
    }
}
