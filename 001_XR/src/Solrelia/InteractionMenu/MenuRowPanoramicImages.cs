using Solrelia.Minimap;
using UnityEngine;

namespace Solrelia.InteractionMenu
{
    /// <summary>
    /// Row of the panoramic images experience: the minimap of the panorama points and the way back
    /// to choosing another panorama. Added to the top of the menu by InteractionMenuPanoramicManager
    /// and shown only in the PanoramicImages mode.
    /// </summary>
    public class MenuRowPanoramicImages : InteractionMenuRow
    {
        #region Editor-Defined Fields
        [Header("Panoramic Images Specific Fields")]
        [SerializeField] private InteractionMenuToggle _minimapToggle = null;
        [SerializeField] private InteractionMenuButton _choosePanoramaButton = null;
        #endregion Editor-Defined Fields

        #region Public Accessors
        public static MenuRowPanoramicImages Instance { get; private set; }
        #endregion Public Accessors

        #region Initialisation
        public override void Initialise()
        {
            if (!_hasInitialised)
            {
                base.Initialise();

                if (Instance == null)
                {
                    Instance = this;
                }
            }
        }
        #endregion Initialisation

        #region Methods
        /// <summary>
        /// Shown only for panoramic images. In kiosk mode the user stays in the panoramas, so the
        /// way back to choosing one is hidden.
        /// </summary>
        protected override void OnMenuModeChanged(InteractionMenuMode newMenuMode)
        {
            SetRowActiveState(newMenuMode == InteractionMenuMode.PanoramicImages);

            if (newMenuMode == InteractionMenuMode.PanoramicImages)
            {
                _choosePanoramaButton.SetSelectableActiveState(!ApplicationManager.Instance.IsInPanoramicKioskMode);
            }

            base.OnMenuModeChanged(newMenuMode);
        }

        public void OnMinimapToggleValueChanged(bool isOn)
        {
            if (MinimapManager.Instance != null && MinimapManager.Instance.MinimapPanel != null)
            {
                MinimapManager.Instance.MinimapPanel.SetPanelIsShowing(isOn);
            }
        }

        public void OnChoosePanoramaPressed()
        {
            // The minimap belongs to the panorama being left, so it is closed first.
            _minimapToggle.SetToggleState(false);
            ApplicationManager.Instance.ShowModelSelection();
        }

        public override void RemoveRow(bool destroyRow = true)
        {
            if (Instance == this)
            {
                Instance = null;
            }

            base.RemoveRow(destroyRow);
        }
        #endregion Methods
    }
}
