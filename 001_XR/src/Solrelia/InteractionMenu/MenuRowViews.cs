/*
 * Six-direction view row: each button press forwards to a callback supplied through SetActions.
 * OnMenuModeChanged shows the row only in SingleUserExperience, SingleUserVisualisation and
 * MultiUserHost, and only when the EnableViewsMenu preference is on. While the Explode exclusive
 * row is active, the row is made non-interactable.
 */
using XR.External;
using UnityEngine;

namespace Solrelia.InteractionMenu
{
    public class MenuRowViews : InteractionMenuRow
    {
        private System.Action FrontPressed;
        private System.Action BackPressed;
        private System.Action LeftPressed;
        private System.Action RightPressed;
        private System.Action TopPressed;
        private System.Action BottomPressed;

        /// <summary>
        /// The first row to initialise becomes Instance; later ones are ignored.
        /// </summary>
        public static MenuRowViews Instance { get; private set; }

        public override void Initialise()
        {
            if(_hasInitialised)
                return;
            base.Initialise();

            if(Instance == null)
                Instance = this;
        }

        /// <summary>
        /// Replaces all six callbacks; a null argument turns the matching button press into a
        /// no-op.
        /// </summary>
        public void SetActions(System.Action front, System.Action back, System.Action left, System.Action right, System.Action top, System.Action bottom)
        {
            FrontPressed = front;
            BackPressed = back;
            LeftPressed = left;
            RightPressed = right;
            TopPressed = top;
            BottomPressed = bottom;
        }

        public void OnFrontPressed()
        {
            FrontPressed?.Invoke();
        }

        public void OnBackPressed()
        {
            BackPressed?.Invoke();
        }

        public void OnLeftPressed()
        {
            LeftPressed?.Invoke();
        }

        public void OnRightPressed()
        {
            RightPressed?.Invoke();
        }

        public void OnTopPressed()
        {
            TopPressed?.Invoke();
        }

        public void OnBottomPressed()
        {
            BottomPressed?.Invoke();
        }

        protected override void OnMenuModeChanged(InteractionMenuMode newMenuMode)
        {
            // Hidden by default, so a mode such as MultiUserClient leaves the row hidden.
            SetRowActiveState(false);

            switch (newMenuMode)
            {
                case InteractionMenuMode.SingleUserExperience:
                case InteractionMenuMode.SingleUserVisualisation:
                case InteractionMenuMode.MultiUserHost:
                    // The preference is read again on every mode change, so a new value takes
                    // effect at the next change.
                    if (PreferenceManager.Instance.EnableViewsMenu)
                        SetRowActiveState(true);
                    break;
            }
        }
        
        protected override void OnExclusiveMenuRowStateChanged(ExclusiveMenuRowType exclusiveRowType, bool state)
        {
            if (exclusiveRowType == ExclusiveMenuRowType.Explode)
            {
                // Explode on disables interaction with the row; Explode off re-enables it.
                SetRowInteractableState(!state);
            }
        }
    }
}
