/*
 * Camera-system panel for VR that normally turns to face the player through a billboard component.
 * Pinning it stops the turning, and the pin toggle is kept in sync without firing its event. On
 * Start it centres the title backing plate.
 */
using XR.General;
using UnityEngine;
using UnityEngine.UI;

namespace Tallafen.Guides.UI
{
    public class CameraSystemPanelVR : CameraSystemPanel
    {
        [SerializeField] private CameraFacingBillboard _lookAtPlayer;
        [SerializeField] private Toggle _pinPanelToggle;
        [SerializeField] private PanelBackingPlateBehaviour _backingPlate;

        #region Public Functions

        /// <summary>
        /// Pinned means the billboard is off, so the panel stays where it was left.
        /// SetIsOnWithoutNotify changes the toggle without raising onValueChanged, so a toggle
        /// handler cannot loop back into this method.
        /// </summary>
        public void SetPinned(bool isPinned)
        {
            _lookAtPlayer.enabled = !isPinned;
            _pinPanelToggle.SetIsOnWithoutNotify(isPinned);
        }
        #endregion

        #region Monobehaviour Callbacks
        private void Awake()
        {
            // Each panel starts unpinned, facing the player.
            SetPinned(false);
        }

        private void Start()
        {
            // Puts the title backing at the exact centre of its parent by anchoring both corners
            // to (0.5, 0.5) with no offset.
            _backingPlate.TitlePanelBacking.GetComponent<RectTransform>().anchoredPosition = Vector3.zero;
            _backingPlate.TitlePanelBacking.GetComponent<RectTransform>().anchorMin = new Vector2(0.5f, 0.5f);
            _backingPlate.TitlePanelBacking.GetComponent<RectTransform>().anchorMax = new Vector2(0.5f, 0.5f);
        }
        #endregion
    }
}
