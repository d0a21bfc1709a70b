/*
 * Extends component listing with point-cloud scan and Cintoo project views. It keeps a copy of the
 * server's cached scan list and updates it through a change event. Choosing a view mode fills
 * _currentViewingModelFiles from one of three places: the cached scans, all point clouds from
 * PointCloudManager, or Cintoo projects. Any other mode is left to the base class.
 */
using System.Linq;
using Solrelia.PointClouds;
using XR.External;
using XR.ManageCache;
using XR.General;

namespace XR.ModelSelect
{
    public class ComponentListingManager : BaseComponentListingManager
    {
        /// <summary>
        /// Holds the latest scan list from the server cache handler; it is used only when the
        /// Points view shows cached files only.
        /// </summary>
        CADFile[] _cachedScanFiles;

        public void SetCachedScanFiles(CADFile[] cachedScanFiles)
        {
            _cachedScanFiles = cachedScanFiles;
        }

        public override bool InitialRefreshRequired
        {
            get
            {
                // For Cintoo, an initial refresh is needed only while projects are still unfetched
                // and no Cintoo error has been recorded. After an error it reports false, so it
                // does not keep retrying.
                if (_currentDataViewMode == EDataViewMode.Cintoo)
                {
                    return !DalriRa.CintooManager.Instance.CintooProjectsFetched 
                    && !DalriRa.CintooManager.Instance.CintooError;
                }
                else
                    return base.InitialRefreshRequired;
            }
        }

        public override void SetServerCacheHandler(ServerCacheHandler serverCacheHandler)
        {
            // Unsubscribe from the old handler before the base class replaces the field, otherwise
            // the handler it held would stay unreachable for removal.
            if (_serverCacheHandler != null)
            {
                _serverCacheHandler.CachedScanListingChanged -= OnCachedScansListingChanged;
            }

            base.SetServerCacheHandler(serverCacheHandler);

            if (_serverCacheHandler != null)
            {
                _serverCacheHandler.CachedScanListingChanged += OnCachedScansListingChanged;
                // Pull the current scan list at once so the cache is filled without waiting for
                // the first change event.
                OnCachedScansListingChanged();
            }
        }
        
        protected override void InitialiseNewViewMode(bool usingCachedOnlyView)
        {
            switch (_currentDataViewMode)
            {
                // In Points mode the usingCachedOnlyView flag picks between the cached scan subset
                // and the full point-cloud file list.
                case EDataViewMode.Points:
                    if (usingCachedOnlyView)
                    {
                        _currentViewingModelFiles = _cachedScanFiles;
                    }
                    else
                    {
                        _currentViewingModelFiles = PointCloudManager.Instance.GetPointCloudFiles().ToArray();
                    }
                    break;
                case EDataViewMode.Cintoo:
                    _currentViewingModelFiles = DalriRa.CintooManager.Instance.GetCintooProjects();
                    break;
                default:
                    base.InitialiseNewViewMode(usingCachedOnlyView);
                    break;
            }
        }
        
        void OnCachedScansListingChanged()
        {
            var cachedScans = _serverCacheHandler.GetCachedScans();
            SetCachedScanFiles(cachedScans);
        }
    }
}
