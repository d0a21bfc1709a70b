/*
 * Hosts the model listing and the product structure overlay, switching between them and relaying
 * assembly changes, the default highlight colour and host (presenter) state. The first instance to
 * Awake registers as Instance, and Initialise applies colour preferences before initialising both
 * overlays. During collaboration, host state follows the network client's presenter flag;
 * otherwise it is true. A change shows or hides the default colour buttons and raises
 * OnHostStateChanged, which the structure overlay uses to update its rows.
 */
using System;
using UnityEngine;
using XR.MultiUserClient;
using UnityEngine.UI;
using XR.Assembly;
using XR.External;

namespace XR.ProductStructure
{
    public abstract class BaseProductStructurePanel : BasePanelBehaviour
    {
        #region Properties and Constants

        /// <summary>
        /// The first panel to Awake claims this through an as-cast, and OnDestroy clears it only if
        /// it still refers to that panel.
        /// </summary>
        public static ProductStructurePanel Instance { get; protected set; }
        public ModelListingOverlay ModelListingOverlay
        {
            get => _modelListingOverlay;
        }

        public event Action<bool> OnHostStateChanged;
        public bool HostState => _isHost;

        #endregion
        
        #region Protected Variables
        
        [field: Header("Overlay Handlers")]
        [field: SerializeField] protected ModelListingOverlay _modelListingOverlay;
        [field: SerializeField] protected ProductStructureOverlay _productStructureOverlay;
        [field: Header("Default Colour Picker Buttons")]
        [field: SerializeField] private GameObject[] _defaultColourPickerButtons;
        [field: Header("Default Colour Indicator Graphics")]
        [field: SerializeField] protected Image[] _defaultColourIndicators;
        
        protected CADAssembly _currentAssembly;
        protected CADNode _selectedNode;
        protected ProductStructurePanelNode _selectedSearchNode;
        
        #endregion
        
        #region Global Variables

        protected bool _isHost = true;
        private bool _buttonActiveState = true;
        private bool _presenterStateChangedLinked = false;
        protected Color _defaultColour = Color.cyan;

        #endregion

        /// <summary>
        /// Preferences are applied before the overlays initialise, and the panel starts hidden.
        /// </summary>
        public virtual void Initialise()
        {
            OnPreferenceManagerChanged();
            InitialisePanel();
            SetPanelIsShowing(false);

            _productStructureOverlay.Initialise();
            _modelListingOverlay.Initialise();
        }

        public virtual void ShowModelListing(bool isForced = false)
        {
            _productStructureOverlay.SetVisibility(false);
        }

        public void ShowInfoForAssembly(CADAssembly assembly)
        {
            _modelListingOverlay.SetVisibility(false, true);

            _productStructureOverlay.ShowInfoForAssembly(assembly);
            _productStructureOverlay.SetVisibility(true);
        }

        public void ClearPanel()
        {
            _productStructureOverlay.ClearPanel();
        }

        public void AddModelButton(CADAssembly assembly)
        {
            _modelListingOverlay.AddCADAssemblyEntry(assembly);

            // First time to have found parts
            if (_modelListingOverlay.ModelButtonsCount == 1)
            {
                // Runs only when the listing goes from zero entries to one.
                ResetPanel();
            }
        }

        public void RemoveModelButton(CADAssembly assembly)
        {
            _modelListingOverlay.RemoveCADAssemblyEntry(assembly);

            if (_productStructureOverlay.CurrentAssembly == assembly)
            {
                // The removed assembly was on display, so the view falls back to the model listing
                // with isForced set.
                ShowModelListing(true);
            }
        }

        public void EnsureNodeIsVisible(CADNode node)
        {
            _productStructureOverlay.EnsureNodeIsVisible(node);
        }

        public void SetDefaultColour(Color colour)
        {
            // Updates the application manager and the indicator images only; nothing is broadcast.
            ApplicationManager.Instance.SetDefaultHighlightColour(colour, false);
            SetDefaultColourPickerImageColour(colour);
        }

        public virtual void ResetOutlineColours()
        {
            SetDefaultColour(Color.cyan);
            // A null node is sent as instance -1, which receiving managers apply as their default
            // colour.
            BaseProductStructureManager.Instance.NetworkOutlineColourChange(null, Color.cyan);
            _modelListingOverlay.ClearOutlineColours();

            // Deactivating and reactivating whichever overlay is visible makes Unity run its
            // OnDisable and OnEnable callbacks again.
            if (_modelListingOverlay.gameObject.activeInHierarchy)
            {
                _modelListingOverlay.gameObject.SetActive(false);
                _modelListingOverlay.gameObject.SetActive(true);
            }
            else if (_productStructureOverlay.gameObject.activeInHierarchy)
            {
                _productStructureOverlay.gameObject.SetActive(false);
                _productStructureOverlay.gameObject.SetActive(true);
            }
        }

        public void SummonPanel()
        {
        }

        protected virtual void ResetPanel()
        {
            _productStructureOverlay.ClearPanel();
            _modelListingOverlay.SetVisibility(false, true);
        }

        protected void SetCollaborationState(bool inCollaboration)
        {
            // When this is null during collaboration, _isHost keeps its current value.
            NetworkClientMain networkClientMain = BaseNetworkClientMain.Instance;

            if (inCollaboration)
            {
                if (networkClientMain != null)
                {
                    _isHost = networkClientMain.IsPresenter;
                    // The flag keeps the handler subscribed only once, however often this runs.
                    if (!_presenterStateChangedLinked)
                    {
                        networkClientMain.OnPresenterStateChange += HostStateChanged;
                        _presenterStateChangedLinked = true;
                    }
                }
            }
            else
            {
                _isHost = true;
                if (networkClientMain != null && _presenterStateChangedLinked)
                    networkClientMain.OnPresenterStateChange -= HostStateChanged;
                _presenterStateChangedLinked = false;
            }

            // HostStateChanged compares against _buttonActiveState, not _isHost, so setting
            // _isHost above still lets it update the buttons and raise the event.
            HostStateChanged(_isHost);
        }

        protected void OnPreferenceManagerChanged()
        {
            Color? settingsColour = null; // No preferences found
            // The preference manager's colour, or cyan, serves as the fallback default.
            _defaultColour = PreferenceManager.Instance.DefaultHighlightColour ?? Color.cyan;
            SetDefaultColourPickerColour(_defaultColour, false);

            // A saved colour string overrides the fallback when it parses, and an absent key uses
            // the fallback. A present but unparsable value leaves settingsColour null, so the
            // application manager and indicator images are not updated here.
            if (PlayerPrefs.HasKey("DefaultHighlightColor")) {
                if (ColorUtility.TryParseHtmlString(PlayerPrefs.GetString("DefaultHighlightColor"), out Color prefColour))
                {
                    settingsColour = prefColour;
                    SetDefaultColourPickerColour((Color) settingsColour, true);
                }
            } else
            {
                settingsColour = _defaultColour;    
            }

            if (settingsColour != null)
            {
                // Update the app manager
                ApplicationManager.Instance.SetDefaultHighlightColour((Color)settingsColour, false);
                // Always update default color picker
                SetDefaultColourPickerImageColour((Color) settingsColour);
            }
        }

        protected void SetDefaultColourPickerImageColour(Color colour)
        {
            foreach (Image image in _defaultColourIndicators)
                image.color = colour;
        }

        protected abstract void SetDefaultColourPickerColour(Color colour, bool userDefaultColour);

        protected virtual void HostStateChanged(bool isHost)
        {
            // Acts only on a real change, so repeated calls with the same value raise no event.
            if (_buttonActiveState != isHost)
            {
                _isHost = isHost;
                _buttonActiveState = isHost;
                foreach (GameObject colourPickerButton in _defaultColourPickerButtons)
                    colourPickerButton.SetActive(isHost);

                OnHostStateChanged?.Invoke(isHost);
            }
        }

        private void Awake()
        {
            // Set this as instance
            if (Instance == null)
                Instance = this as ProductStructurePanel;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // Remove instance
            if (Instance == this)
                Instance = null;
        }
    }
}
