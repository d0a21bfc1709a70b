/*
 * Adds an Active Directory sign-out that also opens the provider's sign-out page, and offers
 * remembered user names as keyboard suggestions. Suggestions appear only when the keyboard opens
 * for the user name field; the subscription is added in Start and removed in OnDestroy.
 */
using ActiveDirectory;
using XR.Keyboard;
using XR.UI;
using XR.Utility;
using UnityEngine;

namespace XR.StartUp
{
    /// <summary>
    /// Manages the UI and logic surrounding the Sign In page.
    /// </summary>
    public class SignInViewModel : BaseSignInViewModel
    {
        /// <summary>
        /// Sign out call back hooked up in Active Directory Provider panel
        /// </summary>
        public void ActiveDirectorySignOut()
        {
            // The sign-out runs in the background while the browser page opens; an empty URL skips
            // the browser.
            SignOut(true);

            string signOutURL = AADManager.Instance.SignOutURL;

            if(!string.IsNullOrEmpty(signOutURL))
            {
                Application.OpenURL(signOutURL);
            }
        }

        #region BASE METHODS

        private void KeyboardViewModel_KeyboardInvoked(KeyboardViewModel keyboardVM)
        {
            // Reacts only to the user name field, and only when at least one name is remembered.
            if (keyboardVM.InputField == _userNameField)
            {
                if (_userNames.Count > 0)
                {
                    keyboardVM.SetSuggestions(_userNames);
                }
            }
        }

        #endregion

        #region UNITY METHODS

        protected override void OnDestroy()
        {
            base.OnDestroy();
            KeyboardViewModel.KeyboardInvoked -= KeyboardViewModel_KeyboardInvoked;
        }

        protected override void Start()
        {
            base.Start();
            KeyboardViewModel.KeyboardInvoked += KeyboardViewModel_KeyboardInvoked;
        }

        #endregion
    }
}
