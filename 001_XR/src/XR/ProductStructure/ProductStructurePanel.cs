/*
 * Adapts the shared product structure panel to VR. Initialise runs once: it claims the shared
 * Instance slot if it is empty, and it subscribes to host state, preference and menu mode events.
 * Each subscription has a matching removal in DestroyPanel or OnDestroy. Menu mode changes decide
 * whether the panel is available and collaborating, and any unlisted mode closes it. It also runs
 * a default highlight colour picker. That picker commits a new default for every model, with an
 * undo entry, only when the host closes it with the close button.
 */
using UnityEngine;
using UnityEngine.UI;
using XR.Assembly;
using XR.External;
using XR.UndoRedo;
using XR.Utility;

namespace XR.ProductStructure
{
    /// <summary>
    /// Creates and maintains the Product Structure panel for VR mode. It provides all the methods necessary for the VR ProductStructurePanel, which inherits from BaseProductStructurePanel.<br/>
    /// This panel displays a product structure or model listing in VR and allows for control and interation with models and components.
    /// </summary>
    public class ProductStructurePanel : BaseProductStructurePanel
    {
        #region VR specific vars
        [Header("VR Settings")]
        [SerializeField] private ProductStructureColorPicker _colourPicker = null;
        [SerializeField] private RectTransform _colourPickerRect = null;
        [SerializeField] private Image _defaultColorIndicator = null;

        /// <summary>
        /// Start calls Initialise, and it can also be called directly, so this flag stops the event
        /// subscriptions from being added twice.
        /// </summary>
        private bool _hasInitialised;
        /// <summary>
        /// Marks that the picker was opened for the default colour, so HideDefaultColorPicker
        /// ignores closes from sessions it did not start.
        /// </summary>
        private bool _defaultColorPickerOpened;
        #endregion

        #region Initialisation
        public override void Initialise()
        {
            if (_hasInitialised == false)
            {
                // Make sure we don't overwrite the automatically set Instance if this is initialized via code add component (in legacy approach).
                if (BaseProductStructurePanel.Instance == null)
                { 
                    BaseProductStructurePanel.Instance = this;
                }

                // Subscriptions made here are removed in OnDestroy. The menu mode one is also
                // removed in DestroyPanel, and removing a handler that is not subscribed does
                // nothing.
                OnHostStateChanged += HostStateChanged;
                PreferenceManager.Instance.OnPreferencesChanged += OnPreferenceManagerChanged;

                base.Initialise();
                // Subscribes to menu mode only after the base initialisation has run.
                InteractionMenuManager.Instance.MenuModeChanged += OnMenuModeChanged;

                _hasInitialised = true;
            }
        }

        /// <summary>
        /// Menu mode events stop reaching a panel that has been torn down.
        /// </summary>
        public override void DestroyPanel()
        {
            InteractionMenuManager.Instance.MenuModeChanged -= OnMenuModeChanged;
            base.DestroyPanel();        
        }
        #endregion

        #region General Methods
        /// <inheritdoc/>
        public override void ShowModelListing(bool isForced = false)
        {
            // Shows the listing overlay first. The base always receives false, whatever isForced
            // is.
            _modelListingOverlay.SetVisibility(true, true);
            base.ShowModelListing(false);
        }

        public void ClearPanel(bool forceClearModels = false)
        {
            // Entries in the model listing are removed only when forced; the base clear runs
            // either way.
            if(forceClearModels)
            {
                _modelListingOverlay.RemoveAllEntries();
            }

            base.ClearPanel();
        }

        // Used by the close button for the colour picker window
        public void CloseColourPicker()
        {
            _colourPicker.CloseColorPicker();
        }

        // Used by the default highlight colour button
        public void DefaultColorPickerPressed()
        {
            ShowDefaultColorPicker();
        }

        public void SetPanelIsFreePositioned()
        {
            // Used only for non-VR panel
        }

        public void SetAutoPositionButtonActive(bool active)
        {
            // Used only for non-VR panel
        }
        #endregion

        #region Reset Methods
        /// <summary>
        /// After the base reset, keeps the picker's stored default in step with _defaultColour.
        /// </summary>
        public override void ResetOutlineColours()
        {
            base.ResetOutlineColours();
            _colourPicker.SetDefaultColor(_defaultColour, true);
        }
        #endregion

        #region Callback Receipt
        /// <summary>
        /// Maps the menu mode to panel state. For example, Collaboration gives available and
        /// collaborating, ProductStructure gives available only, and any mode not listed closes the
        /// panel and then marks it unavailable and not collaborating.
        /// </summary>
        private void OnMenuModeChanged(InteractionMenuMode newMenuMode)
        {
            bool isAvailable = false;
            bool isCollaborating = false;

            switch (newMenuMode)
            {
                case InteractionMenuMode.Menu:
                case InteractionMenuMode.ProductStructure:
                case InteractionMenuMode.ProductionLayout:
                {
                    isAvailable = true;
                    break;
                }
                case InteractionMenuMode.Collaboration:
                case InteractionMenuMode.BroadcastCollaboration:
                {
                    isAvailable = true;
                    isCollaborating = true;
                    break;
                }
                default:
                {
                    ClosePanel();
                    break;
                }
            }

            SetPanelIsAvailable(isAvailable);
            SetCollaborationState(isCollaborating);
        }
        #endregion

        #region Reset Panel
        protected override void ResetPanel()
        {
            // After the base reset, the structure overlay is made visible again.
            base.ResetPanel();

            _productStructureOverlay.SetVisibility(true);
        }
        #endregion

        #region Helper Methods
        protected override void SetDefaultColourPickerColour(Color colour, bool userDefaultColor)
        {
            // Keeps the indicator image and the picker's default colour matching.
            _defaultColorIndicator.color = colour;
            _colourPicker.SetDefaultColor(colour, userDefaultColor);
        }

        /// <summary>
        /// Closes any open picker, then sets the flag before binding the close callback, so the
        /// close is treated as a default colour session. The confirm callback is null, so
        /// committing happens only in HideDefaultColorPicker.
        /// </summary>
        private void ShowDefaultColorPicker()
        {
            _colourPicker.CloseColorPicker();
            _defaultColorPickerOpened = true;

            _colourPicker.OnColorPickerClosed = HideDefaultColorPicker;

            // Places the picker at the first default colour indicator, shifts its anchored x by
            // the picker's own width, and moves it 2 units along local negative z. This needs
            // _defaultColourIndicators to have at least one entry.
            _colourPickerRect.position = _defaultColourIndicators[0].transform.position;
            _colourPickerRect.anchoredPosition = new Vector2(_colourPickerRect.rect.width, _colourPickerRect.anchoredPosition.y);
            _colourPickerRect.localPosition -= new Vector3(0, 0, 2);

            _colourPicker.SetDefaultColor(_defaultColour, false);
            _colourPicker.ShowColorPicker(true, null);
        }

        /// <summary>
        /// Commits only when the colour changed, this client is host and the close button was
        /// pressed. Any other close throws the edit away, and every exit resets the flag.
        /// </summary>
        void HideDefaultColorPicker(bool panelCloseButtonPressed)
        {
            if (!_defaultColorPickerOpened)
            {
                return;
            }

            _colourPickerRect.gameObject.SetActive(false);

            if (_colourPicker.ColorChanged && _isHost && panelCloseButtonPressed)
            {
                // The old colour is read before SetDefaultHighlightColour replaces it, because the
                // undo entry needs both values.
                var oldColour = ApplicationManager.Instance.DefaultHighlightColour;
                var newColour = _colourPicker.CurrentColor;

                ApplicationManager.Instance.SetDefaultHighlightColour(newColour, true);
                SetDefaultColourPickerImageColour(newColour);
                _colourPicker.SetDefaultColor(newColour, true);

                // Reset the highlight colour for all models and components to the new default colour
                BaseProductStructureManager.Instance.NetworkOutlineColourChange(null, newColour);

                // An instance id of -1 with empty strings marks the entry as a default colour
                // change rather than one node. The same values go to the optional listener.
                UndoManager.Instance.Add(new OutlineColourAction(-1, string.Empty, newColour.ToRGBString(), oldColour.ToRGBString(), string.Empty));
                ApplicationManager.Instance.UndoActionListener?.OutlineColour(-1, string.Empty, newColour.ToRGBString(), oldColour.ToRGBString(), string.Empty);
                UndoManager.Instance.SetState(true);
            }

            _defaultColorPickerOpened = false;
        }
        #endregion

        #region Callback Receipt
        /// <inheritdoc/>
        protected override void HostStateChanged(bool isHost)
        {
            // Collapses color picker in pact structure if panel belonged to previous host
            base.HostStateChanged(isHost);
            _colourPicker.CloseColorPicker();
        }
        #endregion

        private void Start()
        {
            // Initialises when the component starts; the flag makes later calls do nothing.
            Initialise();
        }

        protected override void OnDestroy()
        {
            // Unsubscribes from the singletons' events so they do not keep calling a destroyed
            // panel.
            InteractionMenuManager.Instance.MenuModeChanged -= OnMenuModeChanged;
            PreferenceManager.Instance.OnPreferencesChanged -= OnPreferenceManagerChanged;
            base.OnDestroy();
        }
    }
}
