using UnityEngine;
using UnityEngine.EventSystems;

namespace Solrelia.InteractionMenu
{

    /// <summary>
    /// Configuration for the 'Add Component' InteractionMenuRow
    /// </summary>
    public class MenuRowLayoutAdd : InteractionMenuRow, IPointerEnterHandler, IPointerExitHandler
    {
        #region Editor-Defined Fields
        [Header("MenuRowLayoutAdd Specific Fields")]
        [SerializeField] private GameObject _panelContainer = null;
        [SerializeField] private GameObject _selectModelPanelTransform = null;
        #endregion Editor-Defined Fields

        #region Public Accessors
        /// <summary>
        /// Only the first instance to initialise registers itself. Later instances do not replace
        /// it.
        /// </summary>
        public static MenuRowLayoutAdd Instance { get; private set; }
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
        protected override void OnMenuModeChanged(InteractionMenuMode newMenuMode)
        {
            // The row is hidden first, then shown only in the layout modes. Every other mode
            // leaves it hidden.
            SetRowActiveState(false);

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
            // Only the Alignment exclusive row affects this row. It is disabled while alignment is
            // on.
            if (exclusiveRowType == ExclusiveMenuRowType.Alignment)
            {
                SetRowInteractableState(!state);
            }
        }

        protected override void OnMenuOverrideStateChanged(InteractionMenuOverrideState newMenuOverrideState)
        {
            switch (newMenuOverrideState)
            {
                case InteractionMenuOverrideState.None:
                    ClearRowOverride();
                    break;

                // The panel is closed as well as the row, so no add panel is left open during the
                // override.
                case InteractionMenuOverrideState.LayoutComponentManipulationAnalysis:
                case InteractionMenuOverrideState.ComponentAnimationSetup:
                    SetRowActiveState(false);
                    SetAddComponentPanelActiveState(false);
                    break;
            }
        }

        public void OnAddComponentToggleValueChanged(bool isOn)
        {
            SetAddComponentPanelActiveState(isOn);
        }

        public void SetAddComponentPanelActiveState(bool active)
        {
            _panelContainer.SetActive(active);
            _selectModelPanelTransform.SetActive(active);
            // The manager tracks this row as the open panel only while its panel is shown. Closing
            // the panel clears it to null.
            InteractionMenuManager.Instance.SetCurrentDisplayedPanelRow(active ? this : null);
        }

        /// <summary>
        /// The base hide logic is not called here. Only the model panel is closed and the tooltip
        /// hidden.
        /// </summary>
        public override void HideMenuRow(bool animate = true)
        {
            _selectModelPanelTransform.SetActive(false);

            TooltipManager.Instance.HideTooltip();
        }

        public override void RemoveRow(bool destroyRow = true)
        {
            // The panel container may have been moved out of this hierarchy by
            // SetAddPanelAsSibling, so it is destroyed, or hidden, on its own with the row.
            if (destroyRow)
            {
                Destroy(_panelContainer);
            }
            else
            {
                _panelContainer.SetActive(false);
            }
            // destroyRow is passed on to the base call.
            base.RemoveRow(destroyRow);
        }

        /// <summary>
        /// Allows the Add Component Panel to show when the tooltip is visible
        /// </summary>
        public void SetAddPanelAsSibling()
        {
            // The worldPositionStays false argument keeps the panel's local layout values under
            // the new parent.
            _panelContainer.transform.SetParent(transform.parent, false);
        }

        /// <summary>
        /// This function just stops the logic found in the base class
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData)
        {

        }

        /// <summary>
        /// This function just stops the logic found in the base class
        /// </summary>
        public void OnPointerExit(PointerEventData eventData)
        {

        }
        #endregion Methods
    }
}
