/*
 * Drives a name-entry panel for saving a layout. Show prepares it with a time-based default name.
 * Confirm validates the text and passes it to the subclass's save callback, while Cancel passes an
 * empty name and then runs an optional cancel action. A forced save hides the cancel button and
 * shows an explanatory text instead.
 */
using UnityEngine;
using XR.Utility;

namespace XR.ProductionLayout
{
    public abstract class BaseLayoutSaveCustomNamePanel : MonoBehaviour
    {
        [SerializeField] GameObject _cancelButton;
        [SerializeField] TMPro.TextMeshProUGUI _saveAsText;
        [SerializeField] TMPro.TMP_InputField _customNameInputField;
        [SerializeField] GameObject _forcedSaveText;
        [SerializeField] XR.General.ErrorPanelViewModel _errorPanelVM;
        /// <summary>
        /// Replaced on every Show, so a Show without onCancel clears any earlier action.
        /// </summary>
        System.Action _onCancel = null;

        /// <summary>
        /// Receives the validated name from Confirm, or an empty string from Cancel, so empty marks
        /// a cancelled save.
        /// </summary>
        protected abstract void InvokeSaveAsNewCallback(string customName);

        /// <summary>
        /// Startup this panel with the hierarchy active.
        /// 
        /// This can be done in a _save as_ or simply _save_ action.
        /// 
        /// Not _necessarily_ always a 'save as' operation, if the layout's
        /// custom name has never been defined, which means it was new,
        /// but never custom named (yet).
        /// </summary>
        public void Show(bool forceSave = false, System.Action onCancel = null)
        {
            _cancelButton.SetActive(!forceSave);
            _forcedSaveText.SetActive(forceSave);

            _onCancel = onCancel;

            _saveAsText.text = "Enter Layout Name:";

            // Day, abbreviated month and two-digit year, then hours, minutes and seconds in
            // 24-hour form; the month abbreviation follows the current culture.
            _customNameInputField.text = $"Layout_{System.DateTime.Now:ddMMMyy-HHmmss}";
            gameObject.EnsureActive();
        }

        public void Confirm()
        {
            string customNameSelection = _customNameInputField.text;

            // On failure the panel stays open with the error shown, so the user can edit the name
            // and confirm again.
            if (ValidateCustomName(customNameSelection, out string invalidReason))
            {
                gameObject.DeactivateParentHierarchy();
                InvokeSaveAsNewCallback(customNameSelection);
            }
            else
                _errorPanelVM.ShowError("Save As", invalidReason, true);
        }

        public void Cancel()
        {
            gameObject.DeactivateParentHierarchy();
            InvokeSaveAsNewCallback(string.Empty);

            _onCancel?.Invoke();
        }

        bool ValidateCustomName(string customName, out string invalidReason)
        {
            // Null and empty are rejected, but a name of only spaces passes both checks.
            if (string.IsNullOrEmpty(customName))
            {
                invalidReason = "Custom Name can not be empty";
                return false;
            }

            // Uses the platform's invalid file-name characters. The first one found is quoted in
            // the reason, for example "a/b" fails on '/'.
            int invalidCharacterIndex = customName.IndexOfAny(System.IO.Path.GetInvalidFileNameChars());

            if (invalidCharacterIndex >= 0)
            {
                invalidReason = $"Custom Name can not contain the \"{customName[invalidCharacterIndex]}\" character";
                return false;
            }

            invalidReason = "";
            return true;
        }
    }
}
