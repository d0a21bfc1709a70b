/*
 * Metadata panel that initialises itself from Update, retrying each frame until ApplicationManager
 * and GestureManager are both available. Once ready it follows interaction menu mode changes to
 * mark the panel available or not. Each frame it shows a message when no valid metadata request
 * exists and either info mode is off or the trigger already has subscribers. It also opens the
 * interaction menu when showing metadata, joins a toggle group by key, and keeps metadata search
 * off whenever the information pointer is turned on.
 */
using Solrelia.InteractionMenu;
using UnityEngine;
using UnityEngine.UI;
using XR.MultiUserClient;
using XR.Utility;

namespace XR.MetaData
{
    public class MetaDataPanelViewModel : BaseMetaDataPanelViewModel
    {
        [SerializeField] private InteractionMenuToggle _interactionMenuToggle = null;
        [SerializeField] private Toggle _metaDataSearchToggle = null;
        [SerializeField] private GameObject _notInInfoModeMessagePanel = null;
	

	    protected bool _hasInitialised = false;
        private ApplicationManager _applicationManager;
        private string _activeActionKey = string.Empty;

        /// <summary>
        /// Set by the first Initialise call, before the manager check, so it is set even while
        /// initialisation keeps retrying.
        /// </summary>
        public static MetaDataPanelViewModel Instance = null;
        private Solrelia.OpenXR.GestureManager _gestureManager;

        public override void ShowPanel(string name, MetaDataManager metaDataManager)
        {
            //move the Panel when summoning a far distance from it (for better usability)
            bool isFarFromTransform = Vector3.Distance(Solrelia.OpenXR.GazeManager.Instance.PlayerCamera.transform.position, transform.position) > 7.5f;
            if (!IsShowing || isFarFromTransform)
            {
                ShowPanel();
            }

            base.ShowPanel(name, metaDataManager);

            // When the interaction menu is inactive, it is turned on, the filtering panel is
            // hidden and this panel's object is made active.
            if (!InteractionMenuManager.Instance.gameObject.activeInHierarchy)
            {
                InteractionMenuManager.Instance.SetMenuActive(true, true);
                _metaDataFilteringPanel.gameObject.SetActive(false);
                gameObject.EnsureActive();
            }
        }

       
        /// <summary>
        /// Metadata mode always follows state; the pointer is only ever switched off, never on, and
        /// only when state is true.
        /// </summary>
        public void SetMetaDataEnabled(bool state)
        {
            ApplicationManager.Instance.SetShowMetaDataMode(state);

            //if the user is a student, disable any other methods which would show the metadata.
            if (enabled && BaseNetworkClientMain.Instance != null && !BaseNetworkClientMain.Instance.IsPresenter && state)
            {
                MenuRowMiscellaneous.Instance.SetPointerState(!state);
            }
        }

        public void EstablishActionGroupLinking(string activeActionKey)
        {
            _activeActionKey = activeActionKey;

            _interactionMenuToggle.SetInteractionToggleGroupKey(_activeActionKey);
            InteractionMenuManager.Instance.AddToInteractionToggleGroup(_activeActionKey, _interactionMenuToggle);
        }

        public void DisbandActionGroupLinking(string activeActionKey)
        {
            // Uses the key passed in, not the one stored by EstablishActionGroupLinking.
            InteractionMenuManager.Instance.RemoveFromInteractionToggleGroup(activeActionKey, _interactionMenuToggle);
        }

        public void Initialise()
        {
            if (!_hasInitialised)
            {
                Instance = this;

                _applicationManager = ApplicationManager.Instance;
                _gestureManager = Solrelia.OpenXR.GestureManager.Instance;
                
                if (_applicationManager != null && _gestureManager != null)
                {
                    InitialisePanel();
                    // Subscribed once, since _hasInitialised is set right after. The current mode
                    // is applied at once rather than waiting for a change.
                    InteractionMenuManager.Instance.MenuModeChanged += OnMenuModeChanged;
                    OnMenuModeChanged(InteractionMenuManager.Instance.InteractionMenuMode);

                    _hasInitialised = true;
                }
            }
        }

        public override void ClosePressed()
        {
            MinimisePanel();
        }

        public override void MinimisePanel()
        {
            base.MinimisePanel();
            WasClosed = true;
        }

        /// <summary>
        /// Clear the current metadata from the panel, including any reference to the filtering settings, if the panel is on it.
        /// </summary>
        public override void ClearMetaData()
        {
            base.ClearMetaData();
            _metaDataFilteringPanel.gameObject.SetActive(false);
        }


        private void OnMenuModeChanged(InteractionMenuMode newMenuMode)
        {
            bool willMetaDataWork = true;
            // Only single-user guides and panoramic images make the panel unavailable; every other
            // mode makes it available.
            if (newMenuMode == InteractionMenuMode.SingleUserGuides || newMenuMode == InteractionMenuMode.PanoramicImages)
            {
                willMetaDataWork = false;
            }

            SetPanelIsAvailable(willMetaDataWork);
        }

        /// <summary>
        /// This prohibits meta data to show on information pointer activation. However, it could be viewed in the "background" 
        /// </summary>
        private void ToggleMetaDataOnPointer(bool isPointerOn)
        {
            if (isPointerOn)
            {
                // Unchecks the search toggle without raising its change event, then turns metadata
                // mode off; turning the pointer off changes nothing.
                _metaDataSearchToggle.SetIsOnWithoutNotify(false);
                ApplicationManager.Instance.SetShowMetaDataMode(false);
            }
        }

        private void OnEnable()
        {
            // Subscribes only if the menu row exists when this component is enabled; OnDisable
            // removes the same handler.
            if (MenuRowMiscellaneous.Instance != null)
            {
                MenuRowMiscellaneous.Instance.PointerValueChanged += ToggleMetaDataOnPointer;
            }
        }

        private void OnDisable()
        {
            if (MenuRowMiscellaneous.Instance != null)
            {
                MenuRowMiscellaneous.Instance.PointerValueChanged -= ToggleMetaDataOnPointer;
            }
        }

        private void Update()
        {
            Initialise();
            if (!_hasInitialised)
            {
                return;
            }
            // The message panel is updated only after initialisation succeeds. The
            // message shows when the trigger has subscribers or info mode is off, unless a valid
            // metadata request exists.
            _notInInfoModeMessagePanel.SetActive((_gestureManager.PrimaryControllerGestureHandler.TriggerPressedHasSubscriptions || _applicationManager.IsShowInfoMode == false) && _hasValidMetadataRequest == false);
        }

        public override void DestroyPanel()
        {
            // Removes the handler added in Initialise before the base tears the panel down.
            InteractionMenuManager.Instance.MenuModeChanged -= OnMenuModeChanged;
            base.DestroyPanel();
        }
    }
}
