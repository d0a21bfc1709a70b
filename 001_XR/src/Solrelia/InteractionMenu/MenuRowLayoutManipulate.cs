/*
 * Drives the layout 'Manipulate' row. It sets visibility by menu mode, disables the row while the
 * Alignment exclusive row is on, and chooses which toggles show under each override state. Because
 * overrides first hide every selectable, the ungroup toggle's availability is kept in a field so
 * the None state can put it back after showing all selectables. The manipulation box toggle is
 * re-read from the ShowManipulationBox preference on each mode change and on the None and analysis
 * overrides. Other code drives the toggles through the setters. The two manipulation box mode
 * toggles are always set as an opposite pair.
 */
using UnityEngine;
using UnityEngine.UI;

using XR.External;
using XR.ProductionLayout;

namespace Solrelia.InteractionMenu
{
    /// <summary>
    /// Configures the 'Manipulate' InteractionMenuRow
    /// </summary>
    public class MenuRowLayoutManipulate : InteractionMenuRow
    {
        #region Editor-Defined Fields
        [Header("Layout-Manipulate Specific Fields")]
        [SerializeField] private InteractionMenuToggle _grabModeToggle = null;
        [SerializeField] private InteractionMenuToggle _manipulationBoxToggle = null;
        [SerializeField] private InteractionMenuToggle _ungroupModeToggle = null;
        [SerializeField] private InteractionMenuToggle _incrementalMoveToggle = null;
        [SerializeField] private QuickSelectableHandler _menuRowLayoutManipulateQuickSelectable = null;
        [SerializeField] private IncrementalOptionsViewModel _incrementalOptionsVM = null;

        [Header("Manipulation Box Mode Toggles")]
        [SerializeField] private Toggle _componentManipulationToggle = null;
        [SerializeField] private Toggle _rootManipulationToggle = null;
        #endregion Editor-Defined Fields

        #region Public Accessors
        public static MenuRowLayoutManipulate Instance { get; private set; }
        /// <summary>
        /// Read from the view model on each access, so it reflects the current increment rather
        /// than a stored copy.
        /// </summary>
        public float IncrementalMoveValue { get { return _incrementalOptionsVM.IncrementValue; } }
        public QuickSelectableHandler MenuRowLayoutManipulateQuickSelectable { get { return _menuRowLayoutManipulateQuickSelectable; } }
        public InteractionMenuToggle GrabModeToggle { get { return _grabModeToggle; } }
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

                // Hides the ungroup toggle at startup and also records it as unavailable, so a
                // later None override keeps it hidden until SetUngroupModeToggleActiveState(true)
                // is called.
                SetUngroupModeToggleActiveState(false);
            }
        }
        #endregion Initialisation

        #region Methods
        protected override void OnMenuModeChanged(InteractionMenuMode newMenuMode)
        {
            SetRowActiveState(false);
            // Applied on every mode change regardless of which mode is chosen.
            _manipulationBoxToggle.SetSelectableActiveState(PreferenceManager.Instance.ShowManipulationBox);

            switch (newMenuMode)
            {
                case InteractionMenuMode.SingleUserLayouts:
                case InteractionMenuMode.MultiUserHostLayouts:
                    SetRowActiveState(true);
                    break;
                default:
                    break;
            }
        }

        protected override void OnExclusiveMenuRowStateChanged(ExclusiveMenuRowType exclusiveRowType, bool state)
        {
            if (exclusiveRowType == ExclusiveMenuRowType.Alignment)
            {
                // The row is disabled while alignment is on and enabled again when it turns off.
                // Other exclusive row types are ignored.
                SetRowInteractableState(!state);
            }
        }

        protected override void OnMenuOverrideStateChanged(InteractionMenuOverrideState newMenuOverrideState)
        {
            // Every selectable is hidden first, so each case shows only what it needs.
            // ComponentAnimationSetup leaves them all hidden with the row off.
            SetAllSelectablesActiveState(false);
            switch (newMenuOverrideState)
            {
                case InteractionMenuOverrideState.None:
                    SetRowActiveState(true);
                    SetAllSelectablesActiveState(true);
                    // Showing all selectables also showed the ungroup toggle. This puts it back to
                    // the remembered availability: for example, after init it is false, so it ends
                    // hidden.
                    SetUngroupModeToggleActiveState(_ungroupModeToggleAvailable);
                    _manipulationBoxToggle.SetSelectableActiveState(PreferenceManager.Instance.ShowManipulationBox);
                    ClearRowOverride();
                    break;

                case InteractionMenuOverrideState.LayoutComponentManipulationAnalysis:
                    SetRowActiveState(true);
                    ResetQuickAction();
                    // In analysis mode, only the grab toggle, plus the manipulation box toggle
                    // when the preference allows, are shown again.
                    _grabModeToggle.SetSelectableActiveState(true);
                    _manipulationBoxToggle.SetSelectableActiveState(PreferenceManager.Instance.ShowManipulationBox);
                    break;

                case InteractionMenuOverrideState.ComponentAnimationSetup:
                    SetRowActiveState(false);
                    break;
            }
        }

        public void SetIncrementalMoveToggleState(bool isOn)
        {
            _incrementalMoveToggle.SetToggleState(isOn);
        }

        public void SetGrabModeToggleState(bool isOn)
        {
            _grabModeToggle.SetToggleState(isOn);
        }

        public void SetManipBoxToggleState(bool isOn)
        {
            _manipulationBoxToggle.SetToggleState(isOn);
        }

        /// <summary>
        /// Holds the last value given to SetUngroupModeToggleActiveState, for the None override to
        /// restore.
        /// </summary>
        private bool _ungroupModeToggleAvailable = false;
        public void SetUngroupModeToggleActiveState(bool isActive)
        {
            _ungroupModeToggleAvailable = isActive;
            _ungroupModeToggle.SetSelectableActiveState(isActive);
        }

        public void SetComponentManipulationModeToggleActive()
        {
            // The component and root toggles are always set to opposite values, so exactly one of
            // the pair ends on.
            _componentManipulationToggle.isOn = true;
            _rootManipulationToggle.isOn = false;
        }

        public void SetRootManipulationModeToggleActive()
        {
            _rootManipulationToggle.isOn = true;
            _componentManipulationToggle.isOn = false;
        }

        /// <summary>
        /// Override this to add custom functionality when the Menu Row is opened
        /// </summary>
        protected override void OnShowMenuRow()
        {
            // Refreshes the incremental options view model each time the row is opened.
            _incrementalOptionsVM.Refresh();
        }
        #endregion Methods
    }
}
