/*
 * Drives the navigation row. Toggle and button events go to callbacks supplied by SetActions, and
 * each toggle handler also records in ResetNavigationRow whether that navigation action is now on.
 * OnMenuModeChanged shows the row only in SingleUserExperience, SingleUserVisualisation and
 * MultiUserHost. In those modes it builds a shared action toggle group under _activeActionKey,
 * which also pulls in the measure row, the miscellaneous row, the swap-materials and metadata view
 * models, and the comments panel when one exists. Other modes tear the group down. While the
 * Explode exclusive row is active, this row is made non-interactable.
 */
using System.Collections.Generic;
using UnityEngine;
using XR.Comments;
using XR.External;
using XR.MetaData;
using XR.SwapMaterial;

namespace Solrelia.InteractionMenu
{
    public class MenuRowNavigation : InteractionMenuRow
    {
        [Header("Active Action Group")]
        [SerializeField] private string _activeActionKey = "";
        /// <summary>
        /// This row's own toggles that are placed in the group.
        /// </summary>
        [SerializeField] private List<InteractionMenuToggle> _activeActionToggles = new();
        
        /// <summary>
        /// Held as a GameObject; its InteractionMenuToggle is fetched with GetComponent on each
        /// use. When this field is null, the manipulation-box methods return at once.
        /// </summary>
        [SerializeField] private GameObject _manipulationBoxToggle;

        private System.Action _resetScalePressed;
        private System.Action<bool> _zoomValueChanged;
        private System.Action<bool> _revolveValueChanged;
        private System.Action<bool> _rotatePressed;
        private System.Action<bool> _followPressed;
        private System.Action _resetOrientation;

        public static MenuRowNavigation Instance { get; private set; }
        /// <summary>
        /// Follows the most recently changed toggle, not all of them: turning zoom on sets true,
        /// and then turning it off sets false even if rotate is still on.
        /// </summary>
        public bool ResetNavigationRow { get; private set; }

        /// <summary>
        /// Keeps establishing and disbanding paired, so the group is never registered twice or
        /// removed twice.
        /// </summary>
        private bool _toggleGroupEstablished;

        public override void Initialise()
        {
            if(_hasInitialised)
                return;
            base.Initialise();
            
            if (Instance == null)
                Instance = this;
        }

        /// <summary>
        /// Replaces every callback; a null argument makes the matching handler do nothing.
        /// </summary>
        public void SetActions(System.Action resetScale, System.Action<bool> zoom, System.Action<bool> revolve, System.Action<bool> rotate, 
            System.Action<bool> follow, System.Action resetOrientation)
        {
            _resetScalePressed = resetScale;
            _zoomValueChanged = zoom;
            _revolveValueChanged = revolve;
            _rotatePressed = rotate;
            _followPressed = follow;
            _resetOrientation = resetOrientation;
        }

        public void OnResetScalePressed()
        {
            _resetScalePressed?.Invoke();
        }

        public void OnZoomValueChanged(bool value)
        {
            ResetNavigationRow = value;
            _zoomValueChanged?.Invoke(value);
        }

        public void OnRevolveValueChanged(bool value)
        {
            ResetNavigationRow = value;
            _revolveValueChanged?.Invoke(value);
        }

        public void OnRotateValueChanged(bool value)
        {
            ResetNavigationRow = value;
            _rotatePressed?.Invoke(value);
        }

        public void OnFollowValueChanged(bool value)
        {
            ResetNavigationRow = value;
            _followPressed?.Invoke(value);
        }

        public void OnManipulationBoxValueChange(bool value)
        {
            // Inverted compared with the other handlers: turning the manipulation box on sets
            // ResetNavigationRow to false.
            ResetNavigationRow = !value;
            ManipulationManager.Instance.ToggleManipulationVisibility(value);
        }

        public void OnResetOrientationPressed()
        {
            _resetOrientation?.Invoke();
        }

        public void DisableManipulationBoxToggle()
        {
            if(_manipulationBoxToggle == null)
                return;

            InteractionMenuToggle manipToggle = _manipulationBoxToggle.GetComponent<InteractionMenuToggle>();
            // A toggle that is on is switched off and the quick action is reset before interaction
            // is disabled, so no active toggle is left locked.
            if (manipToggle.LinkedToggle.isOn)
            {
                manipToggle.LinkedToggle.isOn = false;
                ResetQuickAction();
            }

            manipToggle.SetInteractable(false);
        }

        public void EnableManipulationBoxToggle()
        {
            if (_manipulationBoxToggle == null)
                return;

            InteractionMenuToggle manipToggle = _manipulationBoxToggle.GetComponent<InteractionMenuToggle>();
            manipToggle.SetInteractable(true);
        }

        protected override void OnMenuModeChanged(InteractionMenuMode newMenuMode)
        {
            // Hidden by default; only the three modes in the switch show it.
            SetRowActiveState(false);

            if(_manipulationBoxToggle != null)
                _manipulationBoxToggle.SetActive(PreferenceManager.Instance.ShowManipulationBox);

            switch (newMenuMode)
            {
                case InteractionMenuMode.SingleUserExperience:
                case InteractionMenuMode.SingleUserVisualisation:
                case InteractionMenuMode.MultiUserHost:
                    SetRowActiveState(true);
                    SetToggleGroup(true);
                    break;
                default:
                    SetToggleGroup(false);
                    break;
            }

            base.OnMenuModeChanged(newMenuMode);
        }
        
        protected override void OnExclusiveMenuRowStateChanged(ExclusiveMenuRowType exclusiveRowType, bool state)
        {
            // Only Explode affects this row: Explode on makes it non-interactable, and Explode off
            // restores interaction.
            if (exclusiveRowType == ExclusiveMenuRowType.Explode)
            {
                SetRowInteractableState(!state);
            }
        }

        private void SetToggleGroup(bool state)
        {
            // Four cases: established and false disbands; not established and true establishes;
            // the other two do nothing. Moving between the three navigation modes therefore does
            // not register the group again.
            if (_toggleGroupEstablished)
            {
                if (!state)
                {
                    MenuRowMeasure.Instance.DisbandActionGroupLinking(_activeActionKey);
                    MenuRowMiscellaneous.Instance.DisbandActionGroupLinking(_activeActionKey);
                    SwapMaterialsViewModel.Instance.DisbandActionGroupLinking(_activeActionKey);
                    MetaDataPanelViewModel.Instance.DisbandActionGroupLinking(_activeActionKey);

                    // The comments panel may not exist, so it is checked here, while the other
                    // four singletons are called directly.
                    if (BaseCommentsPanel.Instance != null)
                        BaseCommentsPanel.Instance.DisbandActionGroupLinking(_activeActionKey);
                    
                    // The group is removed from the manager only after every member has been
                    // unlinked.
                    InteractionMenuManager.Instance.RemoveInteractionToggleGroup(_activeActionKey);
                    _toggleGroupEstablished = false;
                }
            }
            else
            {
                if (state)
                {
                    foreach (var toggle in _activeActionToggles)
                    {
                        // Each toggle receives the key before the list is registered under it.
                        toggle.SetInteractionToggleGroupKey(_activeActionKey);
                    }

                    InteractionMenuManager.Instance.AddToInteractionToggleGroup(_activeActionKey, _activeActionToggles);
                    MenuRowMeasure.Instance.EstablishActionGroupLinking(_activeActionKey);
                    MenuRowMiscellaneous.Instance.EstablishActionGroupLinking(_activeActionKey);
                    SwapMaterialsViewModel.Instance.EstablishActionGroupLinking(_activeActionKey);
                    MetaDataPanelViewModel.Instance.EstablishActionGroupLinking(_activeActionKey);

                    if (BaseCommentsPanel.Instance != null)
                        BaseCommentsPanel.Instance.EstablishActionGroupLinking(_activeActionKey);

                    _toggleGroupEstablished = true;
                }
            }
        }
    }
}
