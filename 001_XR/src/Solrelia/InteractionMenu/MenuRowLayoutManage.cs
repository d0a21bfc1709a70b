/*
 * Sets which parts of the layout 'Manage' row show, based on the menu mode, sign-in state,
 * licensing, the authoring state and the dynamic walls preference. On each mode change it hides
 * everything, shows the row and all selectables only in the two layout modes, and then applies
 * per-button checks in a fixed order, so later checks overwrite earlier ones. The dynamic walls
 * preference is read once in Initialise and reused on every mode change. Other code uses the
 * recorded Instance to change save availability and the tabletop toggle. The capture button hands
 * off to the panoramic capture component.
 */
using UnityEngine;

using XR.External;
using XR.General;
using XR.ProductionLayout;

namespace Solrelia.InteractionMenu
{
    /// <summary>
    /// Configures the 'Manage' InteractionMenuRow
    /// </summary>
    public class MenuRowLayoutManage : InteractionMenuRow
    {
        #region Editor-Defined Fields
        [Header("Miscellaneous Selectables")]
        [SerializeField] private InteractionMenuToggle _tabletopViewToggle = null;
        [SerializeField] private InteractionMenuButton _layoutSaveOverwriteButton = null;
        [SerializeField] private InteractionMenuButton _layoutSaveAsNewButton = null;

        [Header("Dynamic Walls Selectables")]
        [SerializeField] private InteractionMenuToggle _dynamicWallsDrawingModeToggle = null;
        [SerializeField] private InteractionMenuButton _dynamicWallsVisibilityButton = null;
        [SerializeField] private GameObject _dynamicWallSlider = null;

        [Header("Panoramic Capture Elements")]
        [SerializeField] private InteractionMenuButton _capture360ImageButton = null;
        #endregion Editor-Defined Fields

        #region Runtime Variables
        /// <summary>
        /// Must be assigned in the Inspector, since OnCapture360ImageButtonPressed calls into it
        /// with no null check.
        /// </summary>
        [SerializeField]
        private PanoramicCapture _panoramicCapture = null;

        /// <summary>
        /// Copied from PreferenceManager once in Initialise. A later change to the preference is
        /// not picked up by this row.
        /// </summary>
        private bool _dynamicWallsPreferenceEnabled;
        #endregion Runtime Variables

        #region Public Accessors
        public static MenuRowLayoutManage Instance { get; private set; }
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

                _dynamicWallsPreferenceEnabled = PreferenceManager.Instance.EnableDynamicWalls;
            }
        }
        #endregion Initialisation

        #region Methods
        /// <summary>
        /// Both save buttons are always set together. The next mode change can switch them off
        /// again through the sign-in and authoring checks.
        /// </summary>
        public void SetSaveState(bool isAvailable)
        {
            _layoutSaveOverwriteButton.SetSelectableActiveState(isAvailable);
            _layoutSaveAsNewButton.SetSelectableActiveState(isAvailable);
        }

        public void SetTabletopViewToggle(bool isOn)
        {
            // Compares first, so no call is made when the toggle already matches the requested
            // state.
            if (isOn != _tabletopViewToggle.LinkedToggle.isOn)
            {
                _tabletopViewToggle.SetToggleState(isOn);
            }
        }

        public void SetTabletopViewToggleInteractable(bool isInteractable)
        {
            // Through InteractionMenuToggle, this sets both the Unity Toggle and the CanvasGroup,
            // which fades to the manager's disabled alpha when not interactable.
            _tabletopViewToggle.SetInteractable(isInteractable);
        }

        public void OnCapture360ImageButtonPressed()
        {
            _panoramicCapture.Capture360Image();
        }

        private void SetRowVisibility(bool visibility)
        {
            // Switches this row's own GameObject directly rather than going through
            // SetRowActiveState.
            gameObject.SetActive(visibility);
        }

        protected override void OnMenuModeChanged(InteractionMenuMode newMenuMode)
        {
            // Everything starts hidden, so only the layout modes below bring the row and its
            // selectables back.
            SetAllSelectablesActiveState(false);
            SetRowVisibility(false);

            switch (newMenuMode)
            {
                case InteractionMenuMode.SingleUserLayouts:
                case InteractionMenuMode.MultiUserHostLayouts:
                    SetAllSelectablesActiveState(true);
                    SetRowVisibility(true);
                    break;
                default:
                    break;
            }

            //Panoramic image capture & save requires web saving access
            if (!WebClientManager.Instance.IsSignedIn)
            {
                _layoutSaveOverwriteButton.SetSelectableActiveState(false);
                _layoutSaveAsNewButton.SetSelectableActiveState(false);
                _capture360ImageButton.SetSelectableActiveState(false);
            }
            else
            {
                // When signed in, the capture button follows licensing availability. This runs in
                // every mode, so it can be set active while the row's GameObject itself stays
                // inactive.
                _capture360ImageButton.SetSelectableActiveState(BaseLicensingManager.Instance.PanoramicFunctionalityAvailability);
            }

            //For some reason we cant save in host mode, we are always an authoring user
            if (ProductionLayoutManager.Instance != null && ProductionLayoutManager.Instance.IsAuthoring)
            {
                // This check runs after the sign-in check. When signed in and authoring, the save
                // buttons are first shown by the layout-mode case and then switched off here.
                _layoutSaveOverwriteButton.SetSelectableActiveState(false);
                _layoutSaveAsNewButton.SetSelectableActiveState(false);
            }

            // The dynamic walls toggle, button and slider follow the cached preference in every
            // mode.
            _dynamicWallsDrawingModeToggle.SetSelectableActiveState(_dynamicWallsPreferenceEnabled);
            _dynamicWallsVisibilityButton.SetSelectableActiveState(_dynamicWallsPreferenceEnabled);

            _dynamicWallSlider.SetActive(_dynamicWallsPreferenceEnabled);
        }

        protected override void OnMenuOverrideStateChanged(InteractionMenuOverrideState newMenuOverrideState)
        {
            switch (newMenuOverrideState)
            {
                case InteractionMenuOverrideState.None:
                    ClearRowOverride();
                    break;

                case InteractionMenuOverrideState.LayoutComponentManipulationAnalysis:
                case InteractionMenuOverrideState.ComponentAnimationSetup:
                    // Both override states hide the whole row. Only None hands back to
                    // ClearRowOverride.
                    SetRowVisibility(false);
                    break;
            }
        }
        #endregion Methods
    }
}
