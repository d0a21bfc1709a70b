/*
 * Runs the create-layout dialog, and Show must be called first to store the base model id and
 * refresh callback, pre-fill a name and reveal the panel. Each name edit is validated to enable or
 * disable the confirm button. Confirming builds zip bytes from the current scene on a background
 * thread and uploads them against the base model. It then returns to the main thread to refresh
 * the model listing on success or report through the subclass's ShowError on failure, and closes
 * the panel either way.
 */
#nullable enable

using System;
using System.IO;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using XR.External;
using XR.ProductionLayout;
using XR.UI;

namespace XR.ModelSelect
{
    /// <summary>
    /// Lives on the Create Layout panel gameobject. Manages the create layout panel.
    /// </summary>
    public abstract class BaseCreateLayoutBehaviour : MonoBehaviour
    {
        [Header("Main Panel")]
        [SerializeField] private BaseTSInputField _nameInput = null!;
        [SerializeField] private BaseTSInputField _descriptionInput = null!;
        [SerializeField] private TMP_Text _messageLabel = null!;
        [SerializeField] private BaseTSButton _confirmButton = null!;
        [Header("Busy Panel")]
        [SerializeField]
        private GameObject _busyPanel = null!;

        // model data
        private Guid _baseModelId;
        /// <summary>
        /// Supplied by Show and awaited only after a successful upload.
        /// </summary>
        private Func<Task>? _refreshModelListingAsync;

        public virtual void Show(Guid baseModelId, Func<Task>? refreshModelListingAsync)
        {
            _baseModelId = baseModelId;
            _refreshModelListingAsync = refreshModelListingAsync;

            // Only the name is reset here; the description keeps whatever was typed the last time
            // the panel was shown.
            _nameInput.text = $"Layout_{DateTime.Now:ddMMMyy-HHmmss}";

            _busyPanel.SetActive(false);

            gameObject.SetActive(true);
        }

        public void OnCustomNameChanged(string newName)
        {
            // Confirm is enabled exactly when the name is valid, and the label shows the reason or
            // is cleared with an empty string.
            var isCustomNameValid = ValidateCustomName(newName, out var invalidReason);
            _confirmButton.interactable = isCustomNameValid;
            _messageLabel.text = invalidReason;
        }

        public virtual void OnClose()
        {
            gameObject.SetActive(false);
        }

        public async void OnConfirm()
        {
            await CreateLayout();
        }

        private bool ValidateCustomName(string customName, out string invalidReason)
        {
            if (string.IsNullOrEmpty(customName))
            {
                invalidReason = "Custom Name can not be empty";
                return false;
            }

            // Rejects any character that Path.GetInvalidFileNameChars reports for the running
            // platform and names the first one found; for example "a/b" fails on '/' at index 1.
            int invalidCharIndex = customName.IndexOfAny(Path.GetInvalidFileNameChars());
            if (invalidCharIndex >= 0)
            {
                invalidReason = $"Custom Name can not contain the \"{customName[invalidCharIndex]}\" character";
                return false;
            }

            invalidReason = string.Empty;
            return true;
        }

        protected abstract void ShowError(string errorText);

        protected virtual async Awaitable CreateLayout()
        {
            _busyPanel.SetActive(true);

            // Create Layout File
            await Awaitable.BackgroundThreadAsync();

            var layoutMetaData = new Layout
            {
                name = _nameInput.text,
                description = _descriptionInput.text
            };

            // export the contents of the current scene to a list bytes.
            var fileData = new SaveLayout().SaveToZipBytes(layoutMetaData, null);

            // Upload Layout File
            string errorMessage = string.Empty;
            // Payloads of 10 bytes or fewer count as failed exports; a null or empty array gives
            // the "invalid data size=0" message.
            if (fileData != null && fileData.Length > 10)
            {
                //upload the file, we need to wait here for the upload, then refresh the list
                var response = await WebClientManager.Instance.ExportFactoryLayoutAsync(
                    _baseModelId,
                    fileData,
                    false,
                    _nameInput.text,
                    Guid.NewGuid());
                // A null response and a response with an error string both count as failures, and
                // the error string is shown as returned.
                if (response == null)
                {
                    errorMessage = "Failed to create layout";
                }
                else if (!string.IsNullOrEmpty(response.error))
                {
                    errorMessage = response.error;
                }
            }
            else
            {
                errorMessage = $"Failed to create layout: invalid data size={(fileData == null ? 0 : fileData.Length)}";
            }

            // Update the Model Listing
            await Awaitable.MainThreadAsync();

            // Success is judged only by the absence of an error message.
            var isError = !string.IsNullOrEmpty(errorMessage);
            if (!isError)
            {
                await _refreshModelListingAsync!();
            }

            _busyPanel.SetActive(false);

            if (isError)
            {
                ShowError(errorMessage);
            }

            // The panel closes on success and on error alike.
            OnClose();
        }
    }
}
