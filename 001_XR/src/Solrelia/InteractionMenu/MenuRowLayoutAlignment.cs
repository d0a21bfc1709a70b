/*
 * Shows the layout 'Alignment' row only in the two layout menu modes, and ends any running
 * alignment and hides the row when a component manipulation analysis or animation setup override
 * begins. The single recorded Instance is kept by the first row to initialise, and SetActions only
 * logs a warning.
 */
using UnityEngine;

namespace Solrelia.InteractionMenu
{
    /// <summary>
    /// Configuration of the 'Alignment' InteractionMenuRow
    /// </summary>
    public class MenuRowLayoutAlignment : InteractionMenuRow
    {
        #region Editor-Defined Fields
        [SerializeField] private ExclusiveMenuRowBehaviour _exclusiveMenuRowBehaviour = null;
        #endregion Editor-Defined Fields

        #region Public Accessors
        public static MenuRowLayoutAlignment Instance { get; private set; }
        #endregion Public Accessors

        #region Initialisation
        public override void Initialise()
        {
            if (!_hasInitialised)
            {
                base.Initialise();

                // Only the first row to initialise is recorded, so a later instance leaves
                // Instance pointing at the earlier one.
                if (Instance == null)
                {
                    Instance = this;
                }
            }
        }

        public void SetActions()
        {
            Debug.LogWarning("Setting Actions for MenuRowLayoutAlignment");
        }
        #endregion Initialisation

        #region Methods
        protected override void OnMenuModeChanged(InteractionMenuMode newMenuMode)
        {
            // The row is hidden first and shown again only for the two layout modes, so any other
            // mode leaves it hidden.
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

        protected override void OnMenuOverrideStateChanged(InteractionMenuOverrideState newMenuOverrideState)
        {
            switch (newMenuOverrideState)
            {
                case InteractionMenuOverrideState.None:
                    ClearRowOverride();
                    break;

                case InteractionMenuOverrideState.LayoutComponentManipulationAnalysis:
                case InteractionMenuOverrideState.ComponentAnimationSetup:
                    //Reset the state of Alignment if we are overriding
                    if (Solrelia.Alignment.AlignmentManager.Instance.AlignmentActive)
                    {
                        // This runs only while alignment is active. The exclusive row toggle is
                        // set off before AlignmentManager ends the alignment. If no alignment is
                        // running, the row is simply hidden.
                        _exclusiveMenuRowBehaviour.OnExclusiveRowToggleValueChanged(false);
                        Solrelia.Alignment.AlignmentManager.Instance.EndAlignment();
                    }
                    SetRowActiveState(false);
                    break;
            }
        }
        #endregion Methods
    }
}
