/*
 * Drives one tile in the model selection list. SetFile routes a listing item to a type-specific
 * setup for a project folder, CAD file, guide or panoramic item, which fills the name, size,
 * thumbnail, indicator icons and cache state. OnSelect hands the item back to the linked
 * select-model view model by the same type. Tiles are reused, so SetFile clears the tile through
 * Deactivate when no earlier type was recorded or the type changes. Initialize wires download and
 * delete to the cache indicator, and MonitorDownloadToCache polls download progress each frame on
 * the linked view model's coroutine runner before asking that view model to rebuild its buttons.
 * The link must be set before OnSelect and before SetFile is given a CAD file, guide or panoramic
 * item, since those paths dereference it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.External;
using XR.General;
using XR.ProductionLayout;
using XR.Utility;

namespace XR.ModelSelect
{
    /// <summary>
    /// Tiles rely on the required Button: Initialize reads it, and Deactivate does nothing until it
    /// has been found.
    /// </summary>
    [RequireComponent(typeof(Image), typeof(Button))]
    public class BaseModelButtonViewModel : MonoBehaviour
    {
        /// <summary>
        /// When false, the cache indicator button is never shown or wired, so
        /// _cachedIndicatorButton may stay unassigned; every use of it is guarded by this flag.
        /// </summary>
        [SerializeField] private bool CanDownloadToCache;
        [SerializeField] private TMP_Text nameText;
        [SerializeField] private TMP_Text sizeText;
        [SerializeField] private Image modelImage;
        [SerializeField] private Image guideImage;
        [SerializeField] private ButtonBehaviour _buttonBehaviour;
        /// <summary>
        /// Shared with subclasses; the cache setups clear it and, while the web client is disabled,
        /// show it over items that are not in the cache.
        /// </summary>
        [SerializeField] protected FileSelectBlockingPanel _blockingPanel;

        [Header("Indicator Elements")]
        [SerializeField] private ModelButtonTextTooltip experienceCountTooltip;
        [SerializeField] private GameObject commonIcon;
        [SerializeField] private GameObject animationIcon;
        [SerializeField] private GameObject ungroupIcon;
        [SerializeField] private GameObject outputIcon;
        [SerializeField] private TMP_Dropdown experienceDropdown;
        [SerializeField] private ProgressPanelViewModel _downloadToCacheProgressPanel;

        [Header("Sprites")]
        [SerializeField] private Sprite noThumbnailImage;
        [SerializeField] private Sprite folderSprite;
        [SerializeField] private Sprite manikinSprite;
        [SerializeField] private Sprite pointCloudImage;
        [SerializeField] private Sprite _panoramicImageSprite;

        [Header("Thumbnail Backing")]
        [SerializeField] private Image thumbnailBackingImage;
        [SerializeField] private Sprite thumbnailBackingSprite;

        [SerializeField] private FileCacheStatusIndicatorButton _cachedIndicatorButton;

        /// <summary>
        /// Set by Initialize, which runs from either Awake or the first SetFile, whichever comes
        /// first.
        /// </summary>
        private bool _initialized = false;
        protected Button _button;
        /// <summary>
        /// Read by SetCADFile to make a Snapshots experience the dropdown default; it is protected
        /// so subclasses can set it.
        /// </summary>
        protected bool _isSnapshotsDefault;
        private CADFile _file;
        /// <summary>
        /// True when the CAD file was shown with isGuide; OnSelect then sends the file's first
        /// Guide experience along with it.
        /// </summary>
        private bool _guideView;
        private bool _isPanorama;
        protected Color _projectImageColour = new Color(1, 1, 1, 0.9f);
        protected BaseSelectModelViewModel _linkedSelectModelVM;
        /// <summary>
        /// Looked up lazily from Managers by the CAD, guide and panoramic setups, so it stays null
        /// on a tile that has only shown project folders.
        /// </summary>
        private FileCacheManager _cacheManager;
        /// <summary>
        /// Type passed to the last SetFile; compared against the new type to decide whether the
        /// tile must be cleared first.
        /// </summary>
        private EModelListingSelectableType _previousSelectableType;
        
        // Variables to retain references to the various objects this viewmodel represents.
        private ModelListingSelectable _modelListingSelectable;
        /// <summary>
        /// Non-null only while the tile shows a CAD file, guide or panoramic item; the download,
        /// delete and monitor code all return early when it is null.
        /// </summary>
        private ICacheableData _cacheableDataListing;

        public CADFile CADFile => _file;
        /// <summary>
        /// Last status passed to SetFileCachedStatus; UpdateCADFileCachedStatus compares the cache
        /// manager's answer against it to detect a change.
        /// </summary>
        public bool IsCached { get; private set; }

        public void SetLinkedSelectModelViewModel(BaseSelectModelViewModel selectModelVM)
        {
            _linkedSelectModelVM = selectModelVM;
        }

        /// <summary>
        /// Sets all UI elements, used for the model selection items.
        /// </summary>
        /// <param name="modelListingSelectable">The CAD Model file.</param>
        /// <param name="isLibrary">Is the model part of a library.</param>
        /// <param name="isGuide"></param>
        public virtual void SetFile(ModelListingSelectable modelListingSelectable, bool isLibrary = false, bool isGuide = false)
        {
            // SetFile can arrive before Awake when the tile's GameObject has never been active,
            // because Unity runs Awake only on first activation; initializing here makes sure
            // _button and the indicator actions exist.
            if (!_initialized)
            {
                Initialize();
            }

            // Cleared up front so a type whose setup does not assign it, such as a project folder,
            // leaves no cache actions pointing at the previous item.
            _cacheableDataListing = null;
            _modelListingSelectable = modelListingSelectable;
            
            EModelListingSelectableType selectableType = modelListingSelectable.SelectableType;
            // The tile is fully reset when the previous type was None or differs from the new one.
            // Reusing a tile for the same type skips Deactivate, so the setup method alone must
            // overwrite whatever it shows. Example: a folder followed by a CAD file resets the
            // tile, while a CAD file followed by a CAD file does not.
            if (_previousSelectableType == EModelListingSelectableType.None || (_previousSelectableType != EModelListingSelectableType.None && _previousSelectableType != selectableType))
            {
                Deactivate();
            }

           
           
            // Any other type value gets no setup, leaving the tile as Deactivate or the previous
            // item left it.
            switch (selectableType)
            {
                case EModelListingSelectableType.ProjectFolder:
                    SetProject(modelListingSelectable, isLibrary);
                    break;
                case EModelListingSelectableType.CADFile:
                    SetCADFile(modelListingSelectable, isLibrary, isGuide);
                    break;
                case EModelListingSelectableType.Guide:
                    SetGuide(modelListingSelectable);
                    break;
                case EModelListingSelectableType.Panoramic:
                    SetPanoramic(modelListingSelectable);
                    break;
            }

            // Recorded after setup so the next call can compare against it.
            _previousSelectableType = selectableType;
        }

        /// <summary>
        /// All other UI elements are deactivated and their texts emptied when preparing them for use.
        /// (Called by single call <see cref="SetFile"/>.) the model buttons are tied to.
        /// </summary>
        public void Deactivate()
        {
            // _button is assigned only by Initialize, so a tile that was never initialized has
            // nothing to clear and is left untouched.
            if (_button == null)
            {
                return;
            }

            try
            {
                // Resets the progress panel with the same call the setups use when no download is
                // running.
                if (_downloadToCacheProgressPanel != null) _downloadToCacheProgressPanel.SetProgress(1, true);

                SetInteractable(false);
                nameText.text = string.Empty;
                sizeText.text = string.Empty;
                nameText.gameObject.SetActive(false);
                sizeText.gameObject.SetActive(false);
                if (guideImage != null) guideImage.enabled = false;
                modelImage.enabled = false;
                commonIcon.SetActive(false);

                if (CanDownloadToCache) _cachedIndicatorButton.gameObject.SetActive(false);
                if (_blockingPanel != null ) _blockingPanel.SetPanelActiveState(false, "");
                if (animationIcon != null) animationIcon.SetActive(false);
                if (ungroupIcon != null) ungroupIcon.SetActive(false);
                if (outputIcon != null) outputIcon.SetActive(false);

                SetThumbnailBackingImageState(false);
                
                // Clearing both references stops cache actions from acting on the old item, and it
                // ends the loop in MonitorDownloadToCache.
                _file = null;
                _cacheableDataListing = null;

                if (experienceDropdown != null) experienceDropdown.gameObject.SetActive(false);
                if (experienceCountTooltip != null) experienceCountTooltip.gameObject.SetActive(false);
            }
            catch (Exception)
            {
                // Object must have been destroyed.
            }
        }

        /// <summary>
        /// Called when the button for a given Scanner Model Object is selected.
        ///
        /// Informs the <see cref="BaseSelectModelViewModel"/> that the button was clicked, allowing for behaviours to change as necessary.
        /// </summary>
        public virtual void OnSelect()
        {
            // Each branch casts the stored item to the type its SelectableType names and forwards
            // it to the matching handler on the linked view model.
            EModelListingSelectableType selectableType = _modelListingSelectable.SelectableType;
            switch (selectableType)
            {
                case EModelListingSelectableType.ProjectFolder:
                    ProjectFolder projectFolder = _modelListingSelectable as ProjectFolder;
                    _linkedSelectModelVM.ProjectTileSelected(projectFolder);
                    break;
                case EModelListingSelectableType.CADFile:
                    // In guide view the first experience of type Guide goes with the file, or null
                    // when there is none or Experiences is null; outside guide view no experience
                    // is sent.
                    if (_guideView)
                    {
                        Experience guide = null;
                        for (int i = 0; _file.Experiences != null && i < _file.Experiences.Length; i++)
                        {
                            if (_file.Experiences[i].ExperienceType == EExperienceType.Guide)
                            {
                                guide = _file.Experiences[i];
                                break;
                            }
                        }
                        _linkedSelectModelVM.TileSelected(_file, guide);
                    }
                    else
                    {
                        _linkedSelectModelVM.TileSelected(_file, null);
                    }
                    break;
                case EModelListingSelectableType.Guide:
                    Guide guideFile = _modelListingSelectable as Guide;
                    _linkedSelectModelVM.GuideTileSelected(guideFile);
                    break;
                case EModelListingSelectableType.Panoramic:
                    PanoramicFile panoramicFile = _modelListingSelectable as PanoramicFile;
                    _linkedSelectModelVM.PanoramicTileSelected(panoramicFile);
                    break;
            }
        }

        #region Caching
        /// <summary>
        /// Attempts to download a <see cref="CADFile"/> to our local stores
        /// </summary>
        public void DownloadModelToCache()
        {
            // Only CAD files, guides and panoramic items set the listing, so other tiles ignore
            // the request.
            if (_cacheableDataListing == null)
            {
                return;
            }

            // A new download starts only when progress lies outside [0, 1), meaning none is
            // running: at 0.4 the call is ignored, while at 1 or at a negative value a download
            // starts. The download runs as a thread-pool task without being awaited, and the
            // monitor runs on the linked view model, so it keeps going even if this tile's
            // GameObject is deactivated.
            if (!(_cacheableDataListing.DownloadToCacheProgress >= 0 && _cacheableDataListing.DownloadToCacheProgress < 1))
            {
                Task.Run(async () => await _cacheableDataListing.DownloadToCacheAsync(null));
                _linkedSelectModelVM.StartCoroutine(MonitorDownloadToCache());
            }
        }

        /// <summary>
        /// Deletes an <see cref="IsCached"/> file from the System, returning to its previous visible state for re-caching if deemed necessary.
        /// </summary>
        public void DeleteModelFromCache()
        {
            if (_cacheableDataListing == null)
            {
                return;
            }

            // The local flag and indicator update at once. The filtered listing is then rebuilt
            // when only cached files are shown; otherwise all buttons are refreshed.
            _cacheableDataListing.RemoveFromCache();
            SetFileCachedStatus(false);

            if (_linkedSelectModelVM.ShowCachedFilesOnly)
            {
                _linkedSelectModelVM.RefreshSelectableFilterListing();
                return;
            }
            
            _linkedSelectModelVM.UpdateModelButtons();
        }

        /// <summary>
        /// Coroutine that mirrors download progress on this tile's progress panel, then waits for
        /// the cache manager to confirm the finished item before refreshing the buttons.
        /// DownloadModelToCache starts it, and so do the setups when they find a download already
        /// running.
        /// </summary>
        public IEnumerator MonitorDownloadToCache() {
            if (_cacheableDataListing == null)
            {
                yield break;
            }

            // A progress of exactly 1 means the item is already downloaded, so there is nothing to
            // watch.
            if (_cacheableDataListing.DownloadToCacheProgress == 1)
            {
                yield break;
            }

            // Waiting one frame gives a download task started just before a chance to report
            // progress before the loop reads it.
            yield return null;
            // Loops once per frame while progress stays in [0, 1); it also stops when Deactivate
            // or a new SetFile clears the listing.
            while (_cacheableDataListing != null) {
                if (_cacheableDataListing.DownloadToCacheProgress >= 0 && _cacheableDataListing.DownloadToCacheProgress < 1)
                {
                    _downloadToCacheProgressPanel.gameObject.SetActive(true);
                    _downloadToCacheProgressPanel.SetProgress(_cacheableDataListing.DownloadToCacheProgress, false);
                    yield return null;
                }
                else
                {
                    break;
                }
            }

            // The panel is driven to full whatever ended the loop.
            _downloadToCacheProgressPanel.SetProgress(1, false);

            if (_cacheableDataListing != null && _cacheableDataListing.DownloadToCacheProgress == 1)
            {
                // The cache manager's status is polled each frame until it reports the item cached
                // or five seconds pass. Example: a download finishing at Time.time 12 stops
                // waiting at 17, after which the buttons refresh anyway.
                float timeout = Time.time + 5;
                switch (_modelListingSelectable.SelectableType)
                {
                    case EModelListingSelectableType.CADFile:
                        yield return new WaitUntil(() => _cacheManager.GetFileCachedStatus(_file) || Time.time > timeout);
                        break;
                    case EModelListingSelectableType.Guide:
                        yield return new WaitUntil(() => _cacheManager.GetFileCachedStatus(_modelListingSelectable as Guide) || Time.time > timeout);
                        break;
                    case EModelListingSelectableType.Panoramic:
                        yield return new WaitUntil(() => _cacheManager.GetFileCachedStatus(_modelListingSelectable as PanoramicFile) || Time.time > timeout);
                        break;
                }
             }

            // Reached on every path out of the loop, including a cleared listing.
            _linkedSelectModelVM.UpdateModelButtons();
        }

        /// <summary>
        /// Updates whether the <see cref="CADFile"/> is cached, updating the <see cref="FileCacheStatusIndicatorButton"/>
        /// associated with this single object.
        /// </summary>
        public void UpdateCADFileCachedStatus()
        {
            // All buttons are refreshed only when the status differs from the stored one; the new
            // value is stored afterwards either way.
            bool cachedStatus = (_cacheManager.GetFileCachedStatus(_modelListingSelectable as CADFile));
            if (cachedStatus != IsCached)
            {
                _linkedSelectModelVM.UpdateModelButtons();
            }

            SetFileCachedStatus(cachedStatus);
        }

        #endregion
        
        #region Setting UI Buttons
        /// <summary>
        /// Code to set the UI fields for the product folder objects.
        /// </summary>
        /// <param name="modelListingSelectable"></param>
        /// <param name="isLibrary"></param>
        private void SetProject(ModelListingSelectable modelListingSelectable, bool isLibrary)
        {
            ProjectFolder projectFolder = modelListingSelectable as ProjectFolder;

            modelImage.color = Color.white;
            // Library folders take their sprite from LayoutData by folder name; the colour it
            // returns is not applied, so modelImage stays white. Other folders use the folder
            // sprite and hide the cache indicator.
            if (isLibrary)
            {
              Color imageColour;
              modelImage.sprite = LayoutData.Instance.GetSpriteForLibrary(projectFolder.Name, out imageColour);
              }
            else
            {
                modelImage.sprite = folderSprite;
                if (CanDownloadToCache) _cachedIndicatorButton.gameObject.SetActive(false);
            }

            // Names are HTML-decoded before display, so an entity such as &amp; shows as &.
            nameText.text = WebUtility.HtmlDecode(projectFolder.Name);
            string itemsCountText = string.Empty;
            // The count text is empty at zero and singular at one: 1 gives "1 Item", 3 gives "3
            // Items".
            if (projectFolder.SelectableCount > 0)
            {
                itemsCountText = projectFolder.SelectableCount.ToString();
                itemsCountText += projectFolder.SelectableCount == 1 ? " Item" : " Items";
            }

            sizeText.text = itemsCountText;
            nameText.gameObject.SetActive(true);
            sizeText.gameObject.SetActive(true);
            commonIcon.SetActive(false);
            modelImage.enabled = true;

            SetInteractable(true);
            gameObject.SetActive(true);
        }

        /// <summary>
        /// Code to set the UI fields for the cad file objects.
        /// </summary>
        /// <param name="modelListingSelectable"></param>
        /// <param name="isLibrary"></param>
        /// <param name="isGuide"></param>
        private void SetCADFile(ModelListingSelectable modelListingSelectable, bool isLibrary = false, bool isGuide = false)
        {
            CADFile cadFile = modelListingSelectable as CADFile;
            // Stored as both the cacheable listing and the file, so cache actions and OnSelect act
            // on this item.
            _cacheableDataListing = cadFile;
            _file = cadFile;
            _guideView = isGuide;

            if (CanDownloadToCache) _cachedIndicatorButton.gameObject.SetActive(true);

            // Compared case-sensitively, so only a lowercase .exp extension counts, and never in
            // guide view.
            _isPanorama = System.IO.Path.GetExtension(_file.Name) == ".exp" && !isGuide;

            if (_cacheManager == null) _cacheManager = Managers.Get<FileCacheManager>();
            bool showSize = false;

            modelImage.color = Color.white;
            // The thumbnail backing is hidden first and shown again only when the file has its own
            // image.
            SetThumbnailBackingImageState(false);
            // The thumbnail is chosen in this order. First comes the file's own image. For an
            // empty Id, a posed model uses its own sprite or falls back to the manikin, and the
            // name text is shown. Otherwise the sprite follows the first experience's type, with
            // the generic no-thumbnail image when that type is neither scan data nor panoramic
            // images.
            if (cadFile.HasImage)
            {
                modelImage.sprite = cadFile.ImageSprite;
                nameText.text = string.Empty;
                sizeText.text = string.Empty;
                SetThumbnailBackingImageState(true);
            }
            else if (cadFile.Id == Guid.Empty)
            {
                if (cadFile.IsPosedModel)
                {
                    modelImage.sprite = cadFile.ImageSprite != null ? cadFile.ImageSprite : manikinSprite;
                }

                nameText.text = WebUtility.HtmlDecode(cadFile.Name);
                showSize = true;
            }
            else
            {
                nameText.text = string.Empty;
                sizeText.text = string.Empty;
                if (cadFile.Experiences != null && cadFile.Experiences.Length > 0 && cadFile.Experiences[0].ExperienceType == EExperienceType.ScanData)
                {
                    modelImage.sprite = pointCloudImage;
                }
                else if (cadFile.Experiences != null && cadFile.Experiences.Length > 0 && cadFile.Experiences[0].ExperienceType == EExperienceType.PanoramicImages)
                {
                    modelImage.sprite = _panoramicImageSprite;
                    nameText.text = cadFile.Name;
                    sizeText.text = cadFile.FileSize.ToString();
                }
                else
                {
                    modelImage.sprite = noThumbnailImage;
                }
            }

            // When this preference is on, the first Layout experience becomes the default dropdown
            // choice.
            bool selectLayoutAsInitial = PreferenceManager.Instance.SelectLayoutAsInitial;
            bool layoutFound = false;

            if (animationIcon != null) animationIcon.SetActive(false);
            if (ungroupIcon != null) ungroupIcon.SetActive(false);
            if (outputIcon != null) outputIcon.SetActive(false);

            if (cadFile.Experiences != null && cadFile.Experiences.Length > 0)
            {
                var visibleExperiences = AdditionalFileHelper.GetUserSelectableExperiences(cadFile.Experiences).ToList();
                // defaultIndex is one past the experience's position because option 0 of the
                // dropdown is the added "Visualization" entry. Later matches overwrite earlier
                // ones, except that only the first Layout counts: with both flags set, [Layout,
                // Snapshots] yields 2.
                int defaultIndex = 0;
                int index = 0;
                foreach (Experience experience in cadFile.Experiences)
                {
                    if (_isSnapshotsDefault && experience.ExperienceType == EExperienceType.Snapshots) defaultIndex = index + 1;
                    if (selectLayoutAsInitial && !layoutFound && experience.ExperienceType == EExperienceType.Layout)
                    {
                        defaultIndex = index + 1;
                        layoutFound = true;
                    }

                    if (experience.ExperienceType == EExperienceType.Animation && animationIcon != null)
                    {
                        animationIcon.SetActive(true);
                    }

                    // The ungroup icon also depends on the EnableUngroupStructure preference.
                    if (PreferenceManager.Instance.EnableUngroupStructure && experience.ExperienceType == EExperienceType.Ungroup && ungroupIcon != null)
                    {
                        ungroupIcon.SetActive(true);
                    }

                    index++;
                }
                
                if (experienceDropdown != null)
                {           
                    // The dropdown is filled and given the default value, but its GameObject is
                    // kept inactive on every path here.
                    if (visibleExperiences.Count > 0)
                    {
                        List<string> experienceNames = new List<string> { "Visualization" };
                        foreach (var visibleExperience in visibleExperiences)
                        {
                            experienceNames.Add(visibleExperience.Name);
                        }
                        experienceDropdown.ClearOptions();
                        experienceDropdown.AddOptions(experienceNames);
                        experienceDropdown.value = defaultIndex;
                        experienceDropdown.gameObject.SetActive(false);
                    }
                    else
                    {
                        experienceDropdown.gameObject.SetActive(false);
                    }
                }

                if (experienceCountTooltip != null)
                {
                    // The count badge is shown only when at least one experience is
                    // user-selectable.
                    experienceCountTooltip.SetCountText(visibleExperiences.Count, "Experience", 99);
                    experienceCountTooltip.gameObject.SetActive(visibleExperiences.Count > 0);
                }
            }
            else
            {
                if (experienceDropdown != null)
                {
                    experienceDropdown.gameObject.SetActive(false);
                }

                if (experienceCountTooltip != null)
                {
                    experienceCountTooltip.gameObject.SetActive(false);
                }
            }

            // The output icon appears when at least one output is user-selectable; a null result
            // from the helper is checked before use.
            var visibleOutputs = AdditionalFileHelper.GetUserSelectableOutputs(cadFile.Outputs);
            if (visibleOutputs != null && visibleOutputs.Length > 0 && outputIcon != null)
            {
                outputIcon.SetActive(true);
            }

            // Name and size text become visible only in the empty-Id branch; tiles with a
            // thumbnail or an experience sprite show the image alone.
            nameText.gameObject.SetActive(showSize);
            sizeText.gameObject.SetActive(showSize);
            // The common icon marks files whose folder is exactly "Common".
            commonIcon.SetActive(cadFile.Folder == "Common");
            modelImage.enabled = true;

            SetInteractable(true);
            gameObject.SetActive(true);

            if (_cacheableDataListing != null)
            {
                bool showCachedStatus = true;
                // On the main menu, a download already in progress takes over: the indicator is
                // left as it is and the monitor coroutine restarts. The linked view model is
                // activated first because Unity cannot start a coroutine on an inactive
                // GameObject. Other menu types go straight to the cache status.
                if (_linkedSelectModelVM.SelectModelMenuType == EMenuType.Main)
                {
                    if (_cacheableDataListing.DownloadToCacheProgress >= 0 && _cacheableDataListing.DownloadToCacheProgress < 1)
                    {
                        showCachedStatus = false;
                        if (!_linkedSelectModelVM.gameObject.activeInHierarchy) _linkedSelectModelVM.gameObject.EnsureActive();
                        _linkedSelectModelVM.StartCoroutine(MonitorDownloadToCache());
                    }
                    else
                    {
                        _downloadToCacheProgressPanel.SetProgress(1, true);
                    }
                }

                if (showCachedStatus)
                {
                    // The blocking panel is cleared. It is then shown only for an item with a
                    // non-empty Id while the web client is disabled and the item is not cached.
                    // For example, an uncached model with the web client off reads "Model not
                    // available in Cache".
                    bool isCachedStatus = _cacheManager.GetFileCachedStatus(cadFile);
                    SetFileCachedStatus(isCachedStatus);

                    if (_blockingPanel != null)
                    {
                        _blockingPanel.SetPanelActiveState(false, "");
                        if (cadFile.Id != Guid.Empty && !WebClientManager.Instance.IsEnabled) _blockingPanel.SetPanelActiveState(!isCachedStatus, $"{"Model"} not available in Cache");
                    }
                }
            }
            else if (_downloadToCacheProgressPanel != null)
            {
                _downloadToCacheProgressPanel.SetProgress(1, true);
            }
        }
       

        /// <summary>
        /// Code to set the UI fields for the guide objects.
        /// </summary>
        /// <param name="modelListingSelectable"></param>
        private void SetGuide(ModelListingSelectable modelListingSelectable)
        {
            Guide guide = modelListingSelectable as Guide;
            _cacheableDataListing = guide;

            if (CanDownloadToCache) _cachedIndicatorButton.gameObject.SetActive(true);

            if (_cacheManager == null) _cacheManager = Managers.Get<FileCacheManager>();

            modelImage.color = Color.white;
            SetThumbnailBackingImageState(false);
            // Guides show the separate guide image instead of the model thumbnail, plus their name
            // text only.
            guideImage.enabled = true;
            modelImage.enabled = false;
            nameText.text = WebUtility.HtmlDecode(guide.Name);
            nameText.gameObject.SetActive(true);
            sizeText.text = string.Empty;
            sizeText.gameObject.SetActive(false);

            SetThumbnailBackingImageState(false);

            experienceDropdown.gameObject.SetActive(false);
            SetInteractable(true);
            gameObject.SetActive(true);
            commonIcon.SetActive(false);
            experienceCountTooltip.gameObject.SetActive(false);

            // Follows the same download and cache-status steps as SetCADFile, except that the
            // offline block is keyed on a non-empty ProductionLayoutModelId.
            if (_cacheableDataListing != null)
            {
                bool showCachedStatus = true;
                if (_linkedSelectModelVM.SelectModelMenuType == EMenuType.Main)
                {
                    if (_cacheableDataListing.DownloadToCacheProgress >= 0 && _cacheableDataListing.DownloadToCacheProgress < 1)
                    {
                        showCachedStatus = false;
                        if (!_linkedSelectModelVM.gameObject.activeInHierarchy) _linkedSelectModelVM.gameObject.EnsureActive();
                        _linkedSelectModelVM.StartCoroutine(MonitorDownloadToCache());
                    }
                    else
                    {
                        _downloadToCacheProgressPanel.SetProgress(1, true);
                    }
                }

                if (showCachedStatus)
                {
                    bool isCachedStatus = _cacheManager.GetFileCachedStatus(guide);
                    SetFileCachedStatus(isCachedStatus);

                    if (_blockingPanel != null)
                    {
                        _blockingPanel.SetPanelActiveState(false, "");
                        if (guide.ProductionLayoutModelId != Guid.Empty && !WebClientManager.Instance.IsEnabled) _blockingPanel.SetPanelActiveState(!isCachedStatus, $"{"Guide"} not available in Cache");
                    }
                }
            }
            else if (_downloadToCacheProgressPanel != null)
            {
                _downloadToCacheProgressPanel.SetProgress(1, true);
            }
        }

        /// <summary>
        /// Shows the item with the fixed panoramic sprite and the common icon. It then runs the
        /// same download and cache-status steps as SetCADFile, keyed on Id.
        /// </summary>
        private void SetPanoramic(ModelListingSelectable modelListingSelectable)
        {
            PanoramicFile panoramicFile = modelListingSelectable as PanoramicFile;
            _cacheableDataListing = panoramicFile;

            if (CanDownloadToCache) _cachedIndicatorButton.gameObject.SetActive(true);

            if (_cacheManager == null) _cacheManager = Managers.Get<FileCacheManager>();

            modelImage.color = Color.white;
            modelImage.sprite = _panoramicImageSprite;
            commonIcon.SetActive(panoramicFile.Folder == "Common");
            modelImage.enabled = true;

            SetInteractable(true);
            gameObject.SetActive(true);

            if (_cacheableDataListing != null)
            {
                bool showCachedStatus = true;
                if (_linkedSelectModelVM.SelectModelMenuType == EMenuType.Main)
                {
                    if (_cacheableDataListing.DownloadToCacheProgress >= 0 && _cacheableDataListing.DownloadToCacheProgress < 1)
                    {
                        showCachedStatus = false;
                        if (!_linkedSelectModelVM.gameObject.activeInHierarchy) _linkedSelectModelVM.gameObject.EnsureActive();
                        _linkedSelectModelVM.StartCoroutine(MonitorDownloadToCache());
                    }
                    else
                    {
                        _downloadToCacheProgressPanel.SetProgress(1, true);
                    }
                }

                if (showCachedStatus)
                {
                    bool isCachedStatus = _cacheManager.GetFileCachedStatus(panoramicFile);
                    SetFileCachedStatus(isCachedStatus);

                    if (_blockingPanel != null)
                    {
                        _blockingPanel.SetPanelActiveState(false, "");
                        if (panoramicFile.Id != Guid.Empty && !WebClientManager.Instance.IsEnabled) _blockingPanel.SetPanelActiveState(!isCachedStatus, $"{"Panoramic"} not available in Cache");
                    }
                }
            }
            else if (_downloadToCacheProgressPanel != null)
            {
                _downloadToCacheProgressPanel.SetProgress(1, true);
            }
        }
        #endregion

        #region File Caching Status

        /// <summary>
        /// The one place that updates IsCached, keeping the flag and the indicator button in step.
        /// </summary>
        private void SetFileCachedStatus(bool fileIsCached)
        {
            IsCached = fileIsCached;
            if (CanDownloadToCache) _cachedIndicatorButton.SetFileCachedStatus(IsCached, false);
        }

        /// <summary>
        /// Sets whether the Thumbnai Backing Image (colourful blurry background around model thumbnails) should be activeInHierarchy, 
        /// if relevant.
        /// </summary>
        /// <param name="active"></param>
        private void SetThumbnailBackingImageState(bool active)
        {
            // The backing sprite is reassigned only when showing; hiding just deactivates the
            // GameObject.
            thumbnailBackingImage.gameObject.SetActive(active);
            if (active)
            {
                thumbnailBackingImage.sprite = thumbnailBackingSprite;
            }
        }

        private void SetInteractable(bool interactable)
        {
            // When a ButtonBehaviour is assigned it takes precedence, and the Button is left
            // unchanged.
            if (_buttonBehaviour != null)
            {
                _buttonBehaviour.interactable = interactable;
                return;
            }
            if (_button != null)
            {
                _button.interactable = interactable;
                return;
            }
        }

        #endregion
        private void Initialize()
        {
            _button = GetComponent<Button>();
            // Indicator clicks map to DownloadModelToCache and DeleteModelFromCache; the wiring
            // happens once because _initialized guards both callers.
            if (CanDownloadToCache) _cachedIndicatorButton.SetActions(DownloadModelToCache, DeleteModelFromCache);

            _initialized = true;
        }
        /// <summary>
        /// Initializes only if SetFile has not already done so.
        /// </summary>
        protected virtual void Awake()
        {
            if (!_initialized)
            {
                Initialize();
            }
        }
    }
}
