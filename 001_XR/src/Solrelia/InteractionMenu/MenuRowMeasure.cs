/*
 * Manages the 'Measure' row. It is shown in the five single-user and multi-user modes listed, and
 * made non-interactable while the Explode or Alignment exclusive row is on. Its active-action
 * toggles can be joined into a named toggle group. Each toggle receives the key, so its presses
 * are reported to InteractionMenuManager.OnGroupedTogglePressed, and the manager is given the
 * whole list under that key. Disbanding removes the list from the manager's group but leaves the
 * key set on each toggle. RestoreDefaultPosition re-places the row using the navigation row's
 * sibling index.
 */
using System.Collections.Generic;

using UnityEngine;

namespace Solrelia.InteractionMenu
{
    /// <summary>
    /// Configuration of the 'Measure' InteractionMenuRow
    /// </summary>
    public class MenuRowMeasure : InteractionMenuRow
    {
        #region Editor-Defined Fields
        [Header("Measure Specific Fields")]
        [SerializeField] private InteractionMenuToggle _measureVertexSnap = null;
        [SerializeField] private InteractionMenuToggle _measureUnitsToggle = null;

        [Header("Active Action Group")]
        [SerializeField] private List<InteractionMenuToggle> _activeActionToggles = new List<InteractionMenuToggle>();
        #endregion Editor-Defined Fields

        #region Runtime Variables
        private string _activeActionKey;
        #endregion Runtime Variables

        #region Public Accessors
        public static MenuRowMeasure Instance { get; private set; }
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
            SetRowActiveState(false);

            switch (newMenuMode)
            {
                // Any mode not listed here leaves the row hidden.
                case InteractionMenuMode.SingleUserVisualisation:
                case InteractionMenuMode.SingleUserLayouts:
                case InteractionMenuMode.MultiUserHost:
                case InteractionMenuMode.MultiUserHostLayouts:
                case InteractionMenuMode.MultiUserClient:


                    SetRowActiveState(true);

                    break;
                default:
                    break;
            }
        }

        protected override void OnExclusiveMenuRowStateChanged(ExclusiveMenuRowType exclusiveRowType, bool state)
        {
            switch (exclusiveRowType)
            {
                case ExclusiveMenuRowType.Explode:
                    // Explode and Alignment have the same effect: the row is disabled while either
                    // is turned on and enabled when that one is turned off.
                    SetRowInteractableState(!state);
                    break;
                case ExclusiveMenuRowType.Alignment:
                    SetRowInteractableState(!state);
                    break;
                default:
                    break;
            }
        }

        public void SetMeasureUnitsToggleState(bool isOn)
        {
            _measureUnitsToggle.SetToggleState(isOn);
        }

        public void SetVertexSnapToggleState(bool isOn)
        {
            _measureVertexSnap.SetToggleState(isOn);
        }

        public void EstablishActionGroupLinking(string activeActionKey)
        {
            // The key is stored here, but disbanding uses the key passed to
            // DisbandActionGroupLinking rather than this stored value.
            _activeActionKey = activeActionKey;

            //Setup group key for press actions
            foreach (InteractionMenuToggle toggle in _activeActionToggles)
            {
                // Each toggle gets the key before the manager receives the list, so presses from
                // any toggle in the list report under the same group.
                toggle.SetInteractionToggleGroupKey(_activeActionKey);
            }

            InteractionMenuManager.Instance.AddToInteractionToggleGroup(_activeActionKey, _activeActionToggles);
        }

        public void DisbandActionGroupLinking(string activeActionKey)
        {
            // Removes the whole list from the group named by the argument. The toggles keep their
            // group key, so later presses still notify the manager under it.
            InteractionMenuManager.Instance.RemoveFromInteractionToggleGroup(activeActionKey, _activeActionToggles);
        }

        public void RestoreDefaultPosition()
        {
            // The navigation row's current sibling index is taken as this row's default position
            // when placing it relative to the top.
            int originalPosition = MenuRowNavigation.Instance.transform.GetSiblingIndex();
            InteractionMenuManager.Instance.SetMenuRowRelativeToTop(this, originalPosition);
        }
        #endregion Methods
    }
}
