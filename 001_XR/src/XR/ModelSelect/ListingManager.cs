/*
 * Singleton listing manager that adds guide and panoramic listings to the base model listing. It
 * owns one GuideListingManager and one PanoramicListingManager, and passes project, cache-handler
 * and clear calls to the base and both of them. The display mode chooses which manager is active.
 * Refreshing asks the refresh manager for only the data the current mode needs.
 */
using XR.External;
using XR.ManageCache;
using XR.General;

namespace XR.ModelSelect
{
    public class ListingManager : BaseListingManager
    {
        /// <summary>
        /// Created eagerly and only here, because the constructor is private; Instance always
        /// returns this one object.
        /// </summary>
        private static ListingManager _instance = new ListingManager();

        GuideListingManager _guidesListingManager;
        PanoramicListingManager _panoramicListingManager;

        public static ListingManager Instance
        {
            get
            {
                return _instance;
            }
        }

        private ListingManager()
        {
            _guidesListingManager = new GuideListingManager();
            _panoramicListingManager = new PanoramicListingManager();
        }

        /// <summary>
        /// The project list goes to the base and to both sub-managers, so switching mode needs no
        /// new SetProjects call.
        /// </summary>
        public override void SetProjects(ProjectFolder[] projectFolders)
        {
            base.SetProjects(projectFolders);
            _guidesListingManager.SetProjects(projectFolders);
            _panoramicListingManager.SetProjects(projectFolders);
        }

        public override void SetServerCacheHandler(ServerCacheHandler serverCacheHandler)
        {            
            base.SetServerCacheHandler(serverCacheHandler);
            _guidesListingManager.SetServerCacheHandler(serverCacheHandler);
            _panoramicListingManager.SetServerCacheHandler(serverCacheHandler);
        }

        public override void ClearData()
        {
            base.ClearData();
            _guidesListingManager.ClearData();
            _panoramicListingManager.ClearData();
        }

        public override void ClearProjects()
        {
            base.ClearProjects();
            _guidesListingManager.ClearProjects();
            _panoramicListingManager.ClearProjects();
        }
        
        public override void RefreshListingData()
        {
		        // Marks the manager selected for the current mode as needing its initial refresh,
		        // before the refresh starts.
		        _currentSelectableListingManager.SetInitialRefreshState(false);
		        switch (_currentDataViewMode)
		        {
		            case EDataViewMode.Guides:
		            
		            	// When paged listing is preferred or the web client is disabled, only the
		            	// project list is refreshed instead of the full guide list. The same rule
		            	// is used for panoramics below.
		            	if(PreferenceManager.Instance.UsePagedModelListing 
		                || !WebClientManager.Instance.IsEnabled)
		            	{
		                	_refreshManager.RefreshProjectsOnly(true);
		            	}
		            	else
		            	{
    	                _refreshManager.RefreshGuides(true);
		            	}
	                break;
                    
	                case EDataViewMode.Panoramics:
		            
		            	if(PreferenceManager.Instance.UsePagedModelListing 
		                || !WebClientManager.Instance.IsEnabled)
		            	{
		                	_refreshManager.RefreshProjectsOnly(true);
		            	}
		            	else
		            	{
    	                _refreshManager.RefreshPanoramics(true);
		            	}
	                break;
                    
                    case EDataViewMode.Cintoo:
                        // Cintoo always gets its own refresh, whatever the paging preference or
                        // web client state.
                        _refreshManager.RefreshCintoo(true);
                        break;
		            default:
		                base.RefreshListingData();
		                break;
		        }
        }

        public void SetGuideFiles(Guide[] guideFiles)
        {
            _guidesListingManager.SetGuideFiles(guideFiles);
        }
        public void SetPanoramicFiles(PanoramicFile[] panoramicFiles)
        {
            _panoramicListingManager.SetPanoramicFiles(panoramicFiles);
        }
        
        protected override void SetDisplayMode(EDataViewMode newDisplayType)
        {
            // The mode is stored before the switch, so the base handles the rest of the modes with
            // the field already updated.
            _currentDataViewMode = newDisplayType;
            switch (newDisplayType)
            {
                case EDataViewMode.Guides:
                    _currentSelectableListingManager = _guidesListingManager;
                    break;
                case EDataViewMode.Panoramics:
                    _currentSelectableListingManager = _panoramicListingManager;
                    break;
                default:
                    base.SetDisplayMode(newDisplayType);
                    break;
            }
        }
    }
}
