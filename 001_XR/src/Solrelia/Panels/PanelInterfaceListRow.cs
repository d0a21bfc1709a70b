/*
 * Shows one row in the panel list for a linked panel, with its name, icon, close button and
 * show/hide sprite, and forwards row clicks to that panel. PanelsManagerInterface links itself
 * first, because SetLinkedPanel reads the show and hide sprites from it. It then links a panel and
 * subscribes the row to that panel's title bar lock event. UnlinkPanel removes that subscription
 * and hides the row. A lock change re-parents the panel and keeps both lock toggles in agreement.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Solrelia.Panels
{
    public class PanelInterfaceListRow : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _panelNameText;
        [SerializeField] private Image _panelIconImage;

        [SerializeField] private Button _closeButton;
        [SerializeField] private Toggle _pinStateToggle;
        [SerializeField] private Image _showHideStateButtonImage;

        [SerializeField] private Sprite _defaultPanelIconSprite;

        private PanelsManagerInterface _panelsManagerInterface;
        private BasePanelBehaviour _linkedPanel;

        public void LinkPanelsManagerInterface(PanelsManagerInterface panelsManagerInterface) => _panelsManagerInterface = panelsManagerInterface;

        /// <summary>
        /// Link a specific Panel in order to chance visual feedback
        /// </summary>
        public void SetLinkedPanel(BasePanelBehaviour panelToLink)
        {
            _linkedPanel = panelToLink;
            // The link is two-way: the panel keeps a reference back to this row.
            panelToLink.LinkedInterfaceListRow = this;

            _panelNameText.text = _linkedPanel.DisplayName;

            _panelIconImage.sprite = _linkedPanel.DisplayIcon != null ? _linkedPanel.DisplayIcon : _defaultPanelIconSprite;

            _closeButton.gameObject.SetActive(_linkedPanel.CloseButtonActive);

            _showHideStateButtonImage.sprite = _linkedPanel.IsShowing ? _panelsManagerInterface.PanelHiddenIcon : _panelsManagerInterface.PanelShowingIcon;

            gameObject.SetActive(true);

            // This runs after the row was activated, so a temporarily blocked panel ends with its
            // row hidden again.
            UpdateTemporaryBlockState();
        }

        /// <summary>
        /// Unlink the current Panel
        /// </summary>
        public void UnlinkPanel()
        {
            if (_linkedPanel != null)
            {
                // Pairs with the subscription made in PanelsManagerInterface.UpdateInterface;
                // without it a reused row would keep receiving lock events from panels it no
                // longer shows.
                _linkedPanel.PanelTitleBar.PanelLockStateToggleChanged -= OnLockStateToggleValueChanged;
            }
            
            _linkedPanel = null;
            _panelNameText.text = "No Panel Linked";
            _panelIconImage.sprite = _defaultPanelIconSprite;
            gameObject.SetActive(false);
        }

        private void UpdateTemporaryBlockState()
        {
            gameObject.SetActive(!_linkedPanel.IsTempBlocked);
        }

        public void OnRowButtonPressed() => SetPanelIsShowingIfAvailable();

        public void OnClosePanelButtonPressed()
        {
            _linkedPanel.ClosePanel();
        }

        public void OnMinimiseMaximiseToggleValueChanged()
        {
            SetPanelIsShowingIfAvailable();
        }

        #region LockState
        public void OnLockStateToggleValueChanged(bool isLocked)
        {
            // The world position is saved and written back after re-parenting so the panel stays
            // where it was, whichever parent it lands under.
            Vector3 pos = _linkedPanel.transform.position;

            if (isLocked)
            {
                _linkedPanel.transform.SetParent(InteractionMenuManager.Instance.transform.parent, true);
            }
            else
            {
                _linkedPanel.transform.SetParent(PanelTransformManager.Instance.PanelsContainer, true);
            }

            _linkedPanel.transform.position = pos;

            // A locked panel stops turning toward the camera.
            _linkedPanel.CameraFacingBillboard.enabled = !isLocked;

            _pinStateToggle.isOn = isLocked;
            _linkedPanel.PanelTitleBar.LockToggle.isOn = isLocked;
        }
        #endregion

        private void SetPanelIsShowingIfAvailable()
        {
            // Panels that are not available ignore both the row button and the show/hide toggle.
            if (_linkedPanel.IsAvailable)
            {
                _linkedPanel.SetPanelIsShowing(!_linkedPanel.IsShowing);
            }
        }
    }
}
