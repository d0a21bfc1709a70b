using UnityEngine;
using UnityEngine.UI;

namespace Solrelia.InteractionMenu
{
    /// <summary>
    /// Extends InteractionMenuSelectable for the buttons of the Interaction Menu. A press is
    /// reported to the row, which can put the button in its quick slot; the quick slot presses it
    /// through SimulateButtonClick.
    /// </summary>
    public class InteractionMenuButton : InteractionMenuSelectable
    {
        #region Private Variables
        private Button _button;
        #endregion Private Variables

        #region Initialisation
        /// <summary>
        /// The guard runs before base.Initialise sets _hasInitialised, so the press listener is
        /// added only once.
        /// </summary>
        public override void Initialise()
        {
            if (!_hasInitialised)
            {
                base.Initialise();

                _button = GetComponent<Button>();
                if (_button != null)
                {
                    _button.onClick.AddListener(OnInteractionMenuButtonPressed);
                }
            }
        }
        #endregion Initialisation

        #region Event Methods
        /// <summary>
        /// Runs on every press of the button, including the presses the quick slot simulates.
        /// </summary>
        public void OnInteractionMenuButtonPressed()
        {
            if (_linkedRow != null)
            {
                _linkedRow.ChildButtonPressed(this);
            }
        }

        /// <summary>
        /// Presses the button from code, running its click listeners even while it is locked in
        /// the quick slot.
        /// </summary>
        public void SimulateButtonClick()
        {
            Initialise();

            if (_button == null)
            {
                Debug.LogWarning("No Button available on " + name);
                return;
            }

            _button.onClick.Invoke();
        }

        /// <summary>
        /// Both the Unity Button and the CanvasGroup are enabled or disabled.
        /// </summary>
        public override void SetInteractable(bool interactable)
        {
            Initialise();

            if (_button != null)
            {
                _button.interactable = interactable;
            }

            base.SetInteractable(interactable);
        }
        #endregion Event Methods
    }
}
