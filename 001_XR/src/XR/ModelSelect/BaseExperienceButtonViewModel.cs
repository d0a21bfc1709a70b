using XR;
using XR.External;
using XR.General;
using XR.Utility;
using System;
using System.Collections;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace XR.ModelSelect
{
    /// <summary>
    /// Image and Button are required because Initialize fetches the Button with GetComponent and
    /// the tile's visuals and interactable state depend on it.
    /// </summary>
    [RequireComponent(typeof(Image), typeof(Button))]
    public class BaseExperienceButtonViewModel : MonoBehaviour, IPointerEnterHandler, IPointerClickHandler
    {
        [SerializeField] private TextMeshProUGUI _experienceNameText = default;
        [SerializeField] private TextMeshProUGUI _dateText = default;
        [SerializeField] private TextMeshProUGUI _modelNameText = default;
        [SerializeField] private Image _modelImage = default;
        [SerializeField] private ButtonBehaviour _buttonBehaviour = default;
        [SerializeField] private FileSelectBlockingPanel _blockingPanel = default;
        [SerializeField] private ProgressPanelViewModel _downloadToCacheProgressPanel = default;
        [Header("Indicator Elements")]
        [SerializeField] private GameObject _commonIcon = default;
        [Header("Sprites")]
        [SerializeField] private Sprite _noThumbnailImage = default;
        [SerializeField] private Sprite _folderSprite = default;
        [Header("Thumbnail Backing")]
        [SerializeField] private Image _thumbnailBackingImage = default;
        [SerializeField] private Sprite _thumbnailBackingSprite;
        [SerializeField] private FileCacheStatusIndicatorButton _cachedIndicatorButton = default;
        [Header("Project Folder View")]
        [SerializeField] private TextMeshProUGUI _projectFolderNameText = default;
        [SerializeField] private TextMeshProUGUI _projectFolderCountText = default;

        /// <summary>
        /// Set by Initialize, which runs from Awake or from the first SetFile, whichever comes
        /// first, so SetFile still works on an instance whose Awake has not run yet.
        /// </summary>
        private bool _initialized = false;

        private Experience _experience;
        private CADFile _associatedCADFile;
        private BaseSelectModelViewModel _linkedSelectModelVM;
        private FileCacheManager _cacheManager;

        private bool _isCached;
        /// <summary>
        /// Starts as None, so the first SetFile on an instance always clears the display through
        /// Deactivate.
        /// </summary>
        private EModelListingSelectableType _previousSelectableType;

        // From Paged Mode
        private ModelListingSelectable _modelListingSelectable;
        /// <summary>
        /// Only an experience sets this; it stays null for project folders, so cache download and
        /// removal do nothing on folder tiles.
        /// </summary>
        private ICacheableData _cacheableDataListing;

        protected Button _button;

        /// <summary>
        /// Sets the linked SelectModelViewModel and configures things
        /// </summary>
        /// <param name="selectModelVM"></param>
        public void SetLinkedSelectModelViewModel(BaseSelectModelViewModel selectModelVM)
        {
            _linkedSelectModelVM = selectModelVM;
        }

        /// <summary>
        /// Sets the Model Listing Selectable File and updates the display
        /// </summary>
        /// <param name="modelListingSelectable">The reference model listing selectable data</param>
        public virtual void SetFile(ModelListingSelectable modelListingSelectable)
        {
            // SetFile can arrive before Awake on a freshly instantiated tile, and without
            // Initialize _button would be null and Deactivate would return without clearing
            // anything.
            if (!_initialized)
                Initialize();

            // Cleared before anything else so a tile reused from an experience to a folder never
            // keeps the old cache target.
            _cacheableDataListing = null;

            // Handle setting from a ModelListingSelectable
            _modelListingSelectable = modelListingSelectable;

            // set up based on the content type: Project or Experience
            EModelListingSelectableType currentSelectableType = modelListingSelectable.SelectableType;

            // Deactivate to ensure we properly set things up by "refreshing" data on the display
            if (_previousSelectableType == EModelListingSelectableType.None ||
                (_previousSelectableType != EModelListingSelectableType.None &&
                _previousSelectableType != currentSelectableType))
                Deactivate();

            switch (currentSelectableType)
            {
                case EModelListingSelectableType.ProjectFolder:
                    SetProject(modelListingSelectable);
                    break;
                case EModelListingSelectableType.Experience:
                    SetExperience(modelListingSelectable);
                    break;
            }

            _previousSelectableType = currentSelectableType;
        }

        /// <summary>
        /// Disables/deactivates the button
        /// </summary>
        public void Deactivate()
        {
            // Before Initialize there is no button, so there is nothing set up to clear yet.
            if (_button == null)
                return;

            try
            {
                // Forces the progress panel into its finished state so a reused tile does not show
                // another item's download.
                _downloadToCacheProgressPanel.SetProgress(1, true);

                SetInteractable(false);
                _button.interactable = false;
                _experienceNameText.text = string.Empty;
                _dateText.text = string.Empty;
                _modelNameText.text = string.Empty;
                _experienceNameText.gameObject.SetActive(false);
                _dateText.gameObject.SetActive(false);
                _modelNameText.gameObject.SetActive(false);
                _projectFolderNameText.gameObject.SetActive(false);
                _projectFolderCountText.gameObject.SetActive(false);
                _cachedIndicatorButton.gameObject.SetActive(false);
                _modelImage.enabled = false;
                _commonIcon.SetActive(false);
                if (_blockingPanel != null)
                    _blockingPanel.SetPanelActiveState(false, "");

                SetThumbnailBackingImageState(false);

                // Clearing these references means OnSelect and the cache actions see no stale
                // experience after the tile is blanked.
                _experience = null;
                _associatedCADFile = null;
                _cacheableDataListing = null;
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// When the tile is not marked cached this starts a download, and when it is cached it
        /// removes the cache entry. Both handlers return early if there is no cacheable listing.
        /// </summary>
        public void OnCachedIndicatorButtonPressed()
        {
            if (!_isCached)
                DownloadLinkedExperienceToCache();
            else
                DeleteLinkedExperienceFromCache();
        }

        /// <summary>
        /// Selects this file and updates the select model vm accordingly
        /// </summary>
        public virtual async void OnSelect()
        {
            // This uses the listing from the most recent SetFile, so calling it before SetFile
            // throws.
            EModelListingSelectableType modelSelectableType = _modelListingSelectable.SelectableType;

            switch (modelSelectableType)
            {
                case EModelListingSelectableType.ProjectFolder:
                    ProjectFolder linkedProject = _modelListingSelectable as ProjectFolder;
                    _linkedSelectModelVM.ProjectTileSelected(linkedProject);
                    break;

                case EModelListingSelectableType.Experience:
                    // In paged mode the linked CAD file is fetched on demand here, replacing the
                    // reference taken in SetExperience. async void means any exception from the
                    // await is not returned to the caller, and the progress indicator is only
                    // hidden if the await completes.
                    if (PreferenceManager.Instance.UsePagedModelListing)
                    {
                        _linkedSelectModelVM.PagedModeProgressIndicator.ShowProgressIndeterminate("Acquiring Linked Model...");
                        AcquireCADFileResult acquireCADFIleResult = await BasePagedListingManager.Instance.AcquireIndividualCADFileAsync(_experience.GetLinkedModelGUID(), false, true);
                        _linkedSelectModelVM.PagedModeProgressIndicator.Hide();

                        _associatedCADFile = acquireCADFIleResult.CADFile;
                    }

                    _linkedSelectModelVM.TileSelected(_associatedCADFile, _experience);
                    break;
            }
        }

        /// <summary>
        /// Polls once per frame while progress is in [0, 1). A negative value means progress cannot
        /// be detected, and 1 means the download is done. The loop stops early if the tile is
        /// cleared or shows another listing.
        /// </summary>
        public IEnumerator MonitorDownloadToCache()
        {
            ICacheableData listing = _cacheableDataListing;

            if (_cacheableDataListing == null)
                yield break;

            if (_cacheableDataListing.DownloadToCacheProgress == 1)
                yield break; //Skip already downloaded items

            // Waits one frame so that a download started just before this call has time to report
            // progress in [0, 1). Without it the loop could exit at once and mark the item cached.
            yield return null; // Add extra delay

            while (_cacheableDataListing == listing && _cacheableDataListing.DownloadToCacheProgress >= 0 && _cacheableDataListing.DownloadToCacheProgress < 1)
            {
                _downloadToCacheProgressPanel.gameObject.SetActive(true);
                _downloadToCacheProgressPanel.SetProgress(_cacheableDataListing.DownloadToCacheProgress);

                yield return null;
            }

            _downloadToCacheProgressPanel.SetProgress(1);

            // When the tile was cleared or reused while the download ran, the cached indicator of
            // whatever the tile shows now is left unchanged.
            if (_cacheableDataListing == listing)
                SetFileCachedStatus(true);
        }

        /// <summary>
        /// Reacts to the pointer entering this element
        /// </summary>
        /// <param name="eventData"></param>
        public virtual void OnPointerEnter(PointerEventData eventData)
        {
            // Audio feedback plays only for interactable tiles, so blanked tiles stay silent.
            if (_button.interactable)
                AudioFeedbackManager.Instance.GazeOver(transform.position);

        }

        /// <summary>
        /// Reacts to the pointer clicking this element
        /// </summary>
        /// <param name="eventData"></param>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (_button.interactable)
                AudioFeedbackManager.Instance.Tap(transform.position);
        }

        #region Experiences Code

        /// <summary>
        /// Configures this view model to display a project
        /// </summary>
        /// <param name="modelListingSelectable"></param>
        private void SetProject(ModelListingSelectable modelListingSelectable)
        {
            var projectFolder = modelListingSelectable as ProjectFolder;

            _modelImage.color = Color.white;
            _modelImage.sprite = _folderSprite;

            string countText = string.Empty;
            // The count text uses the plural for 2 or more, the singular for exactly 1, and stays
            // empty for 0.
            if (projectFolder.SelectableCount > 1)
                countText = projectFolder.SelectableCount + " Experiences";
            else if (projectFolder.SelectableCount > 0)
                countText = projectFolder.SelectableCount + " Experience";

            _projectFolderCountText.text = countText;
            _projectFolderNameText.text = projectFolder.Name;

            _projectFolderNameText.gameObject.SetActive(true);
            _projectFolderCountText.gameObject.SetActive(true);

            _modelImage.enabled = true;
            SetInteractable(true);

            if (_button != null)
                _button.interactable = true;
        }

        /// <summary>
        /// Configures this view model to display an experience
        /// </summary>
        /// <param name="modelListingSelectable"></param>
        private void SetExperience(ModelListingSelectable modelListingSelectable)
        {
            var experience = modelListingSelectable as Experience;

            _experience = experience;
            _associatedCADFile = _experience.AssociatedCADFile;

            // Only experiences are cacheable, so this is the sole place where the cache target is
            // set.
            _cacheableDataListing = _experience;

            _cachedIndicatorButton.gameObject.SetActive(true);

            // The cache manager is looked up lazily, once per instance, when the first experience
            // is shown.
            if (_cacheManager == null)
                _cacheManager = Managers.Get<FileCacheManager>();

            bool allowToBeSelected = true;

            _modelImage.color = Color.white;
            SetThumbnailBackingImageState(false);

            _experienceNameText.text = _experience.Name;
            _dateText.text = _experience.ModifiedDate.ToDateTimeText();
            _experience.FileSize.ToSizeString();
            _modelNameText.text = _associatedCADFile.Name;

            if (_associatedCADFile.HasImage)
            {
                _modelImage.sprite = _associatedCADFile.ImageSprite;
                SetThumbnailBackingImageState(true);
            }
            else
                _modelImage.sprite = _noThumbnailImage;

            _experienceNameText.gameObject.SetActive(allowToBeSelected);
            _dateText.gameObject.SetActive(allowToBeSelected);
            _modelNameText.gameObject.SetActive(allowToBeSelected);

            _commonIcon.SetActive(_associatedCADFile.Folder == "Common");

            _modelImage.enabled = true;
            SetInteractable(true);

            if (_button != null)
                _button.interactable = true;

            // This is always true at this point because it was assigned just above, so the else
            // branch is not reached from here.
            if (_cacheableDataListing != null)
            {
                // For downloading
                bool allowProgressCheck = true;
                // Only Loading menus follow downloads already in progress. While one is running
                // the cached check and the offline block are skipped until the monitor finishes.
                if (_linkedSelectModelVM.SelectModelMenuType == EMenuType.Main)
                {
                    // Check if currently downloading - download progress is detectable and not yet complete
                    if (_cacheableDataListing.DownloadToCacheProgress >= 0 && _cacheableDataListing.DownloadToCacheProgress < 1)
                    {
                        allowProgressCheck = false;
                        // A coroutine will not start on an inactive GameObject, so the host view
                        // model is activated first.
                        if (!_linkedSelectModelVM.gameObject.activeInHierarchy)
                            _linkedSelectModelVM.gameObject.EnsureActive();

                        // The coroutine runs on the view model rather than on this tile, so it
                        // keeps running if this tile is deactivated, and it stops once the tile
                        // shows another item.
                        _linkedSelectModelVM.StartCoroutine(MonitorDownloadToCache());
                    }
                    else
                    {
                        // Show a complete version
                        _downloadToCacheProgressPanel.SetProgress(1, true);
                    }
                }

                if (allowProgressCheck)
                {
                    // For the offline block, an experience counts as available only if both the
                    // model file and the experience are cached. The indicator, however, reflects
                    // only the experience.
                    bool isCached = _cacheManager.GetFileCachedStatus(_associatedCADFile) && _cacheManager.GetExperienceCachedStatus(_experience);

                    SetFileCachedStatus(_cacheManager.GetExperienceCachedStatus(experience));

                    if (_blockingPanel != null)
                    {
                        _blockingPanel.SetPanelActiveState(false, "");

                        // When the web client is disabled, an experience with a non-empty Id is
                        // blocked unless it is fully cached.
                        if (_experience.Id != Guid.Empty && !WebClientManager.Instance.IsEnabled)
                            _blockingPanel.SetPanelActiveState(!isCached, "Experience not available in Cache");
                    }
                }
            }
            else
            {
                _downloadToCacheProgressPanel.SetProgress(1, true);
            }

            // Experience not allowed
            if (_blockingPanel != null)
            {
                // The license check runs after the cache check and can overwrite its blocking
                // message.
                EFeatureType featureType = BaseLicensingManager.Instance.GetFeatureFromExperienceType(_experience.ExperienceType);
                bool isLicensed = BaseLicensingManager.Instance.CheckUserFeatureAvailable(featureType);

                if (!isLicensed)
                {
                    string reason;

                    if (featureType == EFeatureType.Unsupported)
                        reason = "This experience is not supported";
                    else
                        reason = "User not licensed for " + BaseLicensingManager.Instance.GetFeatureNameFromFeatureType(featureType);

                    _blockingPanel.SetPanelActiveState(true, reason);
                }

                // The selectability block applies only in paged mode, and only if neither the
                // license check nor the cache check has already shown the panel.
                if (isLicensed && _linkedSelectModelVM.UsingPagedMode && !_blockingPanel.gameObject.activeSelf)
                {
                    _blockingPanel.SetPanelActiveState(!_experience.IsUserSelectable, "Experience not Selectable");
                }
            }
        }


        /// <summary>
        /// Configures the state of the thumbnail backing image
        /// </summary>
        /// <param name="active">True to show the backing, false to hide it</param>
        private void SetThumbnailBackingImageState(bool active)
        {
            _thumbnailBackingImage.gameObject.SetActive(active);

            if (active)
                _thumbnailBackingImage.sprite = _thumbnailBackingSprite;
        }

        /// <summary>
        /// Downloads the linked experience to the local cache
        /// </summary>
        private void DownloadLinkedExperienceToCache()
        {
            if (_cacheableDataListing == null)
                return;

            // A new download starts only when none is in progress, meaning progress is negative or
            // at least 1. Otherwise clicking twice would start parallel downloads.
            if (!(_cacheableDataListing.DownloadToCacheProgress >= 0 && _cacheableDataListing.DownloadToCacheProgress < 1))
            {
                // The download runs on a thread-pool thread and is not awaited, so completion is
                // only seen through polled progress in MonitorDownloadToCache.
                System.Threading.Tasks.Task.Run(async () =>
                {
                    await _cacheableDataListing.DownloadToCacheAsync();
                });

                _linkedSelectModelVM.StartCoroutine(MonitorDownloadToCache());
            }
        }

        /// <summary>
        /// Deletes the linked experience from the local cache
        /// </summary>
        private void DeleteLinkedExperienceFromCache()
        {
            if (_cacheableDataListing == null)
                return;

            _cacheableDataListing.RemoveFromCache();
            SetFileCachedStatus(false);

            // In cached-only view the removed item must disappear, so the listing is rebuilt.
            if (_linkedSelectModelVM.ShowCachedFilesOnly)
                _linkedSelectModelVM.RefreshModelData();
        }

        /// <summary>
        /// Configures the indicator associated with the cached state of a experience
        /// </summary>
        /// <param name="fileIsCached">True if the linked file is cached, false if not</param>
        private void SetFileCachedStatus(bool fileIsCached)
        {
            _isCached = fileIsCached;

            _cachedIndicatorButton.gameObject.SetActive(true);
            _cachedIndicatorButton.SetFileCachedStatus(_isCached);
        }

        #endregion

        /// <summary>
        /// Sets whether this element is "visually" interactable (does not hide when not interactable. if that behaviour is needed, use the Selectable's interactable setter)
        /// </summary>
        /// <param name="interactable">True if is interactable</param>
        private void SetInteractable(bool interactable)
        {
            // When a ButtonBehaviour exists, only it is changed, and the Button's own interactable
            // is left alone. That is why callers also set _button.interactable.
            if (_buttonBehaviour != null)
                _buttonBehaviour.interactable = interactable;
            else
            {
                if (_button != null)
                    _button.interactable = interactable;
            }
        }

        private void Initialize()
        {
            _button = GetComponent<Button>();
            // The indicator button is given direct callbacks for download and delete, separate
            // from OnCachedIndicatorButtonPressed.
            _cachedIndicatorButton.SetActions(DownloadLinkedExperienceToCache, DeleteLinkedExperienceFromCache);
            _initialized = true;
        }

        protected virtual void Awake()
        {
            if (!_initialized)
                Initialize();
        }
    }
}
