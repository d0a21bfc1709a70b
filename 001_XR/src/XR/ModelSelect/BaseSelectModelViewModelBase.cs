/*
 * Drives a Unity file-selection menu. It asks the shared ListingManager for listings of models,
 * libraries, scans, guides, panoramics, experiences and other categories, shows one page of them
 * on a fixed pool of button view models, and raises ModelSelected or ExitScene when the user picks
 * a tile or leaves. Toggle, sort, filter and paging handlers edit _listingFilterOptions,
 * _dataViewMode and _pageOffset, notify the manager, then call RefreshSelectableListing. That call
 * either starts an asynchronous page request, whose result is handled back on the main thread, or
 * reads the full listing synchronously; both paths end in UpdateModelButtons. Awake must size the
 * button pools before any redraw.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using DalriRa;
using TMPro;
using Solrelia.PointClouds;
using UnityEngine;
using UnityEngine.UI;
using XR.External;
using XR.General;
using XR.UI;
using XR.Utility;
using Debug = UnityEngine.Debug;

namespace XR.ModelSelect
{
    /// <summary>
    /// Base component for model and library selection menus. Several calls cast this instance to
    /// BaseSelectModelViewModel or SelectModelViewModel with "as", and those casts yield null when
    /// the instance is not of that type.
    /// </summary>
    public class BaseSelectModelViewModelBase : MonoBehaviour
    {
        /// <summary>
        /// Top-level display modes picked through the display-mode menu. ChangeDisplayingModelsView
        /// maps Models to EDataViewMode.CADFiles, Guides to Guides, Panoramic to Panoramics and
        /// Experiences to Experiences.
        /// </summary>
        [Serializable]
        public enum ModelsViewType
        {
            Models,
            Guides,
            Panoramic,
            Experiences
        }
        /// <summary>
        /// Read in Start: LibraryFiles sets the Libraries data view and hides the projects toggle,
        /// while ModelFiles sets CADFiles.
        /// </summary>
        protected enum SelectMode
        {
            ModelFiles,
            LibraryFiles
        }
        
        /// <summary>
        /// Chooses the Main or Layout branches in Awake, Show, OnEnable, OnDisable, ProjectsToggle
        /// and RefreshDataError. With the default None, those menu-type branches are skipped, and
        /// RefreshDataError shows no dialog.
        /// </summary>
        [SerializeField]
        private EMenuType selectModelMenuType = EMenuType.None;
        [SerializeField] 
        protected SelectMode selectMode;
        
        /// <summary>
        /// Current listing category. It is sent to the listing manager through ChangeDisplayType or
        /// ChangeDisplayMode, and it decides the page size, whether paged listing is allowed,
        /// whether the cached-only toggle shows, and what TileSelected does.
        /// </summary>
        [SerializeField]
        protected EDataViewMode _dataViewMode;
        [SerializeField] 
        private SelectedModelOverlay _selectedModelOverlay;
        [SerializeField] 
        private GameObject backButton;
        [SerializeField]
        private LayoutSelectOutput _layoutOutputSelectOverlay;
        
        [SerializeField]
        protected ButtonBehaviour pageUp;
        [SerializeField]
        protected ButtonBehaviour pageDown;
        [SerializeField]
        protected ButtonBehaviour _refreshButton;
        [SerializeField]
        private Toggle cachedOnlyToggle;
        [SerializeField]
        private Toggle projectsToggle;
        [SerializeField]
        private Toggle commonToggle;
        [SerializeField]
        private Toggle componentToggle;
        [SerializeField]
        private TMP_Text closeButtonText;
        [SerializeField]
        private TMP_Text statusText;
        /// <summary>
        /// Receives the cache path and the file of a selected Points tile before the point cloud
        /// overlay is opened.
        /// </summary>
        [SerializeField]
        private PointCloudReadManager ptsReader;
        [SerializeField]
        private GameObject projectPanel;
        [SerializeField]
        private TextMeshProUGUI projectText;
        [SerializeField]
        private TextMeshProUGUI _fullProjectText;
        [SerializeField] 
        private TextMeshProUGUI pageText;
        [SerializeField] 
        private Transform modelContainer;
        [SerializeField]
        private Transform _experienceContainer;
        /// <summary>
        /// Shown as indeterminate while a paged request runs. It is hidden when the result arrives,
        /// or when the non-paged path cancels the request.
        /// </summary>
        [SerializeField] 
        private CircularProgressDisplay _pagedListingProgressIndicator;

        [Header("Sorting")] 
        [SerializeField] 
        private SortButton _sortNameButton;
        [SerializeField] 
        private SortButton _sortDateButton;
        [SerializeField] 
        private SortButton _sortSizeButton;
        
        [SerializeField] 
        protected TMP_InputField filterTextInputField;
        [SerializeField]
        protected Toggle filterToggle;

        [Header("Options")]
        [SerializeField]
        private string closeButtonString = "Home";

        [Header("Layout Height Offset")]
        [SerializeField] 
        private Toggle layoutHeightOffsetToggle;
        
        [Header("Cintoo")]
        [SerializeField] 
        private CintooManager _cintooManager;
        [SerializeField]
        private GameObject _cintooProjectBlockingPanel;

        [Header("Model View Type Buttons")]
        [SerializeField] 
        private GameObject _displayModeTypeMenu;
        [SerializeField] 
        private Image _displayModeImage;
        [SerializeField] 
        private TextMeshProUGUI _displayModeText;
        [SerializeField]
        private RectTransform _displayModeMenu;
        [SerializeField] 
        private RectTransform _displayModeBacking;
        [SerializeField] 
        private RectTransform _displayModeSelectables;
        
        [Header("Display Mode Type Structs")]
        [SerializeField]
        private ViewModeGraphicsStruct _modelTypeStruct;
        [SerializeField] 
        private ViewModeGraphicsStruct _guidesTypeStruct;
        [SerializeField] 
        private ViewModeGraphicsStruct _panoramicTypeStruct;
        [SerializeField] 
        private ViewModeGraphicsStruct _experiencesTypeStruct;
        [SerializeField] 
        private ViewModeGraphicsStruct _cintooTypeStruct;
        
        // Button View Models
        protected ModelButtonViewModel[] _modelButtonVMs;
        /// <summary>
        /// Filled in Awake with one view model per child of _experienceContainer, in child order.
        /// It stays null when that container is not assigned, and UpdateModelButtons then returns
        /// early in the Experiences view.
        /// </summary>
        protected ExperienceButtonViewModel[] _experienceButtonVMs;

        /// <summary>
        /// Index of the first item on the visible page. In non-paged mode it counts within the full
        /// selection; in paged mode it counts within the server result. Paging moves it by the page
        /// size, so with 12 buttons it steps 0, 12, 24.
        /// </summary>
        protected int _pageOffset;
        /// <summary>
        /// Number of model buttons, taken from modelContainer.childCount in Awake. It is the page
        /// size for every view except Experiences.
        /// </summary>
        protected int _pageCount;
        /// <summary>
        /// Page size for the Experiences view, taken from _experienceContainer.childCount. It stays
        /// 0 when that container is missing.
        /// </summary>
        protected int _experiencePageCount;
        /// <summary>
        /// Set to true when GetCurrentSelectableListingPageAsync starts, and back to false by the
        /// next non-paged listing. It selects how paging, counts and SelectionValid read the data.
        /// </summary>
        protected bool _usingPagedMode;
        /// <summary>
        /// Last successful page result. It is kept after leaving paged mode but is only read while
        /// _usingPagedMode is true.
        /// </summary>
        protected ListingPageResult _currentListingPageResult;
        
        /// <summary>
        /// UI elements for one display-mode entry: the menu toggle, the object hidden while that
        /// mode is current, and the icon and label copied into the header.
        /// </summary>
        [Serializable]
        private struct ViewModeGraphicsStruct
        {
            public Toggle Toggle;
            public GameObject ToggleObject;
            public Image Image;
            public TextMeshProUGUI Text;
        };
        private LicensingManager _licensingManager;
        
        // Filtering Data
        protected SelectableListingFilterOptions _listingFilterOptions;
        
        /// <summary>
        /// Raised with the file, the experience to open (null when there is none), a flag and a
        /// callback; every call in this class passes true and null for the last two. It is invoked
        /// without a null check, so a handler must be attached before a tile is chosen.
        /// </summary>
        public event Action<CADFile, Experience, bool, Action<Transform>> ModelSelected;
        public event Action ExitScene;
        
        /// <summary>
        /// 100 * 1024 * 1024 = 104,857,600 bytes. Only a file strictly larger than this asks for
        /// confirmation, so a file of exactly that size loads at once.
        /// </summary>
        private const long LARGE_FILE_SIZE = 100 *1024 * 1024; // 100MB
        /// <summary>
        /// Set through SetCloseAction and run by Close; Close does nothing while it is null.
        /// </summary>
        private Action _closeAction;
        
        private string _currentProjectName = string.Empty;
        private ProjectFolder _currentProjectFolder;
        private SortType _sortType;
        private bool _isFiltering = true;
        private bool _isViewingGuides = false;
        private bool _isViewingPanoramics = false;
        private bool _isViewingCintooProjects = false;
        /// <summary>
        /// Starts as Models, the first enum value. Exit, and OnEnable during a multi-user session,
        /// return it to Models from Guides or Panoramic.
        /// </summary>
        private ModelsViewType _currentViewType;
        private FileCacheManager _cacheManager;
        
        protected ListingManager _listingManager;
        /// <summary>
        /// In non-paged mode this is the whole listing from the manager; in paged mode it holds
        /// only the selectables of the current page.
        /// </summary>
        private ModelListingSelectable[] _currentSelection;
        /// <summary>
        /// Resolved lazily by RefreshDataError according to the menu type, then reused.
        /// </summary>
        private IErrorDisplay _errorDisplay;

        /// <summary>
        /// Read straight from componentToggle. ComponentsToggle only stores the Layout default and
        /// does not change this value.
        /// </summary>
        public bool LoadSceneryAsComponent => componentToggle.isOn;


        public bool ShowCachedFilesOnly => cachedOnlyToggle.isOn;
        public bool UseLayoutHeightOffset => layoutHeightOffsetToggle.isOn;
        public EMenuType SelectModelMenuType => selectModelMenuType;
     
        /// <summary>
        /// The Selection is valid for a model or experience to be selected
        /// </summary>
        public bool SelectionValid
        {
            // A non-empty page result counts first; otherwise the stored selection is checked. In
            // paged mode both point at the same array, because RequestCurrentListingPageComplete
            // copies result.Selectables into _currentSelection.
            get
            {
                // Check if using Paged Mode
                if (_usingPagedMode && _currentListingPageResult != null)
                {
                    // Check if the updated selection is valid
                    if (_currentListingPageResult.Selectables != null && _currentListingPageResult.Selectables.Length > 0)
                    {
                        return true;
                    }
                }
                
                // Check against using the full listing selectable list
                if (_currentSelection != null && _currentSelection.Length > 0)
                {
                    return true;
                }

                // Selection not valid!
                return false;
            }
        }

        /// <summary>
        /// In paged mode this is the server's file total plus the immediate folders listed beside
        /// the files, so 45 files and 3 folders give 48. Otherwise it is the length of the stored
        /// listing. UpdateModelButtons divides this by the page size to build the page text.
        /// </summary>
        public int SelectablesTotalCount
        {
            get
            {
                if (_usingPagedMode && _currentListingPageResult != null)
                {
                    // Paged Mode Result
                    return _currentListingPageResult.TotalCount + _currentListingPageResult.Query.ImmediateFolderCount;
                }
                
                // Regular Listing Result
                if (_currentSelection != null)
                {
                    return _currentSelection.Length;
                }

                return 0;
            }
        }

        public bool UsingPagedMode => _usingPagedMode;
        
        // Property used by ModelButtonViewModel to self-determine when it should show its cache icon
        public bool CurrentViewCanUsePagedMode
        {
            // Paged listing is refused for Points, Libraries, Scenery, Posed, Guides and
            // Panoramics, and allowed for every other mode. GetCurrentSelectableListing also
            // requires the UsePagedModelListing preference and requires CachedOnly to be off.
            get 
            {
                switch (_dataViewMode)
                {
                    // For these modes, always fallback to the global manager cache
                    case EDataViewMode.Points:
                    case EDataViewMode.Libraries:
                    case EDataViewMode.Scenery:
                    case EDataViewMode.Posed:
                    // When filtering, also fallback to the global manager cache
                    case EDataViewMode.Guides: // Filtering not supported for Guides at the moment
                    case EDataViewMode.Panoramics: // Filtering not supported for Panoramics at the moment
                        return false;
                    
                    default:
                        // For any other view mode, ignore the global manager cache, and allow paged mode to obey the cache setting state
                        return true;
                }
            }
        }
        
        public bool CurrentViewCanShowCachedToggle
        {
            // False whenever the web client is disabled. Otherwise it is false for Libraries,
            // Scenery, Guides and Panoramics, and true for the other modes.
            get
            {
                if (!WebClientManager.Instance.IsEnabled)
                {
                    return false;
                }
                
                switch (_dataViewMode)
                {
                    case EDataViewMode.Libraries:
                    case EDataViewMode.Scenery:
                    case EDataViewMode.Guides:
                    case EDataViewMode.Panoramics:
                        return false;
                    
                    default:
                        return true;
                }
            }
        }
        
        public EDataViewMode CurrentDataViewMode => _dataViewMode;
        public CircularProgressDisplay PagedModeProgressIndicator => _pagedListingProgressIndicator;


        /// <summary>
        /// When the toggle is hidden it is switched off first, so a hidden toggle is not left
        /// showing a cached-only state.
        /// </summary>
        private void UpdateCachedToggleVisibility()
        {
            // Show Cached Only Toggle for Models View Type
            if (CurrentViewCanShowCachedToggle)
            {
                cachedOnlyToggle.gameObject.SetActive(true);
            }
            else
            {
                // Otherwise, hide the 'cached only' toggle for this view type
                cachedOnlyToggle.isOn = false;
                cachedOnlyToggle.gameObject.SetActive(false);
            }
        }
        
        /// <summary>
        /// Reactivates the menu, refreshes the sign-in text and rebuilds the listing state. Then,
        /// for the Main menu only, it restores the toggles from ApplicationManager and pushes them
        /// into the filter options before telling the manager the options changed.
        /// </summary>
        public virtual void Show()
        {
            if (!gameObject.activeInHierarchy)
            {
                gameObject.EnsureActive();
            }

            UpdateWebStatus();

            SetListingManagerState();
        
            if (selectModelMenuType == EMenuType.Main)
            {
                if (cachedOnlyToggle != null)
                {
                    // The saved cached-only choice is dropped when the current view cannot show
                    // that toggle.
                    var cachedOnlyState = ApplicationManager.Instance.IsShowingCachedFilesOnly;
                    
                    cachedOnlyToggle.gameObject.SetActive(CurrentViewCanShowCachedToggle);

                    if (!CurrentViewCanShowCachedToggle)
                        cachedOnlyState = false;

                    cachedOnlyToggle.isOn = cachedOnlyState;
                
                    // No network available - for now, force offline only as the updated listing mechanism doesn't
                    // quite handle this in all scenarios yet
                    if (WebClientManager.Instance.IsEnabled)
                    {
                        _listingFilterOptions.SetCachedOnly(cachedOnlyToggle.isOn);
                    }
                    else
                    {
                        _listingFilterOptions.SetCachedOnly(true);
                    }
                }
                if (projectsToggle != null)
                {
                    projectsToggle.isOn = ApplicationManager.Instance.IsGroupedByProject;
                    _listingFilterOptions.SetProjectsListing(projectsToggle.isOn);
                }
                // Signed-in users get their saved common-files choice back from
                // ApplicationManager.
                if (commonToggle != null && WebClientManager.Instance.IsSignedIn)
                {
                    commonToggle.isOn = ApplicationManager.Instance.IsShowingCommonFiles;
                    _listingFilterOptions.SetShowCommonFiles(commonToggle.isOn);
                }
                // User not logged in, show common files only
                else if (commonToggle != null && !WebClientManager.Instance.IsSignedIn)
                {
                    commonToggle.isOn = true;
                    _listingFilterOptions.SetShowCommonFiles(commonToggle.isOn);
                }

                if (_refreshButton != null)
                {
                    // Online, the refresh button is shown and enabled; offline, it is hidden on
                    // this menu.
                    if (WebClientManager.Instance.IsEnabled)
                    {
                        _refreshButton.gameObject.SetActive(true);
                        _refreshButton.interactable = true;
                    }
                    else
                    {
                        // only hide the refresh button on Model Selections (needed for Library functionality)
                        if (selectModelMenuType == EMenuType.Main)
                            _refreshButton.gameObject.SetActive(false);
                    }
                }

                // Text filtering is switched on here regardless of filterToggle, before the
                // manager is told the options changed.
                _listingFilterOptions.SetFilterStringEnabled(true);
                
                _listingManager.FilterOptionsChanged(_listingFilterOptions, true);

                // When the panoramic listing is open, refresh it with the listing page design
                if (_dataViewMode == EDataViewMode.Panoramics)
                {
                    UpdateModelButtons();
                }
            }
        }
        
        /// <summary>
        /// Returns null without doing any work in paged mode or when no manager is set. Otherwise
        /// the manager updates its stored copy and returns it, and the view goes back to the first
        /// page and relists so the new data shows.
        /// </summary>
        public CADFile UpdateIndividualCADFile(Guid modelID)
        {
            if (_usingPagedMode)
            {
                // The listing manager doesn't store the paged mode data in it's shared collections
                // so this request would find no original data to update...
                Debug.LogWarning("Skipping call to UpdateIndividualCADFile, as using Paged Mode");
                return null;
            }
            
            if (_listingManager != null)
            {
                var updatedFile = _listingManager.UpdateIndividualCADFile(modelID);
                
                _pageOffset = 0;

                RefreshSelectableListing();
                
                return updatedFile;
            }

            return null;
        }
        
        /// <summary>
        /// Leaving from the Guides or Panoramic view switches back to the Models view and the
        /// CADFiles listing before hiding, so the menu reopens on models. Models and Experiences
        /// are kept as they are. ExitScene is raised without a null check, so it needs a
        /// subscriber.
        /// </summary>
        public virtual void Exit()
        {
            if (_currentViewType != ModelsViewType.Models && _currentViewType != ModelsViewType.Experiences)
            {
                switch (_currentViewType)
                {
                    case ModelsViewType.Guides:
                        _guidesTypeStruct.Toggle.isOn = false;
                        _isViewingGuides = false;
                        break;
                    case ModelsViewType.Panoramic:
                        _panoramicTypeStruct.Toggle.isOn = false;
                        _isViewingPanoramics = false;
                        break;
                }

                _currentViewType = ModelsViewType.Models;
                
                _pageOffset = 0;
                _displayModeImage.sprite = _modelTypeStruct.Image.sprite;
                _displayModeText.text = _modelTypeStruct.Text.text;
                _dataViewMode = EDataViewMode.CADFiles;
                _listingManager.ChangeDisplayType(EDataViewMode.CADFiles);
                RefreshSelectableListing();
            }

            // The menu is hidden before ExitScene fires, so handlers see it already inactive.
            gameObject.SetActive(false);
            ExitScene.Invoke();
        }
        
        /// <summary>
        /// Stores the callback that Close will run; a later call replaces it.
        /// </summary>
        public void SetCloseAction(Action callback)
        {
            _closeAction = callback;
        }
        
        public virtual void Close()
        {
            _closeAction?.Invoke();
        }


        /// <summary>
        /// With _pageOffset above 0, it moves back one page within the current data, for example
        /// from 24 to 12 with 12 buttons. Paged mode re-requests that page from the server, while
        /// non-paged mode only redraws from _currentSelection. At offset 0, the listing manager is
        /// asked to step back through its own data and the listing is reloaded.
        /// </summary>
        public void PageBack()
        {
            if (_pageOffset > 0)
            {
                // Page Backwards within the existing ModelListingSelectable set
                if (_dataViewMode == EDataViewMode.Experiences)
                {
                    _pageOffset -= _experiencePageCount;
                }
                else
                {
                    _pageOffset -= _pageCount;
                }

                if (_usingPagedMode)
                {
                    GetCurrentSelectableListing();
                    return;
                }
                
                UpdateModelButtons();
            }
            else
            {
                // Fetch more data from the server
                _listingManager.PageBack();
                GetCurrentSelectableListing();
            }
        }
    
        /// <summary>
        /// Advances one page with no bound check. The upper limit is kept only through
        /// pageDown.interactable, which UpdateModelButtons disables when no later item exists.
        /// Paged mode requests the new page, while non-paged mode redraws from the stored
        /// selection.
        /// </summary>
        public void PageNext()
        {
            // Page forwards within the existing ModelListingSelectable set
            if (_dataViewMode == EDataViewMode.Experiences)
            {
                _pageOffset += _experiencePageCount;
            }
            else
            {
                _pageOffset += _pageCount;
            }

            if (_usingPagedMode)
            {
                GetCurrentSelectableListing();
                return;
            }
            
            UpdateModelButtons();
        }

        /// <summary>
        /// Returns to the first page and asks the manager to reload. The view is not redrawn here;
        /// SetListingManagerState hands RefreshSelectableListing to the manager as
        /// RefreshCompleteAction.
        /// </summary>
        public void RefreshModelData()
        {
            _pageOffset = 0;
            _listingManager.RefreshListingData();
        }

        public void RefreshSelectableFilterListing()
        {
            // Due to model deletion markup, and as the filtering for project and shared
            // files is currently server-side, we have to compromise and reload data even if filter string unchanged
            _listingManager.ForceFilterListing();
            RefreshSelectableListing();
        }
        
        /// <summary>
        /// Only when the box held text does it reset paging, clear the filter string and relist, so
        /// clearing an empty box sends no request.
        /// </summary>
        public void ClearFilterText()
        {
            bool changed = !String.IsNullOrEmpty(filterTextInputField.text);
            filterTextInputField.text = String.Empty;

            if (changed)
            {
                _pageOffset = 0;
                // Notify manager that listing filter options have changed
                _listingFilterOptions.SetFilterString(String.Empty);
                _listingManager.FilterOptionsChanged(_listingFilterOptions, true);

                RefreshSelectableListing();
            }
        }

        /// <summary>
        /// Turns the text filter on or off without touching its text, then returns to the first
        /// page and relists.
        /// </summary>
        public void Filter(bool isOn)
        {
            _isFiltering = isOn;
            _pageOffset = 0;
        
            _listingFilterOptions.SetFilterStringEnabled(isOn);
            _listingManager.FilterOptionsChanged(_listingFilterOptions, true);

            RefreshSelectableListing();
        }

        /// <summary>
        /// OnSortButtonPressed updates the pressed button's SortDescending state, which picks the
        /// direction: a descending name button gives NameDes. The other two buttons are unselected
        /// so only one sort shows as active, and the new sort type goes to the manager before
        /// relisting.
        /// </summary>
        public void OnSortNameButtonPressed()
        {
            _sortNameButton.OnSortButtonPressed();
            _sortDateButton.SetButtonUnselected();
            _sortSizeButton.SetButtonUnselected();
            _sortType = _sortNameButton.SortDescending ? SortType.NameDes : SortType.NameAsc;
            _listingFilterOptions.SetSortType(_sortType);
            _listingManager.FilterOptionsChanged(_listingFilterOptions, true);
            RefreshSelectableListing();
        }

        /// <summary>
        /// Same sequence as the name button, choosing DateDes or DateAsc.
        /// </summary>
        public void OnSortDateButtonPressed()
        {
            _sortDateButton.OnSortButtonPressed();
            _sortNameButton.SetButtonUnselected();
            _sortSizeButton.SetButtonUnselected();
            _sortType = _sortDateButton.SortDescending ? SortType.DateDes : SortType.DateAsc;
            _listingFilterOptions.SetSortType(_sortType);
            _listingManager.FilterOptionsChanged(_listingFilterOptions, true);
            RefreshSelectableListing();
        }

        /// <summary>
        /// Same sequence as the name button, choosing SizeDes or SizeAsc.
        /// </summary>
        public void OnSortSizeButtonPressed()
        {
            _sortSizeButton.OnSortButtonPressed();
            _sortNameButton.SetButtonUnselected();
            _sortDateButton.SetButtonUnselected();
            _sortType = _sortSizeButton.SortDescending ? SortType.SizeDes : SortType.SizeAsc;
            _listingFilterOptions.SetSortType(_sortType);
            _listingManager.FilterOptionsChanged(_listingFilterOptions, true);
            RefreshSelectableListing();
        }
        
        /// <summary>
        /// Changes are ignored while the toggle is not interactable. Otherwise paging resets and
        /// the cached-only flag goes into the filter options before relisting.
        /// </summary>
        public void CachedOnlyToggle(bool isOn)
        {
            if (cachedOnlyToggle.interactable)
            {
                _pageOffset = 0;
                
                _listingFilterOptions.SetCachedOnly(isOn);
                _listingManager.FilterOptionsChanged(_listingFilterOptions, true);

                RefreshSelectableListing();
            }
        }
        
        /// <summary>
        /// Acts only while the toggle is interactable. On the Layout menu the choice is also stored
        /// as the default that OnEnable restores; then paging resets and the listing is rebuilt.
        /// </summary>
        public void ProjectsToggle(bool isOn)
        {
            if (projectsToggle.interactable)
            {
                if (selectModelMenuType == EMenuType.Layout)
                {
                    ApplicationManager.Instance.SetLayoutsGroupByProjectOnByDefault(isOn);
                }
                
                // Handle state
                _pageOffset = 0;
                
                _listingFilterOptions.SetProjectsListing(isOn);
                _listingManager.FilterOptionsChanged(_listingFilterOptions, true);

                RefreshSelectableListing();
            }
        }

        /// <summary>
        /// Only stores the Layout default that OnEnable applies to componentToggle;
        /// LoadSceneryAsComponent reads the toggle itself.
        /// </summary>
        public void ComponentsToggle(bool isOn)
        {
            if (selectModelMenuType == EMenuType.Layout)
            {
                ApplicationManager.Instance.SetLayoutsLoadAsComponentOnByDefault(isOn);
            }
        }
        
        //force refresh - should only be used when we need to refresh external directories that are sections in the file menu 
        // i.e. custom / kiosk drives where a user may have changed its contents
        public void RefreshView(bool resetOffset = true)
        {
            if(_dataViewMode == EDataViewMode.Loaded || _dataViewMode == EDataViewMode.Scenery)
            {
                if(resetOffset)
                    _pageOffset = 0;

                ForceRefreshSelectableListing();
            }
        }

        /// <summary>
        /// Acts only when switched on, so a false callback does nothing. It sets the mode, drops
        /// the open project, goes to the first page, switches the manager's display type and
        /// relists.
        /// </summary>
        public void LibrariesToggle(bool isOn)
        {
            if (isOn)
            {
                _dataViewMode = EDataViewMode.Libraries;
                ClearCurrentProject();

                _pageOffset = 0;
                // Notify Manager that we are changing to the Libraries view
                _listingManager.ChangeDisplayType(EDataViewMode.Libraries);
                RefreshSelectableListing();
            }
        }

        /// <summary>
        /// Same sequence as LibrariesToggle, for the Loaded view.
        /// </summary>
        public void LoadedToggle(bool isOn)
        {
            if (isOn)
            {
                _dataViewMode = EDataViewMode.Loaded;
                ClearCurrentProject();

                _pageOffset = 0;
                // Notify Manager that we are changing to the Loaded view
                _listingManager.ChangeDisplayType(EDataViewMode.Loaded);
                RefreshSelectableListing();
            }
        }
        
        /// <summary>
        /// Same sequence as LibrariesToggle, for the Recent view.
        /// </summary>
        public void RecentToggle(bool isOn)
        {
            if (isOn)
            {
                _dataViewMode = EDataViewMode.Recent;
                ClearCurrentProject();
                _pageOffset = 0;
                // Notify Manager that we are changing to the Recent view
                _listingManager.ChangeDisplayType(EDataViewMode.Recent);
                RefreshSelectableListing();
            }
        }

        /// <summary>
        /// Same sequence for the Points view. CurrentViewCanUsePagedMode refuses paging here, so
        /// the full listing is used.
        /// </summary>
        public void ScansToggle(bool isOn)
        {
            if (isOn)
            {
                _pageOffset = 0;
                _dataViewMode = EDataViewMode.Points;
                ClearCurrentProject();
                // Notify Manager that we are changing to the .pts scans view
                _listingManager.ChangeDisplayType(EDataViewMode.Points);
                RefreshSelectableListing();
            }
        }
        
        /// <summary>
        /// Same sequence for the Scenery view. Unlike the other view toggles, it also shows the
        /// projects and component toggles when switched on and hides them when switched off.
        /// </summary>
        public void OtherToggle(bool isOn)
        {
            if (isOn)
            {
                _pageOffset = 0;
                _dataViewMode = EDataViewMode.Scenery;
                ClearCurrentProject();
                // Notify Manager that we are changing to the Scenery view
                _listingManager.ChangeDisplayType(EDataViewMode.Scenery);
                RefreshSelectableListing();
            }

            projectsToggle.gameObject.SetActive(isOn);
            componentToggle.gameObject.SetActive(isOn);
        }
    
        /// <summary>
        /// Same sequence for the Posed view, which also uses the full listing.
        /// </summary>
        public void PosedToggle(bool isOn)
        {
            if (isOn)
            {
                _pageOffset = 0;
                _dataViewMode = EDataViewMode.Posed;
                ClearCurrentProject();
                // Notify Manager that we are changing to the Posed views
                _listingManager.ChangeDisplayType(EDataViewMode.Posed);
                RefreshSelectableListing();
            }
        }

        /// <summary>
        /// Same sequence for the EDataViewMode.Cintoo view. UpdateModelButtons then shows
        /// _cintooProjectBlockingPanel while _cintooManager reports a project open.
        /// </summary>
        public void CintooToggle(bool isOn)
        {
            if (isOn)
            {
                _pageOffset = 0;
                _dataViewMode = EDataViewMode.Cintoo;
                ClearCurrentProject();
                // Notify Manager that we are changing to the Cintoo views
                _listingManager.ChangeDisplayType(EDataViewMode.Cintoo);
                RefreshSelectableListing();
            }
        }

        /// <summary>
        /// Acts on both on and off and, unlike CachedOnlyToggle and ProjectsToggle, has no
        /// interactable check.
        /// </summary>
        public void CommonToggleChanged(bool isOn)
        {
            // Handle state
            _pageOffset = 0;

            _listingFilterOptions.SetShowCommonFiles(isOn);
            _listingManager.FilterOptionsChanged(_listingFilterOptions, true);
            RefreshSelectableListing();
        }

        /// <summary>
        /// Goes to the first page and redraws from whatever selection is stored, hiding the
        /// common-files toggle; no new listing is requested.
        /// </summary>
        public void Clear()
        {
            _pageOffset = 0;

            if (commonToggle != null)
            {
                commonToggle.gameObject.SetActive(false);
            }
        
            // Page has been hidden, do we need to do anymore here?
            UpdateModelButtons();
        }

        /// <summary>
        /// Loads a file with its experience, asking first through QuestionDlg when the file is over
        /// LARGE_FILE_SIZE. A 150 MB file prompts and loads only from the Yes callback; a 90 MB
        /// file loads at once.
        /// </summary>
        public void LoadModel(CADFile file, Experience experience)
        {
            if (file.FileSize > LARGE_FILE_SIZE) //if we are loading a model > 100MB show a warning
            {
                InteractionMenuManager.Instance.QuestionDlg.Show("Large Model Selected(" + file.FileSize.ToSizeString() + "), are you sure you want to load this?", EDialogButtons.YesCancel, () =>
                {
                    ModelSelected.Invoke(file, experience, true, null);
                });
            }
            else //any other model just load
            {
                ModelSelected.Invoke(file, experience, true, null);
            }
        }

        /// <summary>
        /// Raises ModelSelected for the file alone, with no experience.
        /// </summary>
        public void LoadModelOutput(Output output, CADFile file)
        {
            ModelSelected.Invoke(file, null, true, null);
        }

        /// <summary>
        /// Each display-mode toggle handler acts only when turned on, and starts the switch
        /// coroutine for its mode.
        /// </summary>
        public void OnViewModelTypeToggleValueChanged(bool active)
        {
            if (active)
            {
                ChangeModelDisplayState(ModelsViewType.Models);
            }
        }
        
        public void OnViewGuidesTypeToggleValueChanged(bool active)
        {
            if (active)
            {
                ChangeModelDisplayState(ModelsViewType.Guides);
            }
        }

        public void OnViewPanoramicTypeToggleValueChanged(bool active)
        {
            if (active)
            {
                ChangeModelDisplayState(ModelsViewType.Panoramic);
            }
        }
        
        public void OnViewExperiencesTypeToggleValueChanged(bool active)
        {
            if (active)
            {
                ChangeModelDisplayState(ModelsViewType.Experiences);
            }
        }

        /// <summary>
        /// Hides the add-component toggle for the EDataViewMode.Cintoo listing when asked to, or
        /// when the preference is off. When asked to show it, the toggle appears under user-based
        /// licensing only if the license manager reports it available, and under other licensing
        /// without that check. In both cases it is not shown while _isViewingCintooProjects is set.
        /// </summary>
        public void SetCintooAddComponentToggleVisibilityState(bool active)
        {
            if (active)
            {
                if (PreferenceManager.Instance.CintooSupportEnabled)
                {
                    if (_licensingManager == null)
                    {
                        _licensingManager = BaseLicensingManager.Instance;
                    }
                    
                    if (_licensingManager.UserBasedLicensing)
                    {
                        if (_licensingManager.IsCintooAvailable && !_isViewingCintooProjects)
                        {
                            _cintooTypeStruct.ToggleObject.SetActive(true);
                        }
                    }
                    else
                    {
                        if (!_isViewingCintooProjects)
                        {
                            _cintooTypeStruct.ToggleObject.SetActive(true);
                        }
                    }
                }
                else
                {
                    _cintooTypeStruct.ToggleObject.SetActive(false);
                }
            }
            else
            {
                _cintooTypeStruct.ToggleObject.SetActive(false);
            }
        }

        /// <summary>
        /// Outside the EDataViewMode.Cintoo view, the request is ignored.
        /// </summary>
        public void SetCintooProjectBlockingPanelState(bool active)
        {
            if (_dataViewMode == EDataViewMode.Cintoo)
            {
                _cintooProjectBlockingPanel.SetActive(active);
            }
        }

        /// <summary>
        /// Redraws the visible page. It builds the slice to show, fills the matching button view
        /// models and deactivates the rest, then updates the paging arrows, page text, project
        /// header, sort buttons and cached-only toggle. Any exception is logged and swallowed, so a
        /// failure leaves the later steps undone.
        /// </summary>
        public virtual void UpdateModelButtons()
        {
            // The blocking panel is hidden first, and shown again near the end only in the
            // EDataViewMode.Cintoo view.
            if (_cintooProjectBlockingPanel != null)
                _cintooProjectBlockingPanel.SetActive(false);

            try
            {
                // Experiences use their own button pool, so the page size depends on the mode.
                var numberOfButtons = _dataViewMode == EDataViewMode.Experiences ? _experiencePageCount : _pageCount;
                
                var numberOfListedSelectables = _currentSelection == null ? 0 : _currentSelection.Length;

                var validPath = new ModelListingSelectable[0];
            
                // Check if the data is valid for the selection procedure
                if (SelectionValid)
                {
                    // Grab the listing array for the current selection
                    if (_usingPagedMode)
                    {
                        // The server has already returned just this page, so the result is shown
                        // as is.
                        validPath = _currentListingPageResult?.Selectables;
                    }
                    else
                    {
                        // Get the number of buttons to be populated
                        var numButtons = _usingPagedMode ? Mathf.Min(numberOfListedSelectables, numberOfButtons) : Mathf.Min(numberOfListedSelectables - _pageOffset, numberOfButtons);

                        // create valid button path
                        validPath = new ModelListingSelectable[numButtons];

                        // Grab the selectables from the currentSelection
                        Array.Copy(_currentSelection, _pageOffset, validPath, 0, numButtons);
                    }
                }
                
                if (_dataViewMode == EDataViewMode.Experiences)
                {
                    // Populate experience button views; clear the rest...
                    if (_experienceButtonVMs == null)
                    {
                        // Without an experience pool nothing is drawn, and the paging and header
                        // updates below are skipped too.
                        return;
                    }
                    
                    // Fills buttons up to the data length or the pool size, whichever is smaller.
                    // The loop after it deactivates the remaining buttons, so a short last page
                    // leaves its empty slots hidden.
                    for (int i = 0; i < validPath.Length && i < _experiencePageCount; i++)
                    {
                        _experienceButtonVMs[i].SetFile(validPath[i]);
                    }

                    // Clear
                    for (int i = validPath.Length; i < _experiencePageCount; i++)
                    {
                        _experienceButtonVMs[i].Deactivate();
                    }
                }
                else
                {
                    // Populate model button views; clear the rest...
                    if (_modelButtonVMs == null)
                    {
                        return;
                    }
                
                    // Populate
                    for (int i = 0; i < validPath.Length && i < _pageCount; i++)
                    {
                        _modelButtonVMs[i].SetFile(validPath[i]);
                    }

                    // Clear
                    for (int i = validPath.Length; i < _pageCount; i++)
                    {
                        _modelButtonVMs[i].Deactivate();
                    }

                    // The EDataViewMode.Cintoo view blocks its buttons while _cintooManager has a
                    // project open.
                    if (_dataViewMode == EDataViewMode.Cintoo)
                    {
                        _cintooProjectBlockingPanel.SetActive(_cintooManager.CintooProjectOpen);
                    }
                }
                
                // Update page up/down buttons
                pageUp.interactable = _pageOffset > 0 || _listingManager.PageBackAvailable();

                // Calculate page down availability
                var enablePageDown = numberOfListedSelectables > (_pageOffset + numberOfButtons);
                
                // Paged: folders count toward the total, so 20 files and 2 folders at offset 0
                // with 12 buttons enable the next page.
                if (_usingPagedMode && _currentListingPageResult != null)
                {
                    enablePageDown = (_currentListingPageResult.TotalCount + _currentListingPageResult.Query.ImmediateFolderCount) > (_pageOffset + numberOfButtons);
                    
                    // As no files to display, we have to determine that there's possible immediate folders,
                    // as deciding page down is possible on the main total count calc will falsely show the down arrow.
                    if (_currentListingPageResult.TotalCount < 1)
                    {
                        enablePageDown = _currentListingPageResult.Query.MoreFoldersToDisplayAfterThisPage;
                    }
                }
                
                pageDown.interactable = enablePageDown;

                // Update Page Text
                if (validPath.Length == 0)
                {
                    // An empty page shows no page text rather than a count.
                    pageText.text = string.Empty;
                }
                else
                {
                    // Integer division gives the page number, and the total is rounded up: offset
                    // 24, 12 buttons and 30 items show 3 of 3.
                    var currentPage = _pageOffset / numberOfButtons + 1;
                    var totalPageCount = Mathf.CeilToInt((float)SelectablesTotalCount / numberOfButtons);
                    pageText.text = $"{currentPage} of {totalPageCount}";
                }
                
                // The project header follows the manager's current folder on every redraw.
                SetCurrentProject(_listingManager.GetCurrentFolder());
                
                SetSortTogglesActiveStates();

                UpdateCachedToggleVisibility();
                
                // Need to hide the option to select outputs from the non-selectables scenario
                if (_layoutOutputSelectOverlay != null)
                {
                    _layoutOutputSelectOverlay.gameObject.SetActive(false);
                }
            }
            catch (Exception e)
            {
                Debug.Log($"Failed to updated buttons: {e.Message}\n{e.StackTrace}");
            }
        }

        /// <summary>
        /// Sets the paging arrows only, without drawing buttons. GetCurrentSelectableListing calls
        /// it before a paged request, so it reads the previous page result. Its paged test uses
        /// TotalCount alone, leaving out the folders that UpdateModelButtons adds once the new
        /// result arrives.
        /// </summary>
        private void UpdatePageBackForwardButtons()
        {
            // Calculate page down availability
            var numberOfListedSelectables = _currentSelection == null ? 0 : _currentSelection.Length;
            var numberOfButtons = _dataViewMode == EDataViewMode.Experiences ? _experiencePageCount : _pageCount;
            var enablePageDown = numberOfListedSelectables > (_pageOffset + numberOfButtons);
            
            if (_usingPagedMode && _currentListingPageResult != null)
            {
                enablePageDown = _currentListingPageResult.TotalCount > (_pageOffset + numberOfButtons);
            }
            
            // Update page up/down buttons
            pageUp.interactable = _pageOffset > 0 || _listingManager.PageBackAvailable();
            pageDown.interactable = enablePageDown;
        }
        
        /// <summary>
        /// Routes a tile choice by the current mode. Points opens the point cloud overlay,
        /// EDataViewMode.Cintoo loads at once with no size check, and Experiences loads with the
        /// size check. Other modes go through the selected-model overlay, the output selection
        /// overlay or a direct load.
        /// </summary>
        public virtual void TileSelected(CADFile file, Experience experience = null)
        {
            switch (_dataViewMode)
            {
                case EDataViewMode.Points:
                    // The point cloud is read from the file cache, at the cache path joined with
                    // the file name.
                    var filepath = System.IO.Path.Combine(Managers.Get<FileCacheManager>().CachePath, file.Name);
                    ptsReader.PTSPath = filepath;
                    ptsReader.PTSFileContainer = file;
                    PointCloudUI.Instance.SetPointCloudOverlayPanelActive(true);
                    break;
                
                case EDataViewMode.Cintoo:
                    ModelSelected.Invoke(file, null, true, null);
                    break;
                
                case EDataViewMode.Experiences:
                    if (file.FileSize > LARGE_FILE_SIZE) //if we are loading a model > 100MB show a warning
                    {
                        InteractionMenuManager.Instance.QuestionDlg.Show("Large Model Selected(" + file.FileSize.ToSizeString() + "), are you sure you want to load this?", EDialogButtons.YesCancel, () =>
                        {
                            ModelSelected.Invoke(file, experience, true, null);
                        });
                    }
                    else //any other model just load
                    {
                        ModelSelected.Invoke(file, experience, true, null);
                    }
                    break;
                
                default:
                    // When a selected-model overlay is assigned, it takes over the choice and
                    // nothing loads here.
                    if (_selectedModelOverlay != null)
                    {
                        _selectedModelOverlay.Display(file);
                    }
                    else
                    {
                        // Check if this file has selectable outputs and isn't an layout
                        var selectableOutputs = AdditionalFileHelper.GetUserSelectableOutputs(file.Outputs);
                        // Files with user-selectable outputs open the output selection overlay
                        // instead of loading, when that overlay is assigned.
                        if (selectableOutputs != null && selectableOutputs.Length > 0 && _layoutOutputSelectOverlay != null)
                        {
                            _layoutOutputSelectOverlay.Display(file);
                        }
                        else
                        {
                            if (file.FileSize > LARGE_FILE_SIZE) //if we are loading a model > 100MB show a warning
                            {
                                // This prompt shows the fixed limit text, not the file's own size.
                                InteractionMenuManager.Instance.QuestionDlg.Show("Large Model Selected(> 100MB), are you sure you want to load this?", EDialogButtons.YesCancel, () =>
                                {
                                    ModelSelected.Invoke(file, experience, true, null);
                                });
                            }
                            else //any other model just load
                            {
                                ModelSelected.Invoke(file, experience, true, null);
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Shows the project header, opens the folder in the manager, then relists from the first
        /// page. The redraw sets the header again from the manager's current folder.
        /// </summary>
        public virtual void ProjectTileSelected(ProjectFolder projectFolder)
        {
            SetCurrentProject(projectFolder);
            
            _listingManager.OpenProjectFolder(projectFolder);
            _pageOffset = 0;
            RefreshSelectableListing();
        }

        /// <summary>
        /// Wraps the guide in a CADFile and opens its second experience, at index 1, so that
        /// constructor must give the file at least two experiences.
        /// </summary>
        public virtual void GuideTileSelected(Guide guide)
        {
            CADFile guideFile = new CADFile(guide);
            ModelSelected.Invoke(guideFile, guideFile.Experiences[1], true, null);
        }
        
        /// <summary>
        /// Builds a CADFile for the panorama with .exp added to its name, one PanoramicImages
        /// experience and IsPanoramic set, then opens that experience.
        /// </summary>
        public virtual void PanoramicTileSelected(PanoramicFile panoramic)
        {
            CADFile panoramicFile = new CADFile()
            {
                FileSize = panoramic.FileSize,
                Id = panoramic.Id,
                Name = panoramic.Name + ".exp",
                Folder = panoramic.Folder,
                FolderId = panoramic.FolderId,
                Experiences = new Experience[]
                {
                    new Experience()
                    {
                        Type = "PanoramicImages",
                        Name = panoramic.Name
                    }
                },
                ModifiedDate = panoramic.ModifiedDate,
                IsPanoramic = true
            };
            
            ModelSelected.Invoke(panoramicFile, panoramicFile.Experiences[0], true, null);
        }
        
        /// <summary>
        /// Rebuilds the filter options from the toggles, then lets the manager switch to this menu
        /// type and mode. On a switch, this view registers its relist and error callbacks with the
        /// manager and relists. Otherwise it relists only when the manager reports a pending
        /// update.
        /// </summary>
        public void SetListingManagerState()
        {
            if (_listingManager == null)
                _listingManager = ListingManager.Instance;
            
            var refreshNeeded = false;
            
            // Must run before ChangeDisplayMode, which receives the fresh options.
            SetInitialFilteringState();
            
            if (_listingManager == null)
            {
                _listingManager = ListingManager.Instance;
            }

            // Change display type will notify any previously showing cached listing of updates
            // if the manager view has changed
            if (_listingManager.ChangeDisplayMode(selectModelMenuType, _dataViewMode, _listingFilterOptions))
            {
                refreshNeeded = true;
                
                // Attempt to update when new file data is available
                _listingManager.RefreshCompleteAction = RefreshSelectableListing;
                // Refresh errors go to RefreshDataError, which picks the dialog by menu type.
                _listingManager.OnRefreshErrorAction = RefreshDataError;
            }
            
            // The data manager might also signal in the same way if an update has been cached and is available for a previously browsed folder
            // In which case we can also refresh the UI
            else if (_listingManager.RefreshRequired())
            {
                refreshNeeded = true;               
            }

            // In either case, the view returns to the first page before relisting.
            if (refreshNeeded)
            {
                _pageOffset = 0;
                RefreshSelectableListing();
            }
        }

        /// <summary>
        /// Hands the updated file to the manager; the view is not redrawn here.
        /// </summary>
        public void UpdateSelectedModel(CADFile updatedData)
        {
            _listingManager.UpdateSelectable(updatedData);
        }
            
        /// <summary>
        /// Scans the stored selection for a CADFile entry with that id, returning null when none
        /// matches. In paged mode only the current page is searched. The selection must not be
        /// null, because foreach over a null array throws.
        /// </summary>
        public CADFile GetCADFileFromSelection(Guid id)
        {
            foreach (var modelFileSelectable in _currentSelection)
            {
                if (modelFileSelectable.SelectableType == EModelListingSelectableType.CADFile)
                {
                    var cadFile = (CADFile)modelFileSelectable;
                    if (cadFile.Id == id)
                    {
                        return cadFile;
                    }
                }
            }

            return null;
        }
        
        #region Private Methods
        
        /// <summary>
        /// Signed in is reported ahead of merely connected; when both are false, the offline text
        /// is shown.
        /// </summary>
        private void UpdateWebStatus()
        {
            if (statusText != null)
            {
                if (WebClientManager.Instance.IsSignedIn)
                {
                    statusText.text = "SIGNED IN";
                }
                else if (WebClientManager.Instance.IsEnabled)
                {
                    statusText.text = "CONNECTED";
                }
                else
                {
                    statusText.text = "OFF-LINE";
                }
            }
        }
        
        /// <summary>
        /// Shows all three sort buttons. Then, at the Libraries root with no project open, it moves
        /// a date selection to name and deactivates the date button.
        /// </summary>
        private void SetSortTogglesActiveStates()
        {
            _sortNameButton.gameObject.SetActive(true);
            
            _sortDateButton.gameObject.SetActive(true);
            
            _sortSizeButton.gameObject.SetActive(true);
            
            if (_dataViewMode == EDataViewMode.Libraries && _currentProjectFolder == null)
            {
                if (_sortDateButton.IsCurrentSelection)
                {
                    _sortNameButton.SetButtonSelected();
                }

                _sortDateButton.DeactivateButton();
            }
        }
        
        /// <summary>
        /// Downloads the panoramic package list into the cache and blocks on Task.Run(...).Wait(),
        /// so the caller stalls until the download task finishes. If the file exists, it is read as
        /// XML with DTD processing ignored and no resolver, and each NonProcFile entry becomes a
        /// panoramic CADFile with .exp added to its name. Otherwise, or when there are no entries,
        /// the list is empty.
        /// </summary>
        private List<CADFile> PanoramicImageFiles()
        {
            var panoramicCSVPath = System.IO.Path.Combine(Managers.Get<FileCacheManager>().CachePath, "PanoramicPackages.dat");
            Task.Run(() => WebClientManager.Instance.DownloadPanoramicDataAsync(panoramicCSVPath)).Wait();
            List<CADFile> panoramicImageFiles = new List<CADFile>();

            XmlSerializer xmlserializer = new XmlSerializer(typeof(PanoramicPackageXMLHandler));
            if (File.Exists(panoramicCSVPath))
            {
                FileStream fs = new FileStream(panoramicCSVPath, FileMode.Open);
                var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                PanoramicPackageXMLHandler data = (PanoramicPackageXMLHandler)xmlserializer.Deserialize(XmlReader.Create(fs, readerSettings));
                if (data.NonProcFile != null)
                {
                    foreach (var panoramic in data.NonProcFile)
                    {
                        panoramicImageFiles.Add(new CADFile()
                        {
                            FileSize = panoramic.FileSize,
                            Id = panoramic.Id,
                            Name = panoramic.Name + ".exp",
                            Folder = panoramic.Folder,
                            Experiences = new Experience[]
                            {
                                new Experience()
                                {
                                    Type = "PanoramicImages",
                                    Name = panoramic.Name
                                }
                            },
                            ModifiedDate = panoramic.ModifiedDate,
                            IsPanoramic = true
                        });
                    }
                }   
                fs.Close();
            }
          
            return panoramicImageFiles;
        }

        /// <summary>
        /// Opens the panorama named by PanoramaKioskManager. A copy in the file cache is loaded
        /// directly and marked in FoundPanoramaInCache; otherwise the package list is downloaded
        /// and matched by exact name. With no match, or with no kiosk file, it shows an error and
        /// leaves kiosk mode.
        /// </summary>
        private void LaunchPanoramaInKioskMode()
        {
            bool found = false;
            
            if (PanoramaKioskManager.Instance != null && PanoramaKioskManager.Instance.PanoramaKioskFile != null)
            {
                var fileName = PanoramaKioskManager.Instance.PanoramaKioskFile;

                var cachedFilepath = Path.Combine(Managers.Get<FileCacheManager>().CachePath, fileName);
                if (File.Exists(cachedFilepath))
                {
                    //found
                    found = true;

                    // A CADFile is built around the cached file, with one PanoramicImages
                    // experience named after it.
                    CADFile file = new CADFile()
                        {
                            FileSize = 1,
                            Id = new Guid(),
                            Name = fileName,
                            Folder = "",
                            Experiences = new Experience[]
                            {
                                new Experience()
                                {
                                    Type = "PanoramicImages",
                                    Name = fileName
                                }
                            },
                            ModifiedDate = DateTime.Now,
                        };

                    if (ApplicationManager.Instance != null)
                    {
                        ApplicationManager.Instance.FoundPanoramaInCache = true;
                    }
                    ModelSelected.Invoke(file, file.Experiences[0], true, null);
                }
                else
                {
                    //not cached
                    var panoramicImageFiles = PanoramicImageFiles();
                    // Package names carry the added .exp, so the kiosk file name must include that
                    // suffix to match; for example, a kiosk file Lobby.exp matches the package
                    // entry Lobby. The loop does not stop at the first match, so each matching
                    // entry raises ModelSelected.
                    foreach (var panoramicFile in panoramicImageFiles)
                    {
                        if (panoramicFile.Name == PanoramaKioskManager.Instance.PanoramaKioskFile)
                        {
                            found = true;
                            if (ApplicationManager.Instance != null)
                            {
                                ApplicationManager.Instance.FoundPanoramaInCache = false;
                            }
                            ModelSelected.Invoke(panoramicFile, panoramicFile.Experiences[0], true, null);
                        }
                    }
                }
            }

            // Failure also clears IsInPanoramicKioskMode after the error is reported.
            if (!found)
            {
                InteractionMenuManager.Instance.ErrorDisplayInterface.ShowError("Could not access Panorama", String.Format("Could not access panorama named: {0}, Check file permissions", PanoramaKioskManager.Instance.PanoramaKioskFile));
                Debug.Log(String.Format("Could not access panorama named: {0}, Check file permissions", PanoramaKioskManager.Instance.PanoramaKioskFile));
                ApplicationManager.Instance.IsInPanoramicKioskMode = false;
            }
        }
        
        /// <summary>
        /// A null folder clears the header; otherwise the header shows the folder name and its full
        /// path. The folder is stored in both cases, and is read by sorting and by
        /// GetPageQueryFromCurrentOptions.
        /// </summary>
        private void SetCurrentProject(ProjectFolder projectFolder)
        {
            if (projectFolder == null)
            {
                ClearCurrentProject();
            }
            else
            {
                _currentProjectName = projectFolder.Name;
                projectText.text = _currentProjectName;
                
                string projectPath = GetProjectPath(projectFolder);
                _fullProjectText.text = projectPath;
                
                projectPanel.SetActive(true);
            }
            
            _currentProjectFolder = projectFolder;
        }

        /// <summary>
        /// GetProjectFolderPath appends the path into the builder; the returned count is not used.
        /// </summary>
        private string GetProjectPath(ProjectFolder projectFolder)
        {
            ProjectFolder currentFolder = projectFolder;
            StringBuilder pathBuilder = new StringBuilder();

            currentFolder.GetProjectFolderPath(pathBuilder, out var count, true);
            
            return pathBuilder.ToString();
        }
        
        /// <summary>
        /// SetSortTogglesActiveStates and the Libraries page query also read a null
        /// _currentProjectFolder as no project being open.
        /// </summary>
        private void ClearCurrentProject()
        {
            _currentProjectName = string.Empty;
            _currentProjectFolder = null;
            projectPanel.SetActive(false);
        }
        
        /// <summary>
        /// Unselects all three buttons, then marks the one matching _sortType with its direction,
        /// where true means descending. The NameAsc value set in Awake marks the name button as
        /// ascending.
        /// </summary>
        private void SetSortButtonStates()
        {
            _sortNameButton.SetButtonUnselected();
            _sortDateButton.SetButtonUnselected();
            _sortSizeButton.SetButtonUnselected();

            switch (_sortType)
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
                case SortType.SizeAsc:
                    _sortSizeButton.SetInitialSelectedSortButton(false);
                    break;
                case SortType.SizeDes:
                    _sortSizeButton.SetInitialSelectedSortButton(true);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Runs as a coroutine because the switch to Guides waits for a license check.
        /// </summary>
        private void ChangeModelDisplayState(ModelsViewType newModelViewType)
        {
            StartCoroutine(ChangeDisplayingModelsView(newModelViewType));
        }
        
        /// <summary>
        /// Ignores a request for the current view. Switching to Guides first waits for the license
        /// fetch, and stops with an error dialog when no license is granted, leaving the view
        /// unchanged. Otherwise the old mode's toggle is cleared and shown again, the new mode's
        /// header image and text are set and its toggle hidden, and the manager switches display
        /// type before the listing reloads from the first page.
        /// </summary>
        private IEnumerator ChangeDisplayingModelsView(ModelsViewType newModelsViewType)
        {
            if (newModelsViewType == _currentViewType)
                yield break;
            
            if (_licensingManager == null)
            {
                _licensingManager = BaseLicensingManager.Instance;
            }

            if (newModelsViewType == ModelsViewType.Guides)
            {
                yield return _licensingManager.GetGuidesLicenses(); 
               
                // The fetch is yielded on first, so IsGuidesLicense reflects the license state it
                // obtained.
                if (!_licensingManager.IsGuidesLicense)
                {
                    ApplicationManager.Instance.ErrorDisplay.ShowError(
                        "Guides License Check",
                        $"You have not been allocated a Guides Author '{_licensingManager.GuidesAuthorLicenseString}' " +
                        $"or Guides Operator '{_licensingManager.GuidesOperatorLicenseString}' license feature to this device.",
                        true);
                    yield break;
                }
            }
            
            // The outgoing mode's toggle is unticked and its entry shown again, so it can be
            // picked later.
            switch (_currentViewType)
            {
                case ModelsViewType.Models:
                    _modelTypeStruct.Toggle.isOn = false;
                    _modelTypeStruct.ToggleObject.SetActive(true);
                    break;
                
                case ModelsViewType.Guides:
                    _guidesTypeStruct.Toggle.isOn = false;
                    _guidesTypeStruct.ToggleObject.SetActive(true);
                    _isViewingGuides = false;
                    break;
                
                case ModelsViewType.Panoramic:
                    _panoramicTypeStruct.Toggle.isOn = false;
                    _panoramicTypeStruct.ToggleObject.SetActive(true);
                    _isViewingPanoramics = false;
                    break;
                
                case ModelsViewType.Experiences:
                    _experiencesTypeStruct.Toggle.isOn = false;
                    _experiencesTypeStruct.ToggleObject.SetActive(true);
                    break;
            }
        
            _currentViewType = newModelsViewType;
            
            _pageOffset = 0;

            // This still sees the old _dataViewMode; the redraw after RefreshSelectableListing
            // calls it again with the new mode.
            UpdateCachedToggleVisibility();
            
            switch (_currentViewType)
            {
                case ModelsViewType.Models:
                    _displayModeImage.sprite = _modelTypeStruct.Image.sprite;
                    _displayModeText.text = _modelTypeStruct.Text.text;
                    _modelTypeStruct.ToggleObject.SetActive(false);
                    _dataViewMode = EDataViewMode.CADFiles;
                    _listingManager.ChangeDisplayType(EDataViewMode.CADFiles);
                    break;
                
                case ModelsViewType.Guides:
                    _displayModeImage.sprite = _guidesTypeStruct.Image.sprite;
                    _displayModeText.text = _guidesTypeStruct.Text.text;
                    _guidesTypeStruct.ToggleObject.SetActive(false);
                    _isViewingGuides = true;
                    _dataViewMode = EDataViewMode.Guides;
                    _listingManager.ChangeDisplayType(EDataViewMode.Guides);
                    break;
                
                case ModelsViewType.Panoramic:
                    _displayModeImage.sprite = _panoramicTypeStruct.Image.sprite;
                    _displayModeText.text = _panoramicTypeStruct.Text.text;
                    _panoramicTypeStruct.ToggleObject.SetActive(false);
                    _isViewingPanoramics = true;
                    _dataViewMode = EDataViewMode.Panoramics;
                    _listingManager.ChangeDisplayType(EDataViewMode.Panoramics);
                    break;
                
                case ModelsViewType.Experiences:
                    _displayModeImage.sprite = _experiencesTypeStruct.Image.sprite;
                    _displayModeText.text = _experiencesTypeStruct.Text.text;
                    _experiencesTypeStruct.ToggleObject.SetActive(false);
                    _dataViewMode = EDataViewMode.Experiences;
                    _listingManager.ChangeDisplayType(EDataViewMode.Experiences);
                    break;
            }
            
            SetViewModeState(_currentViewType);

            // A project opened in the previous mode does not carry over.
            ClearCurrentProject();
            
            RefreshSelectableListing();

            yield return null;
        }
        
        /// <summary>
        /// Exactly one container is active: the experience container for Experiences, and the model
        /// container for every other view.
        /// </summary>
        private void SetViewModeState(ModelsViewType viewType)
        {
            modelContainer.gameObject.SetActive(true);
            _experienceContainer.gameObject.SetActive(false);

            if (viewType == ModelsViewType.Experiences)
            {
                modelContainer.gameObject.SetActive(false);
                _experienceContainer.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Drops the manager's listing data when the file cache is cleared.
        /// </summary>
        private void OnCacheCleared()
        {
            _listingManager.ClearData();
        }

        /// <summary>
        /// Points the manager at the cache manager's current server cache; Awake also calls it once
        /// to set the starting cache.
        /// </summary>
        private void OnCacheChanged()
        {
            _listingManager.SetServerCacheHandler(_cacheManager.CurrentServerCache);
        }

        /// <summary>
        /// Makes the manager rebuild its current listing before the view relists.
        /// </summary>
        private void ForceRefreshSelectableListing()
        {
            _listingManager.ForceRefreshCurrentListing();
            RefreshSelectableListing();
        }

        /// <summary>
        /// Entry point that most handlers use to reload; the work is done in
        /// GetCurrentSelectableListing.
        /// </summary>
        protected void RefreshSelectableListing()
        {
            GetCurrentSelectableListing();
        }

        /// <summary>
        /// Uses a paged request when the preference allows it, the mode supports it and cached-only
        /// is off. The Libraries root, or a projects listing with no folder open, has no page to
        /// request, so it falls through with currentListingEmpty set. The paged request is started
        /// without being awaited and fills the page later on the main thread.
        /// </summary>
        private void GetCurrentSelectableListing()
        {
            var currentListingEmpty = false;
            
            if (PreferenceManager.Instance.UsePagedModelListing && CurrentViewCanUsePagedMode && !_listingFilterOptions.CachedOnly)
            {
                UpdatePageBackForwardButtons();
                
                if (_listingManager.GetCurrentFolder() == null)
                {
                    if (_dataViewMode == EDataViewMode.Libraries || _listingFilterOptions.ProjectsListing)
                        currentListingEmpty = true;
                }
                
                if (!currentListingEmpty)
                {
                    _listingManager.SetCurrentListingShowingCachedFiles(false);
                    GetCurrentSelectableListingPageAsync();
                    return;
                }
            }

            // Before the full listing is used, any page request still open for this view is
            // cancelled and the spinner is hidden; RequestCurrentListingPageComplete ignores a
            // cancelled result.
            if (_usingPagedMode && BasePagedListingManager.Instance.HasActiveQueryForRequester(this as BaseSelectModelViewModel))
            {
                BasePagedListingManager.Instance.CancelRequestForRequester(this as BaseSelectModelViewModel);
                _pagedListingProgressIndicator.Hide();
            }
            
            _usingPagedMode = false;
            _currentSelection = _listingManager.GetCurrentListing(currentListingEmpty);
            UpdateModelButtons();
        }

        /// <summary>
        /// Awaitable version of GetCurrentSelectableListing with the same branches.
        /// ignoreCacheSetting lets a paged request run even while cached-only is on.
        /// </summary>
        private async Task GetCurrentSelectableListingAsync(bool ignoreCacheSetting = false)
        {
            var currentListingEmpty = false;
            
            if (PreferenceManager.Instance.UsePagedModelListing && CurrentViewCanUsePagedMode && (ignoreCacheSetting || !_listingFilterOptions.CachedOnly))
            {
                await Awaitable.MainThreadAsync(); // Switch to main thread (UI Callbacks)
                UpdatePageBackForwardButtons();
                
                if (_listingManager.GetCurrentFolder() == null)
                {
                    if (_dataViewMode == EDataViewMode.Libraries || _listingFilterOptions.ProjectsListing)
                        currentListingEmpty = true;
                }
                
                if (!currentListingEmpty)
                {
                    _listingManager.SetCurrentListingShowingCachedFiles(false);
                    await GetCurrentSelectableListingPageAsync();
                    return;
                }
            }
            
            if (_usingPagedMode && BasePagedListingManager.Instance.HasActiveQueryForRequester(this as BaseSelectModelViewModel))
            {
                BasePagedListingManager.Instance.CancelRequestForRequester(this as BaseSelectModelViewModel);
                _pagedListingProgressIndicator.Hide();
            }
            
            _usingPagedMode = false;
            _currentSelection = await _listingManager.GetCurrentListingAsync(currentListingEmpty);
            UpdateModelButtons();
        }

        /// <summary>
        /// Marks paged mode before the request so that later paging and counts read page data. It
        /// then shows the spinner on the main thread and runs the manager request on a worker
        /// thread.
        /// </summary>
        private async Awaitable GetCurrentSelectableListingPageAsync()
        {
            _usingPagedMode = true;
            
            await Awaitable.MainThreadAsync(); // Switch to main thread (UI Callbacks)
            _pagedListingProgressIndicator.ShowProgressIndeterminate();
            
            // The query is built inside the lambda, so it takes _pageOffset, the sort and the
            // filter as they stand when the worker runs.
            var listingResult = await Task.Run(() => _listingManager.RequestCurrentListingPageAsync(GetPageQueryFromCurrentOptions()));
            
            await Awaitable.MainThreadAsync(); // Switch to main thread (UI Callbacks)
            RequestCurrentListingPageComplete(listingResult);
        }
        
        /// <summary>
        /// Handles a finished page request on the main thread.
        /// </summary>
        private void RequestCurrentListingPageComplete(ListingPageResult result)
        {
            // Unity's overloaded == makes this true when the component was destroyed while the
            // request was running, so no UI is touched.
            if (this == null || gameObject == null)
            {
                return;
            }
            
            // A null result is an ignored duplicate, and a cancelled one was replaced by a newer
            // request; either way, that request shows its own page, whether or not it has finished
            // by now.
            if (result == null || result.Error == "Cancelled")
            {
                return;
            }
            
            // The spinner is hidden for a real result or an error. On an error, the previous page
            // stays on screen.
            _pagedListingProgressIndicator.Hide();
            
            if (result == null || !String.IsNullOrEmpty(result.Error))
            {
                // RefreshDataError looks up the error display for this menu type when needed.
                RefreshDataError("Model Listing Error", result?.Error, false);
                return;
            }
            
            // Both fields share the page array, which SelectionValid and GetCADFileFromSelection
            // read.
            _currentListingPageResult = result;
            _currentSelection = result.Selectables;
            UpdateModelButtons();
        }

        /// <summary>
        /// Builds the server page request from the current state: the filter text only when
        /// filtering is enabled, the manager's current folder id or null at the root, and the
        /// mode's page size. Inside a Libraries project, the library components query also carries
        /// the project name.
        /// </summary>
        private BaseListingPageQuery GetPageQueryFromCurrentOptions()
        {
            var filterString = _listingFilterOptions.FilterStringEnabled ? _listingFilterOptions.FilterString : String.Empty;
            
            var currentFolderQuery = _listingManager.GetCurrentFolder() == null ? null : (Guid?)_listingManager.GetCurrentFolder().Id;
        
            var offsetCount = _dataViewMode == EDataViewMode.Experiences ? _experiencePageCount : _pageCount;

            if (_dataViewMode == EDataViewMode.Libraries && _currentProjectFolder != null)
            {
                // The flag after the sort type is the inverse of ShowCommonFiles: with common
                // files shown, it is false.
                return new ListingPageQueryLibraryComponents(_dataViewMode, _pageOffset, offsetCount, _sortType, 
                    !_listingFilterOptions.ShowCommonFiles, filterString, currentFolderQuery, this as BaseSelectModelViewModel, _currentProjectFolder.Name);
            }

            return new ListingPageQuery(_dataViewMode, _pageOffset, offsetCount, _sortType, 
                !_listingFilterOptions.ShowCommonFiles, filterString, currentFolderQuery, this as BaseSelectModelViewModel);
        }
        
        /// <summary>
        /// Event delegate function to handle processing of a model listing refresh error
        /// </summary>
        /// <param name="errorTitle">Title to display for the error dialog box</param>
        /// <param name="errorMessage">The refresh error message</param>
        /// <param name="setOnClose">This error is blocking, if set, we should exit current scene when the dialog box is closed</param>
        private void RefreshDataError(string errorTitle, string errorMessage, bool setOnClose)
        {
            // Main menus use the application error display and, for blocking errors, make closing
            // it raise ExitScene. Layout menus use the layout error view and ignore setOnClose.
            // Other menu types show nothing.
            switch (selectModelMenuType)
            {
                case EMenuType.Main:
                    if (_errorDisplay == null)
                    {
                        _errorDisplay = ApplicationManager.Instance.ErrorDisplay;
                    }

                    _errorDisplay.ShowError(errorTitle, errorMessage);

                    if (setOnClose)
                    {
                        // Panel is not overlayed - we need to prompt the user to exit this menu
                        _errorDisplay.SetCloseAction(ExitScene);
                    }
                    break;
                
                case EMenuType.Layout:
                    if (_errorDisplay == null)
                    {
                        _errorDisplay = InteractionMenuLayoutManager.Instance.ErrorVM;
                    }

                    _errorDisplay.ShowError(errorTitle, errorMessage);
                    break;

            }
        }
        
        /// <summary>
        /// Creates a new options object from the widgets, so settings not reflected in a toggle are
        /// lost. Offline forces cached-only, and being online but signed out restricts the listing
        /// to common files. ShowCommonFiles defaults to true, and only the signed-out case takes
        /// commonToggle's value; Show later restores the signed-in choice. With no filterToggle,
        /// the text filter is on.
        /// </summary>
        private void SetInitialFilteringState()
        {
            _listingFilterOptions = new SelectableListingFilterOptions();
            _listingFilterOptions.SetSortType(_sortType);

            // Network Available
            if (WebClientManager.Instance.IsEnabled)
            {
                if (cachedOnlyToggle != null)
                {
                    _listingFilterOptions.SetCachedOnly(cachedOnlyToggle.isOn);
                }

                // Not logged in, but may have a network connection - (Used to control display of server 'common folder')
                if (!WebClientManager.Instance.IsSignedIn)
                {
                    _listingFilterOptions.SetShowOnlyCommonFiles(true);
                }
            }
            else
            {
                // No network available - for now, force offline only as the updated listing mechanism doesn't
                // quite handle this in all scenarios yet
                _listingFilterOptions.SetCachedOnly(true);
            }

            if (projectsToggle != null)
            {
                _listingFilterOptions.SetProjectsListing(projectsToggle.isOn);
            }
        
            _listingFilterOptions.SetShowCommonFiles(true);
            if (commonToggle != null && !WebClientManager.Instance.IsSignedIn)
            {
                _listingFilterOptions.SetShowCommonFiles(commonToggle.isOn);
            }
            
            _listingFilterOptions.SetFilterString(filterTextInputField.text);
            
            if (filterToggle != null)
            {
                _listingFilterOptions.SetFilterStringEnabled(filterToggle.isOn);
            }
            else
            {
                _listingFilterOptions.SetFilterStringEnabled(true);
            }
        }

        #endregion //Private Methods

        #region Init and Exit

        /// <summary>
        /// Sets up the view once. It resolves managers, follows cache events, links overlays and
        /// button view models to this instance, picks the starting mode for the menu type and sets
        /// name-ascending sort. It then syncs with the manager and forces a first listing.
        /// </summary>
        protected virtual void Awake()
        {
            if (_listingManager == null)
            {
                _listingManager = ListingManager.Instance;
            }
            
            _licensingManager = BaseLicensingManager.Instance;
            
            _cacheManager = Managers.Get<FileCacheManager>();
            // Unsubscribed in OnDestroy.
            _cacheManager.CacheCleared += OnCacheCleared;
            _cacheManager.CacheChanged += OnCacheChanged;
            
            OnCacheChanged();
            
            if (_selectedModelOverlay != null)
            {
                _selectedModelOverlay.Initialise(this as SelectModelViewModel);
            }

            if (_layoutOutputSelectOverlay != null)
            {
                _layoutOutputSelectOverlay.Initialise(this as BaseSelectModelViewModel);
            }

            if (closeButtonText != null && !string.IsNullOrEmpty(closeButtonString))
            {
                closeButtonText.text = closeButtonString;
            }

            // Get the button count for the Model View
            _pageCount = modelContainer.childCount;
            
            // Initialise our View Models
            _modelButtonVMs = new ModelButtonViewModel[_pageCount];

            // Grab button view models
            int iter = 0;
            ModelButtonViewModel viewModel;
            // Every child of modelContainer must carry a ModelButtonViewModel; a missing one makes
            // the SetLinkedSelectModelViewModel call throw on null. The array index follows child
            // order.
            foreach (Transform child in modelContainer)
            {
                viewModel = child.gameObject.GetComponent<ModelButtonViewModel>();
                viewModel.SetLinkedSelectModelViewModel(this as BaseSelectModelViewModel);
                _modelButtonVMs[iter++] = viewModel;
            }
            
            // Grab the experience view models
            if (_experienceContainer != null)
            {
                // The experience pool is optional; without it, _experiencePageCount stays 0.
                _experiencePageCount = _experienceContainer.childCount;
                _experienceButtonVMs = new ExperienceButtonViewModel[_experiencePageCount];

                iter = 0;
                foreach (Transform child in _experienceContainer)
                {
                    var expViewModel = child.gameObject.GetComponent<ExperienceButtonViewModel>();
                    expViewModel.SetLinkedSelectModelViewModel(this as BaseSelectModelViewModel);
                    _experienceButtonVMs[iter++] = expViewModel;
                }
            }

            _listingManager = ListingManager.Instance;

            switch (selectModelMenuType)
            {
                case EMenuType.Main:
                    if (_dataViewMode != EDataViewMode.CADFiles || _dataViewMode != EDataViewMode.Experiences)
                    {
                        // Main menus start on CADFiles here; Start sets the mode again from
                        // selectMode.
                        _dataViewMode = EDataViewMode.CADFiles;
                    }
                    break;
                
                case EMenuType.Layout:
                    // Layout menus list libraries and, when offline, keep the refresh button
                    // visible but disabled.
                    _dataViewMode = EDataViewMode.Libraries;
                    
                    if (_refreshButton != null)
                    {
                        // Only enable the refresh button if networking is enabled and we are on the layout menu
                        if (!WebClientManager.Instance.IsEnabled)
                        {
                            _refreshButton.interactable = false;
                        }
                    }
                    break;
            }

            _sortType = SortType.NameAsc;
            SetSortButtonStates();
        
            SetListingManagerState();

            // Forces a rebuild even when SetListingManagerState found nothing to refresh.
            ForceRefreshSelectableListing();
        }

        /// <summary>
        /// Runs after Awake and the first OnEnable. It sets the mode from selectMode without
        /// telling the manager, redraws from the stored listing, and hides the signed-out and
        /// layout-only toggles. It also starts loading the kiosk panorama when the app is in kiosk
        /// mode and not already showing panoramics.
        /// </summary>
        protected virtual void Start()
        {
            if (selectMode == SelectMode.LibraryFiles)
            {
                _dataViewMode = EDataViewMode.Libraries;
            }
            else
            {
                _dataViewMode = EDataViewMode.CADFiles;
            }
            
            if (filterToggle != null)
            {
                _isFiltering = filterToggle.isOn;
            }

            if (commonToggle != null && !WebClientManager.Instance.IsSignedIn)
            {
                commonToggle.gameObject.SetActive(false);
            }

            UpdateModelButtons();

            if (selectMode == SelectMode.LibraryFiles && projectsToggle != null)
            {
                projectsToggle.gameObject.SetActive(false);
            }

            if (componentToggle != null)
            {
                componentToggle.gameObject.SetActive(false);
            }
            
            if (ApplicationManager.Instance.IsInPanoramicKioskMode && !_isViewingPanoramics)
            {
                LaunchPanoramaInKioskMode();
            }
        }

        /// <summary>
        /// Main menus save the toggles to ApplicationManager so that Show can restore them. Common
        /// files are saved only while signed in, and cached-only only when the current view shows
        /// that toggle.
        /// </summary>
        private void OnDisable()
        {
            if (selectModelMenuType == EMenuType.Main)
            {
                if (projectsToggle != null)
                {
                    ApplicationManager.Instance.SetIsGroupedByProject(projectsToggle.isOn);
                }
                
                if (commonToggle != null && WebClientManager.Instance.IsSignedIn)
                {
                    ApplicationManager.Instance.SetIsShowingCommonFiles(commonToggle.isOn);
                }
                
                if (cachedOnlyToggle != null && CurrentViewCanShowCachedToggle)
                {
                    ApplicationManager.Instance.SetIsShowingCachedFilesOnly(cachedOnlyToggle.isOn);
                }
            }
        }
        
        /// <summary>
        /// Runs each time the menu is enabled. It shows the back button only when a base CAD file
        /// is loaded, sends multi-user sessions back from Guides or Panoramic to Models, and sets
        /// which display-mode entries Main menus offer. It also restores Layout defaults and
        /// resyncs with the listing manager.
        /// </summary>
        private void OnEnable()
        {
            if (backButton != null)
            {
                backButton.SetActive(ApplicationManager.Instance.CurrentBaseCADFile != null);
            }
            
            // In a multi-user session, the Guides or Panoramic view is switched back to Models.
            if (MultiUserManager.Instance != null && _currentViewType != ModelsViewType.Models &&
                _currentViewType != ModelsViewType.Experiences)
            {
                OnViewModelTypeToggleValueChanged(true);
            }

            if (selectModelMenuType == EMenuType.Main)
            {
                // All four entries are shown first, then hidden as the rules below require. The
                // current view's own entry always ends up hidden, because that mode already fills
                // the header.
                _modelTypeStruct.ToggleObject.SetActive(true);
                _guidesTypeStruct.ToggleObject.SetActive(true);
                _panoramicTypeStruct.ToggleObject.SetActive(true);
                _experiencesTypeStruct.ToggleObject.SetActive(true);
                
                // Offline, guides need licenses found offline. With user-based licensing they need
                // the preference, an author or operator license, and no multi-user session.
                // Otherwise they need the preference and no multi-user session.
                if (_licensingManager.IsWorkingOffline)
                {
                    if (!_licensingManager.OfflineGuidesLicensesFound || _currentViewType == ModelsViewType.Guides)
                    {
                        _guidesTypeStruct.ToggleObject.SetActive(false);
                    }
                }
                else if (_licensingManager.UserBasedLicensing)
                {
                    if (PreferenceManager.Instance.GuidesSupport && (_licensingManager.IsGuidesAuthorAvailable || _licensingManager.IsGuidesOperatorAvailable) && MultiUserManager.Instance == null)
                    {
                        if (_currentViewType == ModelsViewType.Guides)
                        {
                            _guidesTypeStruct.ToggleObject.SetActive(false);
                        }
                    }
                    else
                    {
                        _guidesTypeStruct.ToggleObject.SetActive(false);
                    }
                }
                else
                {
                    if (!PreferenceManager.Instance.GuidesSupport || _currentViewType == ModelsViewType.Guides || MultiUserManager.Instance != null)
                    {
                        _guidesTypeStruct.ToggleObject.SetActive(false);
                    }
                }

                // Panoramics need the licensed feature and no multi-user session.
                if (!_licensingManager.PanoramicFunctionalityAvailability || MultiUserManager.Instance != null)
                {
                    _panoramicTypeStruct.ToggleObject.SetActive(false);
                }
                else
                {
                    if (_currentViewType == ModelsViewType.Panoramic)
                    {
                        _panoramicTypeStruct.ToggleObject.SetActive(false);
                    }
                }

                if (_currentViewType == ModelsViewType.Models)
                {
                    _modelTypeStruct.ToggleObject.SetActive(false);
                }
                else if(_currentViewType == ModelsViewType.Experiences)
                {
                    _experiencesTypeStruct.ToggleObject.SetActive(false);
                }
                
                // Every part of the menu is activated so LayoutRebuilder can compute sizes. The
                // selectables and backing are then hidden again, leaving the closed menu button
                // laid out.
                _displayModeMenu.gameObject.SetActive(true);
                _displayModeBacking.gameObject.SetActive(true);
                _displayModeSelectables.gameObject.SetActive(true);
                LayoutRebuilder.ForceRebuildLayoutImmediate(_displayModeSelectables);
                LayoutRebuilder.ForceRebuildLayoutImmediate(_displayModeMenu);
                LayoutRebuilder.ForceRebuildLayoutImmediate(_displayModeBacking);
                _displayModeSelectables.gameObject.SetActive(false);
                _displayModeBacking.gameObject.SetActive(false);
                _displayModeMenu.gameObject.SetActive(true);
            }
            else if (selectModelMenuType == EMenuType.Layout)
            {
                // Layout menus restore the component and projects defaults stored by
                // ComponentsToggle and ProjectsToggle.
                if (componentToggle != null)
                {
                    componentToggle.isOn = ApplicationManager.Instance.IsLayoutsLoadAsComponentOnByDefault;
                }

                if (projectsToggle != null)
                {
                    projectsToggle.isOn = ApplicationManager.Instance.IsLayoutsGroupByProjectOnByDefault;
                }
            }

            // The common-files toggle is offered only to signed-in users.
            if (commonToggle != null)
            {
                commonToggle.gameObject.SetActive(WebClientManager.Instance.IsSignedIn);
            }
            
            SetListingManagerState();
        }

        /// <summary>
        /// Stops following cache events and cancels any page request still open for this view.
        /// </summary>
        protected virtual void OnDestroy()
        {
            if (_cacheManager != null)
            {
                _cacheManager.CacheCleared -= OnCacheCleared;
                _cacheManager.CacheChanged -= OnCacheChanged;
            }

            if (_usingPagedMode && BasePagedListingManager.Instance.HasActiveQueryForRequester(this as BaseSelectModelViewModel))
            {
                BasePagedListingManager.Instance.CancelRequestForRequester(this as BaseSelectModelViewModel);
            }
        }
        #endregion
    }
}
