/*
 * Runs a save prompt. Show fills the title, experience name and a saved or opened time, stores
 * three callbacks and activates the panel; one of four button handlers then dismisses it. Save as
 * new, overwrite and do not save each invoke the callback stored by the latest Show, so Show must
 * run before any button is pressed, while cancel dismisses without calling anything. A warning
 * section appears only when the path analysis manager exists and reports unsaved changes.
 */
using System;
using TMPro;
using Solrelia.PathAnalysis;
using UnityEngine;
using XR.Utility;

namespace XR.ProductionLayout
{
    /// <summary>
    /// Controls a user-wide UI element to warn of unsaved changes, and prompt the user to save
    /// </summary>
    public class LayoutSaveQuestionPanel : MonoBehaviour
    {
        [SerializeField]
        private TMP_Text _titleBarText;
        
        [Header("Experience Name")]
        [SerializeField]
        private TMP_Text _layoutNameHintText;
        [SerializeField]
        private TMP_Text _layoutNameText;
        
        [Header("Time Saved")]
        [SerializeField]
        private TMP_Text _layoutTimeSavedHintText;
        [SerializeField]
        private TMP_Text _layoutTimeSavedText;
        
        [Header("Unsaved Path Analysis Warning")]
        [SerializeField]
        private GameObject _unsavedPathAnalysisWarningPanel;
        [SerializeField]
        private TMP_Text _unsavedPathAnalysisWarningBodyText;
        
        private Action _saveAsNewCallback;
        private Action _saveOverwriteCallback;
        private Action _doNotSaveCallback;

        /// <summary>
        /// Shows this panel
        /// </summary>
        public void Show(string experienceType, XRServer.LayoutSaveInfo saveInfo, Action SaveAsNewCallback, Action SaveOverwriteCallback, Action DoNotSaveCallback)
        {
            _titleBarText.text = $"Save {experienceType}?";
            
            _saveAsNewCallback = SaveAsNewCallback;
            _saveOverwriteCallback = SaveOverwriteCallback;
            _doNotSaveCallback = DoNotSaveCallback;
            
            _layoutNameHintText.text = $"Current {experienceType}:";
            _layoutNameText.text = saveInfo.ExperienceName;
            
            // The hint reads "Last Saved:" once saved and "Time Opened:" otherwise, while the same
            // LastModificationTime fills the value either way.
            _layoutTimeSavedHintText.text = saveInfo.HasBeenSaved ? "Last Saved:" : "Time Opened:";
            SetTimeLastSavedText(saveInfo.LastModificationTime);
            
            UpdateUnsavedPathAnalysisWarningVisibility();
            
            gameObject.EnsureActive();
        }
        private void SetTimeLastSavedText(DateTime lastSavedTime)
        {
            // Converts to local time and prints day, short month name, four-digit year and a
            // 24-hour time with seconds.
            _layoutTimeSavedText.text = $"{lastSavedTime.ToLocalTime():dd MMM yyyy HH:mm:ss}";
        }
        
        /// <summary>
        /// If there are unsaved path analysis changes, show the warning panel
        /// </summary>
        private void UpdateUnsavedPathAnalysisWarningVisibility()
        {
            var pathAnalysisManager = PathAnalysisManager.Instance;
            // Starts false so a missing manager or no unsaved changes hides the warning, rather
            // than leaving it as an earlier Show set it.
            var warningPanelEnabled = false;
            
            if(pathAnalysisManager != null && pathAnalysisManager.HasUnsavedChanges)
            {
                // Recordings plus deletions decide the wording: a total of 1 gives "has" and "this
                // change", any other total, such as 2, gives "have" and "these changes".
                var unsavedChangesCount = pathAnalysisManager.UnsavedPathRecordingsCount + pathAnalysisManager.UnsavedDeletionsCount;
                
                _unsavedPathAnalysisWarningBodyText.text = $"{pathAnalysisManager.GetUnsavedContentString()} {(unsavedChangesCount == 1 ? "has" : "have")} not been saved to a Layout\\n\r\n\t\t\t\t\t\t\tSave the Layout to retain {(unsavedChangesCount == 1 ? "this change" : "these changes")}";
                
                warningPanelEnabled = true;
            }
            
            _unsavedPathAnalysisWarningPanel.SetActive(warningPanelEnabled);
        }
        
        public void OnSaveAsNewButtonPressed()
        {
            // Deactivation comes before the callback, so the callback runs with the panel already
            // dismissed.
            gameObject.DeactivateParentHierarchy();
            _saveAsNewCallback();
        }
        
        public void OnSaveOverwriteButtonPressed()
        {
            gameObject.DeactivateParentHierarchy();
            _saveOverwriteCallback();
        }
        
        public void OnDoNotSaveButtonPressed()
        {
            gameObject.DeactivateParentHierarchy();

            _doNotSaveCallback();
        }
        
        public void OnCancelButtonPressed()
        {
            // Dismisses only; none of the stored callbacks runs.
            gameObject.DeactivateParentHierarchy();
        }
    }
}
