/*
 * Adds on-screen keyboard handling to the select-model view. When the keyboard closes on the
 * filter text field, the filter toggle turns on, paging returns to the first page, the text
 * becomes the listing filter and the listing refreshes. The subscription is made in Start and
 * removed in OnDestroy, and Exit destroys the shared keyboard panel instance.
 */
using UnityEngine;
using XR.General;
using XR.Keyboard;
using XR.Utility;

namespace XR.ModelSelect
{
    public class BaseSelectModelViewModel : BaseSelectModelViewModelBase
    {
        [Header("Keyboard Override")]
        [SerializeField] private KeyboardViewModel keyboardVM;

        public override void Exit()
        {
            base.Exit();

            if (KeyboardPanelBehaviour.Instance != null)
            {
                Destroy(KeyboardPanelBehaviour.Instance);
            }
        }

        private void KeyboardVM_KeyboardClosed(KeyboardViewModel keyboardVM)
        {
            // Closings for other input fields are ignored.
            if (keyboardVM.InputField == filterTextInputField)
            {
                if (filterToggle != null)
                {
                    filterToggle.isOn = true;
                }

                // Paging restarts at zero so the filtered results are shown from their first page.
                _pageOffset = 0;
                _listingFilterOptions.SetFilterString(filterTextInputField.text);
                _listingManager.FilterOptionsChanged(_listingFilterOptions, true);
                RefreshSelectableListing();
            }
        }

        #region Unity Functions
        protected override void Start()
        {
            base.Start();

            // Falls back to the application's keyboard view model when none is assigned in the
            // Inspector.
            if (keyboardVM == null) keyboardVM = ApplicationManager.Instance.KeyboardVM;

            keyboardVM.KeyboardClosed += KeyboardVM_KeyboardClosed;
        }

        protected override void OnDestroy()
        {
            // Unsubscribing keeps the keyboard view model's event from calling into this destroyed
            // view.
            if (keyboardVM != null) keyboardVM.KeyboardClosed -= KeyboardVM_KeyboardClosed;
            base.OnDestroy();
        }
        #endregion
    }
}
