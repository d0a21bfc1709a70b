using System;
using System.Threading.Tasks;
using Solrelia.PathAnalysis;
using UnityEngine;
using XR.ProductionLayout;

namespace XR.External
{
    /// <summary>
    /// Single active instance registered in Awake; the cast there assumes the component is actually
    /// a SaveExperienceManager.
    /// </summary>
    public class BaseSaveExperienceManager : MonoBehaviour
    {
        public static SaveExperienceManager Instance;

        /// <summary>
        /// The current experience file loader.
        /// Will be a <see cref="LoadProductionLayoutFile"/> for production layouts, and <see cref="LoadExperienceFile"/> for other experiences.
        /// </summary>
        private IExperienceFileLoader _currentExperienceFileLoader;

        /// <summary>
        /// These hold the last request's options, so a second save started before the first
        /// finishes overwrites them for both.
        /// </summary>
        private bool _saveAsNew;
        private string _saveNameOverride = string.Empty;

        /// <summary>
        /// Sets up the save experience manager to be ready to save the loaded file again.
        /// </summary>
        /// <param name="experienceFileLoader">The experience file loaded, or null if the current session doesn't require a file.</param>
        public void SetLoadedExperienceProperties(IExperienceFileLoader experienceFileLoader)
        {
            _currentExperienceFileLoader = experienceFileLoader;
        }

        /// <summary>
        ///     Save the current experience.
        /// </summary>
        public void SaveCurrentExperience(Action onComplete, bool saveAsNew = false, string saveNameOverride = "", Func<SaveExperienceResponse, Task> saveCompleteHandler = null, bool showUI = true)
        {
            // Same path as SaveAsNewExperience; only the saveAsNew argument decides which kind of
            // save happens.
            MonitorBackgroundSaveAsync(onComplete, saveAsNew, saveNameOverride, saveCompleteHandler, showUI);
        }

        /// <summary>
        ///     Save the current experience into a new file.
        /// </summary>
        public void SaveAsNewExperience(Action onComplete, bool saveAsNew = false, string saveNameOverride = "", Func<SaveExperienceResponse, Task> saveCompleteHandler = null, bool showUI = true)
        {
            MonitorBackgroundSaveAsync(onComplete, true, saveNameOverride, saveCompleteHandler, showUI);
        }

        /// <summary>
        /// Saves the current layout while updating a progress indicator.
        /// </summary>
        /// <param name="onComplete">Executed when the save has completed.</param>
        /// <param name="saveAsNew">Set true if the experience will be saved as a new experience.</param>
        /// <param name="saveNameOverride">Override the save name also known as experienceName field for exporting the File.</param>
        /// <param name="saveCompleteHandler">Method to handle the return of the SaveExperienceResponse.</param>
        private async void MonitorBackgroundSaveAsync(Action onComplete, bool saveAsNew = false, string saveNameOverride = "", Func<SaveExperienceResponse, Task> saveCompleteHandler = null, bool showUI = true)
        {
            // async void: exceptions here are not returned to the caller; they are logged and
            // onComplete is still invoked.
            _saveAsNew = saveAsNew;
            _saveNameOverride = saveNameOverride;
            string progressTitle = saveAsNew ? "Saving As New Layout..." : "Saving Current Layout";
            if (showUI)
            {
                ApplicationManager.Instance.ProgressIndicator.ShowProgress(progressTitle);
                ApplicationManager.Instance.ProgressIndicator.SetProgress(0.0f);
            }

            if (saveAsNew)
            {
                // Components are marked before the layout is gathered, so the snapshot below
                // reflects the save-as-new state.
                BaseComponentManagerBase.Instance.SetSaveAsNewComponentStatus();
            }

            try
            {
                var pathAnalysisManager = Solrelia.PathAnalysis.PathAnalysisManager.Instance;
                var definitions = await BaseComponentManagerBase.Instance.GetPathAnalysisDefinitionsAsync();
                // Definitions are fetched and given global positions before the layout is read.
                pathAnalysisManager.EnsureDefinitionsContainGlobalPositions(definitions);

                var updatedLayoutData = await BaseComponentManagerBase.Instance.GetUpdatedLayoutAsync();

                await LayoutBackgroundSaveAsync(updatedLayoutData, saveCompleteHandler);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }

            if (showUI)
            {
                // Progress is set to 1.0 but the indicator is not hidden here.
                ApplicationManager.Instance.ProgressIndicator.SetProgress(1.0f);
            }

            onComplete?.Invoke();
        }

        protected virtual Layout UpdateLayout(object[] updatedLayoutData)
        {
            // Only valid when the loader is a LoadProductionLayoutFile; any other loader makes
            // this null and throws.
            var currentLayout = (_currentExperienceFileLoader as LoadProductionLayoutFile).ProductionLayout;
            currentLayout.SetLayoutSourceType(LayoutSourceType.XRClientSave);
            // Parts are cleared first so a save replaces them rather than appending; index 0 may
            // be null, leaving the list empty.
            currentLayout.BaseDisassembledParts.Clear();
            if (updatedLayoutData[0] != null)
            {
                currentLayout.BaseDisassembledParts.AddRange((System.Collections.Generic.List<DisassembledSceneryStruct>)updatedLayoutData[0]);
            }

            currentLayout.Components = (LayoutComponent[])updatedLayoutData[1];
            return currentLayout;
        }

        private async Task LayoutBackgroundSaveAsync(object[] updatedLayoutData, Func<SaveExperienceResponse, Task> saveCompleteHandler)
        {
            var currentLayout = UpdateLayout(updatedLayoutData);
            // Index 2 of the layout data is not used here; 3 and 4 hold definitions and tool
            // lines.
            var definitions = (System.Collections.Generic.List<PathAnalysisDefinition>)updatedLayoutData[3];
            var toolLines = (MeshLineRenderer.ToolLines)updatedLayoutData[4];
            var layoutData = new SaveLayout().SaveToZipBytes(currentLayout, definitions, toolLines);

            SaveExperienceResponse response;
            // Output of 10 bytes or fewer is treated as a failed archive and never sent to the
            // server.
            if (layoutData != null && layoutData.Length > 10)
            {
                string experienceName = _saveNameOverride;
                Guid experienceId = Guid.NewGuid();
                // An overwrite reuses the loaded experience's name and id, ignoring
                // _saveNameOverride and the fresh Guid.
                if (!_saveAsNew)
                {
                    experienceName = ExperienceData.Experience.Name;
                    experienceId = ExperienceData.Experience.Id;
                }

                if (!_saveAsNew && string.IsNullOrEmpty(experienceName))
                {
                    Debug.LogError("Overwrite save requested, but no experience name has been acquired, so WebClientManager will incorrectly treat as Save As New");
                }

                response = await WebClientManager.Instance.ExportFactoryLayoutAsync(ApplicationManager.Instance.CurrentBaseCADFile.Id,
                    layoutData,
                    !_saveAsNew,
                    experienceName,
                    experienceId);
            }
            else
            {
                response = new SaveExperienceResponse
                {
                    error = "Error: Failed to create Layout data."
                };
            }

            // The handler gets a response on failure too; the error field is the only signal of
            // failure.
            if (saveCompleteHandler != null)
            {
                await saveCompleteHandler(response);
            }
        }

        private void Awake()
        {
            Instance = (SaveExperienceManager)this;
        }

        private void OnDestroy()
        {
            if (Instance == (SaveExperienceManager)this)
            {
                Instance = null;
            }
        }
    }
}
