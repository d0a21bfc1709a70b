/*
 * Drives one list entry for an Experience or Output attached to a CAD model, and Initialise must
 * run first to supply the overlay, cache manager and model button. LinkAdditionalFile then picks
 * LinkExperience or LinkOutput, which fill the labels and icon, show the cached and out-of-date
 * state, and raise the blocking panel when offline and uncached or, for experiences, unlicensed.
 * Cache work goes through the linked ICacheableData: a download already running when the entry is
 * linked is polled each frame by MonitorDownloadToCache, while a download started here reports
 * through the RefreshProgress callback. Both paths update the state through SetFileCachedStatus,
 * which keeps _isCached and the indicator button in step, and that flag then decides whether a
 * press downloads or deletes.
 */
#nullable enable

using System.Collections;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.External;
using XR.General;
using XR.ManageCache;
using XR.Utility;

namespace XR.ModelSelect
{
    public class BaseAdditionalFileSelectionButton : MonoBehaviour
    {
        [SerializeField] private Image _additionalFileIcon = null!;
        [SerializeField] private TMP_Text _additionalFileNameText = null!;
        [SerializeField] private TMP_Text _additionalFileDateText = null!;
        [SerializeField] protected FileSelectBlockingPanel _blockingPanel = null!;
        [SerializeField] private XR.General.ProgressPanelViewModel _downloadProgressPanel = null!;
        [SerializeField] private GameObject _deleteButton = null!;
        [SerializeField] protected FileCacheStatusIndicatorButton _cachedIndicatorButton = null!;

        // Runtime data
        private bool _isCached;
        /// <summary>
        /// Built only by LinkOutput and passed to the overlay when an Output is selected; linking
        /// an experience does not set it.
        /// </summary>
        private CADFile _outputCADFile = null!;
        protected SelectedModelOverlay _selectedModelOverlay = null!;

        private ModelAdditionalFile _linkedAdditionalFile = null!;
        /// <summary>
        /// Set to the linked Experience or Output before SetLinkedAdditionalFile runs, so that
        /// method can check for a download in progress; every cache operation returns early while
        /// it is null.
        /// </summary>
        protected ICacheableData? _cacheableDataListing = null!;
        protected ModelButtonViewModel _linkedModelButton = null!;

        private FileCacheManager _cacheManager = null!;

        /// <summary>
        /// Any linked file that is not an Output is routed to the overlay as an experience when
        /// pressed.
        /// </summary>
        private bool IsLinkedFileOutput => _linkedAdditionalFile is Output;

        public void Initialise(
            SelectedModelOverlay selectedModelOverlay,
            FileCacheManager cacheManager,
            ModelButtonViewModel modelButtonViewModel
        )
        {
            _selectedModelOverlay = selectedModelOverlay;
            _cacheManager = cacheManager;

            _linkedModelButton = modelButtonViewModel;

            // The delete button starts hidden and is shown only through SetDeleteButtonState.
            _deleteButton.SetActive(false);

            // The indicator button calls these actions depending on its own cached state; the
            // download is started on the main thread so its UI updates stay there.
            _cachedIndicatorButton.SetActions(
                () => { _ = DownloadLinkedAdditionalFileToCacheAsync(); },
                DeleteLinkedAdditionalFileFromCache
            );
        }

        /// <summary>
        /// Link either an Experience or Output
        /// </summary>
        public void LinkAdditionalFile(ModelAdditionalFile additionalFile, CADFile linkedCADFile)
        {
            // Types other than Experience and Output are ignored, so the button keeps its previous
            // link and visibility.
            if (additionalFile is Experience)
            {
                LinkExperience(additionalFile as Experience, linkedCADFile);
            }
            else if (additionalFile is Output)
            {
                LinkOutput(additionalFile as Output, linkedCADFile);
            }
        }

        public virtual void LinkExperience(Experience experience, CADFile linkedCADFile)
        {
            _cacheableDataListing = experience;

            SetLinkedAdditionalFile(experience);

            // Set UI for cached state
            SetFileCachedStatus(
                _cacheManager.GetExperienceCachedStatus(experience),
                _cacheManager.IsOutOfDate(CachedFileType.Experience, experience.Id.ToString(), experience.ModifiedDate)
            );

            // The panel is cleared first, may then be raised for an offline, uncached entry, and
            // may be raised again for a missing licence.
            _blockingPanel.SetPanelActiveState(false, "");

            // offline mode - experiences unavailable if not cached locally
            if (!WebClientManager.Instance.IsEnabled)
            {
                _blockingPanel.SetPanelActiveState(!_isCached, $"Experience not available in Cache");
            }

            // Handle licensing feature availability
            var requiredFeature = BaseLicensingManager.Instance.GetFeatureFromExperienceType(experience.ExperienceType);
            var userLicenceAvailable = BaseLicensingManager.Instance.CheckUserFeatureAvailable(requiredFeature);

            // The licence check runs last, so a missing licence blocks the entry even when online
            // and its message replaces the offline one when both apply.
            if (userLicenceAvailable == false)
            {
                var licenceUnavailableReason = $"User not licensed for {BaseLicensingManager.Instance.GetFeatureNameFromFeatureType(requiredFeature)}";

                _blockingPanel.SetPanelActiveState(true, licenceUnavailableReason);
            }
        }

        public virtual void LinkOutput(Output output, CADFile linkedCADFile)
        {
            _cacheableDataListing = output;

            SetLinkedAdditionalFile(output);

            // Set UI for cached state
            SetFileCachedStatus(
                _cacheManager.GetCachedStatus(CachedFileType.Output, output.Id),
                _cacheManager.IsOutOfDate(CachedFileType.Output, output.Id.ToString(), output.ModifiedDate)
            );

            // offline mode - outputs unavailable if not cached locally
            if (!WebClientManager.Instance.IsEnabled)
            {
                // Offline, the panel shows exactly when the output is not cached; online it is
                // always cleared.
                _blockingPanel.SetPanelActiveState(!_isCached, $"Output not available in Cache");
            }
            else
            {
                _blockingPanel.SetPanelActiveState(false, "");
            }

            // Wraps the output as its own CADFile with the output's id, name, date and size, the
            // parent model's renderer recommendations and the parent as the last argument; the
            // same object is stored on the output and later passed to OnOutputSelected.
            _outputCADFile = new CADFile(_linkedAdditionalFile.Id, _linkedAdditionalFile.Name, _linkedAdditionalFile.ModifiedDate, _linkedAdditionalFile.FileSize, linkedCADFile.RendererRecommendations, linkedCADFile);
            _linkedAdditionalFile.AssociatedCADFile = _outputCADFile;
        }

        /// <summary>
        /// Set the linked additional file
        /// </summary>
        protected virtual void SetLinkedAdditionalFile(ModelAdditionalFile additionalFile)
        {
            _linkedAdditionalFile = additionalFile;
            _additionalFileNameText.text = additionalFile.Name;
            _additionalFileDateText.text = additionalFile.ModifiedDate.ToDateTimeText();

            if (additionalFile is Experience)
            {
                _additionalFileIcon.sprite = AdditionalFileHelper.Instance.GetSpriteForAdditionalFile(additionalFile as Experience);
            }
            else if (additionalFile is Output)
            {
                _additionalFileIcon.sprite = AdditionalFileHelper.Instance.GetSpriteForAdditionalFile(additionalFile as Output);

                // Only outputs get their size appended, after four spaces and in brackets.
                _additionalFileNameText.text += $"    ({additionalFile.FileSize.ToSizeString()})";
            }

            if (_cacheableDataListing != null)
            {
                var downloadProgress = _cacheableDataListing.DownloadToCacheProgress;

                // Progress in [0, 1) means a download is under way: for example 0.4 starts the
                // monitor coroutine, while 1 or a negative value, which the download method also
                // treats as not downloading, just shows the panel as complete.
                if (downloadProgress >= 0f && downloadProgress < 1f)
                {
                    // Always show the prefab if it is being downloaded
                    if (!_selectedModelOverlay.gameObject.activeInHierarchy)
                    {
                        _selectedModelOverlay.gameObject.EnsureActive();
                    }

                    StartCoroutine(MonitorDownloadToCache());
                }
                else
                {
                    // Set Download progress
                    _downloadProgressPanel.SetProgress(1f, true);
                }
            }

            // The entry becomes visible only once linked; UnlinkAdditionalFile hides it again.
            gameObject.SetActive(true);
        }

        public void UnlinkAdditionalFile()
        {
            // Only the link, labels and visibility are reset; the listing and cached state are
            // replaced by the next link call.
            _linkedAdditionalFile = null!;
            _additionalFileNameText.text = "";
            _additionalFileDateText.text = "";
            gameObject.SetActive(false);
        }

        public void SetDeleteButtonState(bool isVisible)
        {
            _deleteButton.SetActive(isVisible);
        }

        public void OnAdditionalFileSelectionButtonPressed()
        {
            if (!IsLinkedFileOutput)
            {
                _selectedModelOverlay.OnExperienceSelected(_linkedAdditionalFile as Experience);
            }
            else
            {
                _selectedModelOverlay.OnOutputSelected(_linkedAdditionalFile as Output, _outputCADFile);
            }
        }

        public async void OnDeletePressed()
        {
            // The panel's GameObject is toggled directly instead of through SetPanelActiveState,
            // so its message text stays as it was.
            _blockingPanel.gameObject.SetActive(true);

            // The deletion is awaited on a thread-pool task; because this handler was entered on
            // the main thread, the continuation returns through Unity's synchronization context
            // and the panel is hidden there.
            await Task.Run(async () => await _selectedModelOverlay.DeleteExperienceAsync(_linkedAdditionalFile.Id));

            _blockingPanel.gameObject.SetActive(false);
        }

        public void OnCachedIndicatorButtonPressed()
        {
            // Makes the same choice as the indicator button, but from this class's _isCached flag.
            if (!_isCached)
            {
                _ = DownloadLinkedAdditionalFileToCacheAsync();
            }
            else
            {
                DeleteLinkedAdditionalFileFromCache();
            }
        }

        /// <summary>
        /// Started on the main thread, so UI calls here run on the main thread.
        /// </summary>
        protected virtual async Task DownloadLinkedAdditionalFileToCacheAsync()
        {
            if (_cacheableDataListing == null) return;

            _downloadProgressPanel.SetProgress(0f, true);

            var downloadProgress = _cacheableDataListing.DownloadToCacheProgress;

            // Only download if not already downloading
            if (downloadProgress < 0f || downloadProgress >= 1f)
            {
                await _cacheableDataListing.DownloadToCacheAsync(RefreshProgress);
                // The cached flag comes from the final progress, so a download that ends below
                // exactly 1 leaves the file marked uncached.
                SetFileCachedStatus(_cacheableDataListing.DownloadToCacheProgress == 1f);
            }

            _downloadProgressPanel.SetProgress(1f, true);
        }

        /// <summary>
        /// Progress callback for DownloadToCacheAsync: values in [0, 1) move the bar, exactly 1
        /// completes it and queues the cached-state update through MainThreadInvoker, and any other
        /// value, such as a negative, is ignored.
        /// </summary>
        private void RefreshProgress(float progress)
        {
            if (progress is >= 0f and < 1f)
            {
                _downloadProgressPanel.SetProgress(progress);
            }
            else if (progress == 1f)
            {
                _downloadProgressPanel.SetProgress(1f, true);

                MainThreadInvoker.Invoke(
                    () =>
                    {
                        SetFileCachedStatus(true);
                    }
                );
            }
        }

        /// <summary>
        /// Removes the downloaded file from the Cache
        /// </summary>
        private void DeleteLinkedAdditionalFileFromCache()
        {
            if (_cacheableDataListing == null) return;

            _cacheableDataListing.RemoveFromCache();
            SetFileCachedStatus(false);
        }

        /// <summary>
        /// Polls the listing once per frame for a download started before this entry was linked.
        /// The first yield skips a frame before polling, and the loop ends when progress leaves [0,
        /// 1): reaching 1 marks the file cached, while a reset to a negative value marks it
        /// uncached. The finally block completes the panel on every exit from the try, the early
        /// yield breaks included.
        /// </summary>
        public virtual IEnumerator MonitorDownloadToCache()
        {
            try
            {
                if (_cacheableDataListing == null) yield break;

                if (_cacheableDataListing.DownloadToCacheProgress == 1f)
                {
                    yield break;
                }

                yield return null;

                while (_cacheableDataListing != null)
                {
                    var downloadProgress = _cacheableDataListing.DownloadToCacheProgress;

                    if (!(downloadProgress >= 0f && downloadProgress < 1f))
                    {
                        break;
                    }

                    // The panel is activated again on each frame while progress stays in range.
                    _downloadProgressPanel.gameObject.SetActive(true);
                    _downloadProgressPanel.SetProgress(downloadProgress);

                    yield return null;
                }

                SetFileCachedStatus(_cacheableDataListing != null && _cacheableDataListing.DownloadToCacheProgress == 1f);
            }
            finally
            {
                _downloadProgressPanel.SetProgress(1f);
            }
        }

        /// <summary>
        /// Override to pass the file cached state down to the Cached Indicator Button
        /// </summary>
        protected virtual void SetFileCachedStatus(bool fileIsCached, bool isModified = false)
        {
            // isModified defaults to false, so calls made after a download or delete clear the
            // out-of-date marker.
            _isCached = fileIsCached;
            _cachedIndicatorButton.SetFileCachedStatus(_isCached, isModified);
        }

    }



}
