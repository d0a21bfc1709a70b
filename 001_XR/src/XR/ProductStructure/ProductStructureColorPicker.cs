using System;

namespace XR.ProductStructure
{
    public class ProductStructureColorPicker : BaseProductStructureColorPicker
    {
        /// <summary>
        /// The argument tells whether the panel's close button caused the close.
        /// </summary>
        public Action<bool> OnColorPickerClosed;

        /// <summary>
        /// Close the color picker overlay, using the onClosedCallback if assigned.
        /// </summary>
        /// <param name="panelCloseButtonPressed">stores whether the panel close button was pressed so that the correct panel can be reshown</param>
        public void CloseColorPicker(bool panelCloseButtonPressed)
        {
            // The callback runs before the picker is deactivated, and the base OnDisable then
            // reports any colour change.
            OnColorPickerClosed?.Invoke(panelCloseButtonPressed);
            gameObject.SetActive(false);
        }
    }
}
