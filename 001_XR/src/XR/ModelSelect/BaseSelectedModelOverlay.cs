/*
 * Shows one CAD file's name, size and date and a searchable, sortable list of its user-selectable
 * experiences and outputs, and sends the user's choice back to the linked select-model panel.
 * Initialise must run once before Display. Display fills the header, merges experiences and
 * outputs into one array, sorts it and rebuilds the list, and Hide clears it all again. The list
 * reuses a growing pool of buttons: each rebuild relinks the first N buttons to the filtered files
 * and unlinks the rest. After a successful delete, RefreshModelListingAsync reloads the file and
 * marks the data as changed, so the next Hide pushes the new data to the linked panel.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using XR.External;
using XR.General;
using XR.UI;
using TMPro;
using UnityEngine;
using XR.Utility;

namespace XR.ModelSelect
{
    public class BaseSelectedModelOverlay : MonoBehaviour
    {
        [SerializeField] private TMP_Text _modelNameText = null;
        [SerializeField] private TMP_Text _modelSizeText = null;
        [SerializeField] private TMP_Text _modelDateText = null;

        [Header("Experience Listing")]
        [SerializeField] private Transform _additionalFileButtonContainer = null;
        [SerializeField] private AdditionalFileSelectionButton _additionalFileSelectionButtonPrefab = null;
        [SerializeField] private GameObject _noExperiencesMessage = null;
        [SerializeField] private UnityEngine.UI.ScrollRect _experienceScrollRect = null;

        /// <summary>
        /// Button pool in display order. It only grows, and a button's index is the list position
        /// it is linked to.
        /// </summary>
        private List<AdditionalFileSelectionButton> _instantiatedAdditionalFileButtons = new();

        [Header("Experience Sorting")]
        [SerializeField] protected SortButton _sortNameButton = null;
        [SerializeField] protected SortButton _sortDateButton = null;
        /// <summary>
        /// Persists across Display calls, so a reopened overlay keeps the last sort the user chose.
        /// </summary>
        private SortType _currentSortType = SortType.DateDes;

        [SerializeField] private BaseTSInputField _searchInputField = null;
        [SerializeField] private GameObject _clearSearchButton = null;

        [Header("Visualization Blocking Panel")]
        [SerializeField] protected FileSelectBlockingPanel _visBlockingPanel = null;

        protected FileCacheManager _cacheManager = null;
        protected SelectModelViewModel _linkedSelectModelPanel = null;

        protected CADFile _currentCADFile = null;
        private ModelAdditionalFile[] _modelAdditionalFiles = null;

        private bool _hasInitialised = false;
        /// <summary>
        /// Set only after RefreshModelListingAsync redisplays a reloaded file, and consumed by
        /// Hide.
        /// </summary>
        private bool _hasDataChanged = false;
        /// <summary>
        /// Kept so that buttons linked during later rebuilds get the same delete-button state as
        /// existing ones.
        /// </summary>
        private bool _isInManageMode = false;

        public void Initialise(SelectModelViewModel selectModelPanel)
        {
            // Repeat calls do nothing, so the panel and cache manager from the first call stay in
            // use.
            if (!_hasInitialised)
            {
                _cacheManager = Managers.Get<FileCacheManager>();
                _linkedSelectModelPanel = selectModelPanel;

                // Clears whatever the container already holds, so the pool starts empty and pool
                // indexes match the container's content.
                foreach (Transform child in _additionalFileButtonContainer)
                {
                    Destroy(child.gameObject);
                }

                _currentSortType = SortType.DateDes;
                SetSortButtonStates();
                _hasInitialised = true;
            }
        }

        public virtual void Display(CADFile file)
        {
            _currentCADFile = file;
            _modelNameText.text = file.Name;
            _modelSizeText.text = file.FileSize.ToSizeString();
            _modelDateText.text = file.ModifiedDate.ToDateTimeText();
            _hasDataChanged = false;

            // Each experience is tagged with its owning file before being merged with the outputs.
            Experience[] experiences = AdditionalFileHelper.GetUserSelectableExperiences(file.Experiences);
            if (experiences != null)
            {
                for (int i = 0; i < experiences.Length; i++)
                {
                    experiences[i].AssociatedCADFile = file;
                }
            }

            Output[] outputs = AdditionalFileHelper.GetUserSelectableOutputs(file.Outputs);
            // Experiences come first and outputs after, but the sort below reorders the whole
            // array.
            var combined = experiences.ToList<ModelAdditionalFile>();
            combined.AddRange(outputs.ToList<ModelAdditionalFile>());
            _modelAdditionalFiles = combined.ToArray();

            // Values are maintained from the last time the button was used
            UpdateAdditionalFileListingSort();
            UpdateClearSearchButton();

            EFeatureType featureType = EFeatureType.Visualization;
            // Without the Visualization feature, the blocking panel covers the overlay with a
            // message. Otherwise it is hidden.
            if (!BaseLicensingManager.Instance.CheckUserFeatureAvailable(featureType))
            {
                _visBlockingPanel.SetPanelActiveState(true, "User not licensed for Visualization");
            }
            else
            {
                _visBlockingPanel.SetPanelActiveState(false);
            }

            gameObject.SetActive(true);
        }

        public virtual void Hide()
        {
            gameObject.SetActive(false);
            // Runs before _currentCADFile is cleared below, because the linked panel needs the
            // reloaded file.
            if (_hasDataChanged)
            {
                _hasDataChanged = false;
                _linkedSelectModelPanel.UpdateSelectedModel(_currentCADFile);
                _linkedSelectModelPanel.RefreshModelData();
            }

            _currentCADFile = null;
            _modelAdditionalFiles = null;

            _modelNameText.text = "";
            _modelSizeText.text = "";
            _modelDateText.text = "";

            // Written without notification, so OnSearchInputFieldValueChanged does not rebuild the
            // list after the file array has been cleared.
            _searchInputField.SetTextWithoutNotify("");
            UpdateClearSearchButton();
        }

        public void OnCloseButtonPressed()
        {
            Hide();
        }

        public void OnVisualisationButtonPressed()
        {
            _linkedSelectModelPanel.LoadModel(_currentCADFile, null);
            Hide();
        }

        public void OnExperienceSelected(Experience selectedExperience)
        {
            _linkedSelectModelPanel.LoadModel(_currentCADFile, selectedExperience);
            Hide();
        }

        public void OnOutputSelected(Output output, CADFile file)
        {
            _linkedSelectModelPanel.LoadModelOutput(output, file);
            Hide();
        }

        public virtual void OnSortNameButtonPressed()
        {
            _sortDateButton.SetButtonUnselected();
            // The direction comes from the name button's own SortDescending state. The date button
            // is deselected so only one sort shows as active.
            _currentSortType = _sortNameButton.SortDescending ? SortType.NameDes : SortType.NameAsc;

            UpdateAdditionalFileListingSort();
        }

        public virtual void OnSortDateButtonPressed()
        {
            _sortNameButton.SetButtonUnselected();
            _currentSortType = _sortDateButton.SortDescending ? SortType.DateDes : SortType.DateAsc;

            UpdateAdditionalFileListingSort();
        }

        public void OnSearchInputFieldValueChanged()
        {
            // Scrolls back to the top before the filtered list is rebuilt, so the view does not
            // start partway down a shorter list.
            ResetAdditionalFileScrollBar();
            UpdateAdditionalFileListing();
            UpdateClearSearchButton();
        }

        public virtual async Awaitable<string> DeleteExperienceAsync(System.Guid experienceId)
        {
            string result = await WebClientManager.Instance.DeleteExperienceAsync(experienceId);

            // A null or empty result counts as success and triggers a reload. Any other result is
            // returned to the caller without reloading.
            if (string.IsNullOrEmpty(result))
            {
                await RefreshModelListingAsync();
            }

            return result;
        }

        public virtual void OnClearSearchButtonPressed()
        {
            _searchInputField.text = "";
            UpdateClearSearchButton();
        }

        public void OnManageToggleChanged(bool isInManageMode)
        {
            _isInManageMode = isInManageMode;

            foreach (var button in _instantiatedAdditionalFileButtons)
            {
                button.SetDeleteButtonState(isInManageMode);
            }
        }

        public virtual void SetLayoutOptions(bool isLayout)
        {

        }

        /// <summary>
        /// Filters the sorted array by the search text, then links buttons in order. For example,
        /// with 5 pooled buttons and 3 matches, buttons 0 to 2 are relinked and the loop below
        /// unlinks buttons 4 and 3.
        /// </summary>
        protected void UpdateAdditionalFileListing()
        {
            if (_instantiatedAdditionalFileButtons == null)
            {
                _instantiatedAdditionalFileButtons = new List<AdditionalFileSelectionButton>();
            }

            ModelAdditionalFile[] filteredAdditionalFile = GetFilteredAdditionalFiles(_modelAdditionalFiles);
            bool isLayout = false;

            int buttonIndex = 0;
            foreach (ModelAdditionalFile additionalFile in filteredAdditionalFile)
            {
                if (additionalFile is Output)
                {
                    // Each output is given the CAD file's modified date.
                    additionalFile.ModifiedDate = _currentCADFile.ModifiedDate;
                }
                else if (additionalFile is Experience experience && experience.ExperienceType == EExperienceType.Layout)
                {
                    // Set when any filtered experience is a Layout. The base SetLayoutOptions
                    // ignores it, so only subclasses act on it.
                    isLayout = true;
                }

                AdditionalFileSelectionButton button = PrepareAdditionalFileSelectionButton(buttonIndex);
                button.LinkAdditionalFile(additionalFile, _currentCADFile);
                button.SetDeleteButtonState(_isInManageMode);

                buttonIndex++;
            }

            SetLayoutOptions(isLayout);

            if (filteredAdditionalFile.Length < _instantiatedAdditionalFileButtons.Count)
            {
                for (int i = _instantiatedAdditionalFileButtons.Count - 1; i > filteredAdditionalFile.Length - 1; i--)
                {
                    _instantiatedAdditionalFileButtons[i].UnlinkAdditionalFile();
                }
            }

            // The empty message shows exactly when no file was linked, whether the file has none
            // or the search matched none.
            _noExperiencesMessage.SetActive(buttonIndex < 1);
        }

        private AdditionalFileSelectionButton PrepareAdditionalFileSelectionButton(int count)
        {
            AdditionalFileSelectionButton additionalFileButton;
            // Indexes are requested in order from 0. A missing index is therefore always the next
            // one, and the newly added button lands at position count.
            if (count + 1 > _instantiatedAdditionalFileButtons.Count)
            {
                additionalFileButton = Instantiate(_additionalFileSelectionButtonPrefab, _additionalFileButtonContainer).GetComponent<AdditionalFileSelectionButton>();
                // The prefab is initialised with the subclass view model from
                // GetModelButtonViewModel, which is null in this base class.
                additionalFileButton.Initialise(this as SelectedModelOverlay, _cacheManager, this.GetModelButtonViewModel());
                _instantiatedAdditionalFileButtons.Add(additionalFileButton);
            }
            else
            {
                additionalFileButton = _instantiatedAdditionalFileButtons[count];
            }
            return additionalFileButton;
        }

        protected virtual ModelButtonViewModel GetModelButtonViewModel()
        {
            return null;
        }

        private void UpdateAdditionalFileListingSort()
        {
            if (_modelAdditionalFiles != null)
            {
                // Sorts in place, so later search rebuilds keep this order without sorting again.
                System.Array.Sort(_modelAdditionalFiles, new AdditionalFileSorter(_currentSortType));
            }
            ResetAdditionalFileScrollBar();
            UpdateAdditionalFileListing();
        }

        private ModelAdditionalFile[] GetFilteredAdditionalFiles(ModelAdditionalFile[] allDisplayAdditionalFiles)
        {
            // Works on a copy so the stored array is never filtered. A null array gives an empty
            // list.
            List<ModelAdditionalFile> displayAdditionalFile = new(allDisplayAdditionalFiles ?? new ModelAdditionalFile[0]);

            if (!string.IsNullOrEmpty(_searchInputField.text))
            {
                // Iterates backwards so RemoveAt does not shift items that are still unchecked.
                // Matching is a substring test that ignores case, so "lay" keeps "Layout A".
                for (int i = displayAdditionalFile.Count - 1; i >= 0; i--)
                {
                    if (displayAdditionalFile[i].Name.IndexOf(_searchInputField.text, System.StringComparison.CurrentCultureIgnoreCase) < 0)
                    {
                        displayAdditionalFile.RemoveAt(i);
                    }
                }
            }
            return displayAdditionalFile.ToArray();
        }

        private void ResetAdditionalFileScrollBar()
        {
            // In a Unity ScrollRect, a vertical normalized position of 1 is the top.
            _experienceScrollRect.verticalNormalizedPosition = 1.0f;
        }

        private void UpdateClearSearchButton()
        {
            _clearSearchButton.SetActive(_searchInputField.text.Length > 0);
        }

        private void SetSortButtonStates()
        {
            // Both buttons are cleared first, then only the one matching the current sort is
            // selected. The boolean argument means descending.
            _sortNameButton.SetButtonUnselected();
            _sortDateButton.SetButtonUnselected();

            switch (_currentSortType)
            {
                case SortType.NameAsc:
                    _sortNameButton.SetInitialSelectedSortButton(false);
                    break;
                case SortType.NameDes:
                    _sortNameButton.SetInitialSelectedSortButton(true);
                    break;
                case SortType.DateAsc:
                    _sortDateButton.SetInitialSelectedSortButton(false);
                    break;
                case SortType.DateDes:
                    _sortDateButton.SetInitialSelectedSortButton(true);
                    break;
                default:
                    Debug.LogError("Unsupported sort type");
                    break;
            }
        }

        protected async Task RefreshModelListingAsync()
        {
            // The file is captured before any await, so the code can tell afterwards whether the
            // overlay moved to another file or was closed.
            CADFile file = _currentCADFile;
            await Task.Delay(500);

            // Waits half a second, then fetches this one file by Id.
            AcquireCADFileResult result = await BasePagedListingManager.Instance.AcquireIndividualCADFileAsync(file.Id, true, true);
            if (result.CADFile != null)
            {
                // Returns to Unity's main thread before touching UI objects.
                await Awaitable.MainThreadAsync();

                if (_currentCADFile != file)
                {
                    // The overlay was closed or moved to another model meanwhile, so only the
                    // linked panel is refreshed.
                    _linkedSelectModelPanel.UpdateSelectedModel(result.CADFile);
                    _linkedSelectModelPanel.RefreshModelData();
                    return;
                }

                // Display resets _hasDataChanged, so the flag is set afterwards.
                Display(result.CADFile);
                _hasDataChanged = true;
            }
            else
            {
                Debug.LogWarning("[Overlay] Failed to get mode data!");
            }
        }
    }
}
