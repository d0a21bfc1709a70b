using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using XR.Utility;

namespace XR.ProductStructure
{
    /// <summary>
    /// Creates and maintains each individual model button, which represents a loaded model in the assembly in VR mode. It provides all the methods necessary for the VR ProductStructurePanelModelButton, which inherits from BaseProductStructurePanelModelButton.<br/>
    /// There will be multiple instances of this at any one time, depending on the number of models loaded.
    /// </summary>
    public class ProductStructurePanelModelButton : BaseProductStructurePanelModelButton, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Requires an InstanceIdText to set the assembly instance ID for this model.
        /// </summary>
        [SerializeField] private TMP_Text _instanceIdText = null;

        /// <summary>
        /// Requires a Button to show the model menu for this model. This will not act on single-click.
        /// </summary>
        [SerializeField] private Button _button = null;

        [Header("Lock Toggle")]
        [SerializeField] protected Toggle _lockToggle = null;
        [SerializeField] private ButtonBehaviour _lockToggleButtonBehaviour = null;
        [SerializeField] protected UITooltipBehaviour _lockToggleTooltip = null;
        [SerializeField] private Image _lockToggleImage = null;
        [SerializeField] private Sprite _lockOnImage = null;
        [SerializeField] private Sprite _lockOffImage = null;

        [Header("Manipulation Box")]
        [SerializeField] private ButtonBehaviour _manipulationBoxButtonBehaviour = null;
        [SerializeField] private UITooltipBehaviour _manipulationBoxTooltip = null;

        private const string AVAILABLE_LOCK_TOOLTIP_MESSAGE = "Lock/Unlock the Component";
        private const string UNAVAILABLE_LOCK_TOOLTIP_MESSAGE = "Scenery cannot be locked";
        private const string AVAILABLE_MANIPBOX_TOOLTIP_MESSAGE = "Apply Manipulation Box";
        private const string UNAVAILABLE_MANIPBOX_TOOLTIP_MESSAGE = "Unavailable whilst locked";

        #region Callback Receipt
        /// <inheritdoc/>
        public void OnPointerEnter(PointerEventData eventData)
        {
            Panel.HighlightModelStateChanged(true, Assembly);
        }

        /// <inheritdoc/>
        public void OnPointerExit(PointerEventData eventData)
        {
            Panel.HighlightModelStateChanged(false, Assembly);
        }

        /// <inheritdoc/>
        public void OnConfirmColourChange(Color colour)
        {
            SetOutlineEffectColour(colour);
            Panel.NetworkColourChanged(Assembly, colour);
        }
        #endregion

        /// <summary>
        /// Used for scenery, which cannot be locked. The toggle is shown off and made
        /// non-interactive.
        /// </summary>
        protected override void SetLockToggleOff()
        {
            // The default visual state is the 'off' state. However, setting the toggle's isOn to
            // false will cause the toggle onVALUECHANGED event listeners to trigger.
            _lockToggle.SetIsOnWithoutNotify(false);

            _lockToggleButtonBehaviour.interactable = false;
            _lockToggleImage.sprite = _lockOffImage;
            _lockToggleTooltip.Description = UNAVAILABLE_LOCK_TOOLTIP_MESSAGE;
        }

        /// <summary>
        /// While locked, the manipulation box button is disabled and its tooltip says why.
        /// </summary>
        protected override void SetLockToggle(bool isLocked)
        {
            // If the toggle wasn't manipulated by the user, the event will not fire.
            _lockToggle.SetIsOnWithoutNotify(isLocked);

            _lockToggleButtonBehaviour.interactable = true;
            _lockToggleImage.sprite = isLocked ? _lockOnImage : _lockOffImage;
            _lockToggleTooltip.Description = AVAILABLE_LOCK_TOOLTIP_MESSAGE;

            _manipulationBoxButtonBehaviour.interactable = !isLocked;
            _manipulationBoxTooltip.Description = isLocked ? UNAVAILABLE_MANIPBOX_TOOLTIP_MESSAGE: AVAILABLE_MANIPBOX_TOOLTIP_MESSAGE;
        }
    }
}
