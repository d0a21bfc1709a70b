/*
 * Drives the material-swap panel. It switches between a main header and three sub-panels, fills a
 * row of sample spheres from one of four preset material arrays, and holds the material chosen as
 * the current paintbrush. Initialise must run before any category or panel change, since it
 * gathers the samples, publishes the static Instance and subscribes to menu-mode changes; ResetUI
 * calls it on demand. ChangePanelMode recomputes every panel's visibility from the current modes.
 * ChangePresetCategory and ChangeCustomMenu switch the previous tab graphic off before switching
 * the new one on.
 */
using TMPro;
using Solrelia.InteractionMenu;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace XR.SwapMaterial
{
    public class SwapMaterialsViewModel : BasePanelBehaviour
    {
        /// <summary>
        /// None shows the main header buttons; each other mode shows its own tab row and panel,
        /// plus a back button.
        /// </summary>
        private enum MaterialPanelMode
        {
            None,
            PresetMaterials,
            CustomMaterials,
            CustomConfigurations
        }

        /// <summary>
        /// Callers pass these values as ints, so the declaration order fixes the numbers: Metals 0,
        /// NonMetals 1, Matte 2, Gloss 3, None 4.
        /// </summary>
        private enum PresetCategory
        {
            Metals,
            NonMetals,
            Matte,
            Gloss,
            None,
        }

        public MaterialSelectionMode GetMaterialSelectionMode => _materialSelectionMode;

        public Material GetCurrentPaintbrushMaterial => _currentPaintbrushMaterial;

        /// <summary>
        /// When true, Show goes through ApplicationManager.ShowPanel and Initialise registers the
        /// panel as experience UI. When false, Show only activates the GameObject.
        /// </summary>
        [FormerlySerializedAs("isExperiencePanel")]
        [SerializeField]
        private bool _isExperiencePanel = true;

        //swap materials specific fields:
        [Header("Swap Materials Specific Fields")]
        [SerializeField] private SwapManagerBase _swapManager;
        /// <summary>
        /// Optional: every use checks it for null before toggling it.
        /// </summary>
        [SerializeField] private GameObject _materialSphereContainer;
        [SerializeField] private Toggle _materialSwapToggle;
        [SerializeField] private InteractionMenuToggle _interactionMenuToggle;
        /// <summary>
        /// The preview renderer; its shared material shows the current selection.
        /// </summary>
        [FormerlySerializedAs("selectedMaterial")] [SerializeField] private Renderer _selectedMaterial;
        /// <summary>
        /// Each child is one sample slot and is expected to carry a SampleMaterialBehaviour. The
        /// child count sets how many samples exist.
        /// </summary>
        [FormerlySerializedAs("materialContainer")] [SerializeField] private Transform _materialContainer;

        [Header("Preset Materials")]
        [FormerlySerializedAs("metals")] [SerializeField] private Material[] _metals;
        [FormerlySerializedAs("nonMetals")] [SerializeField] private Material[] _nonMetals;
        [FormerlySerializedAs("matte")] [SerializeField] private Material[] _matte;
        [FormerlySerializedAs("gloss")] [SerializeField] private Material[] _gloss;

        [Header("No Material Text")]
        [SerializeField] private GameObject _noMaterialText;
        [Header("Material Text")]
        [SerializeField] private GameObject _materialText;

        [Header("Header Elements")]
        [SerializeField] private GameObject _backButton;
        [SerializeField] private TextMeshProUGUI _headerText;

        [Header("UI Panel Tabs")]
        [SerializeField] private GameObject _mainHeaderButtons;
        [SerializeField] private GameObject _presetMaterialsTabs;
        [SerializeField] private GameObject _customMaterialsTabs;
        [SerializeField] private GameObject _customConfigurationsTabs;

        [Header("UI Panels")]
        [SerializeField] private GameObject _presetMaterialsPanel;
        [SerializeField] private GameObject _customMaterialsPanel;
        [SerializeField] private GameObject _createMaterialsPanel;
        [SerializeField] private GameObject _customConfigurationsPanel;

        [Header("Preset Materials Button Graphics")]
        [SerializeField] private GameObject _nonMetalsOnGraphic;
        [SerializeField] private GameObject _metalsOnGraphic;
        [SerializeField] private GameObject _matteOnGraphic;
        [SerializeField] private GameObject _glossOnGraphic;

        [Header("Custom Materials Button Graphics")]
        [SerializeField] private GameObject _customLibraryOnGraphic;
        [SerializeField] private GameObject _createMaterialOnGraphic;

        /// <summary>
        /// Starts at None so the first real category passes the no-change check and has no previous
        /// graphic to switch off.
        /// </summary>
        private PresetCategory _currentPresetCategory = PresetCategory.None;

        private SampleMaterialBehaviour[] _samples;
        /// <summary>
        /// The preset array currently shown, or null until a category other than None has been
        /// chosen.
        /// </summary>
        private Material[] _activeMaterials;

        // ReSharper disable once NotAccessedField.Local
        private MaterialPanelMode _materialPanelMode = MaterialPanelMode.None;
        /// <summary>
        /// Sub-mode of the custom materials panel; ChangePanelMode reads it to choose between the
        /// library panel and the create panel.
        /// </summary>
        private CustomMaterialPanelMode _customMaterialPanelMode = CustomMaterialPanelMode.None;
        private MaterialSelectionMode _materialSelectionMode;

        private string _activeActionKey = string.Empty;

        private bool _hasInitialised;
        /// <summary>
        /// Set by SelectMaterial and cleared by ResetUI; UpdateMaterial leaves it untouched.
        /// </summary>
        private Material _currentPaintbrushMaterial;

        /// <summary>
        /// Set by Initialise, so it refers to the most recently initialised panel.
        /// </summary>
        public static SwapMaterialsViewModel Instance;

        /// <summary>
        /// Acts only when show is true; with show false the panel is left as it is.
        /// </summary>
        public void Show(Material material, string name, bool show = true)
        {
            if (show)
            {
                if (_isExperiencePanel)
                {
                    ApplicationManager.Instance.ShowPanel(gameObject);
                }
                else
                {
                    gameObject.SetActive(true);
                }
            }
        }

        /**
         * Called to synchronise material selection
         */
        public void UpdateMaterial(Material material)
        {
            // Changes only the preview. SelectMaterial, by contrast, also sets the paintbrush
            // material and updates the texts and the toggle.
            _selectedMaterial.sharedMaterial = material;
        }

        /**
         * Called to reset the UI to initial state when the swap material toggle is set to off
         */
        public void ResetUI()
        {
            // Initialises on demand so the sample array exists before ChangePresetCategory below
            // uses it.
            if (!_hasInitialised)
            {
                Initialise();
            }

            _currentPaintbrushMaterial = null;

            if (_materialSphereContainer != null)
            {
                _materialSphereContainer.SetActive(false);
            }

            // Returns early if NonMetals is already current, leaving its samples as they are.
            ChangePresetCategory((int)PresetCategory.NonMetals);
            // Switches the create panel and graphic on and the previous custom panel off. The next
            // line then overwrites the stored sub-mode with CustomMaterial without touching the
            // graphics. ChangePanelMode later re-derives both custom graphics from that stored
            // value, so the custom tab reopens on the library.
            ChangeCustomMenu((int)CustomMaterialPanelMode.CreateMaterial);
            _customMaterialPanelMode = CustomMaterialPanelMode.CustomMaterial;
            // Hides every sub-panel and tab row, including the create panel turned on above, and
            // returns to the main header.
            ChangePanelMode(MaterialPanelMode.None);

            if (_materialText != null) { _materialText.SetActive(false); }

            if (_noMaterialText != null) { _noMaterialText.SetActive(true); }
        }

        /**
         * Changes the preset material tab to one of the available categories
         */
        public void ChangePresetCategory(int category)
        {
            // no change? 
            if ((int) _currentPresetCategory == category) { return; }

            // Switches off the graphic of the category being left. None has no graphic, so the
            // first call switches nothing off.
            switch (_currentPresetCategory)
            {
                case PresetCategory.Metals:
                    _metalsOnGraphic.SetActive(false);
                    break;
                case PresetCategory.NonMetals:
                    _nonMetalsOnGraphic.SetActive(false);
                    break;
                case PresetCategory.Matte:
                    _matteOnGraphic.SetActive(false);
                    break;
                case PresetCategory.Gloss:
                    _glossOnGraphic.SetActive(false);
                    break;
            }

            // The int is cast directly. For None no case matches, so _activeMaterials and the
            // graphics keep their previous state.
            _currentPresetCategory = (PresetCategory) category;
            switch (_currentPresetCategory)
            {
                case PresetCategory.Metals:
                    _activeMaterials = _metals;
                    _metalsOnGraphic.SetActive(true);
                    break;
                case PresetCategory.NonMetals:
                    _activeMaterials = _nonMetals;
                    _nonMetalsOnGraphic.SetActive(true);
                    break;
                case PresetCategory.Matte:
                    _activeMaterials = _matte;
                    _matteOnGraphic.SetActive(true);
                    break;
                case PresetCategory.Gloss:
                    _activeMaterials = _gloss;
                    _glossOnGraphic.SetActive(true);
                    break;
            }

            // Fills as many samples as both arrays allow. With 6 samples and 4 materials, samples
            // 0 to 3 get materials 0 to 3.
            for (int i = 0; i < _activeMaterials.Length && i < _samples.Length; i++)
            {
                _samples[i].SetMaterial(_activeMaterials[i]);
            }

            // Disables the leftover slots, which are samples 4 and 5 in that example. When there
            // are more materials than samples this loop does not run, and the extra materials are
            // not shown.
            for (int i = _activeMaterials.Length; i < _samples.Length; i++)
            {
                _samples[i].Disable();
            }
        }

        public void SelectMaterial(Material material)
        {
            _currentPaintbrushMaterial = material;

            _selectedMaterial.sharedMaterial = material;

            if (_materialSphereContainer != null)
            {
                _materialSphereContainer.SetActive(true);
            }
            _noMaterialText.SetActive(false);
            _materialText.SetActive(true);

            // Setting isOn raises the Toggle's onValueChanged when the value actually changes, so
            // any listener on that event runs here.
            _materialSwapToggle.isOn = true;
        }

        /**
         * Resets all materials in scene to the default
         */
        public void ResetMaterials()
        {
            _swapManager.ResetAllMaterials(true);
        }

        /**
         * Resets the material being gazed at to the default
         */
        public void ResetMaterial()
        {
            _swapManager.ResetMaterial();
        }

        //===============================================
        //=============== Main Header Methods ===========
        //===============================================
        #region Main Header Methods
        /**
         * Called when the preset materials button is pressed on the main panel
         */
        public void OnPresetMaterialsButtonPressed()
        {
            ChangePanelMode(MaterialPanelMode.PresetMaterials);
        }

        /**
         * Called when the custom materials button is pressed on the main panel
         */
        public void OnCustomMaterialsButtonPressed()
        {
            ChangePanelMode(MaterialPanelMode.CustomMaterials);
        }

        /**
         * Called when the custom configuration button is pressed on the main panel
         */
        public void OnCustomConfigurationsButtonPressed()
        {
            ChangePanelMode(MaterialPanelMode.CustomConfigurations);
        }

        /**
         * Called when the back button is pressed on child panels
         */
        public void OnBackButtonPressed()
        {
            // Returning to None also hides the back button and the sub-panel tabs.
            ChangePanelMode(MaterialPanelMode.None);
        }

        #endregion
        //===============================================
        //============ Custom Materials Methods =========
        //===============================================
        #region Custom Materials Methods
        /**
         * Changes the custom materials menu to either the custom materials or create material menu
         */
        public void ChangeCustomMenu(int customMaterialPanelModeIndex)
        {
            // The index is cast directly, so its meaning follows the declaration order of
            // CustomMaterialPanelMode.
            CustomMaterialPanelMode newPanelMode = (CustomMaterialPanelMode) customMaterialPanelModeIndex;

            // Switches off the panel and graphic of the current sub-mode; other values, such as
            // None, switch nothing off.
            switch (_customMaterialPanelMode)
            {
                case CustomMaterialPanelMode.CustomMaterial:
                    _customMaterialsPanel.SetActive(false);
                    _customLibraryOnGraphic.SetActive(false);
                    break;
                case CustomMaterialPanelMode.CreateMaterial:
                    _createMaterialsPanel.SetActive(false);
                    _createMaterialOnGraphic.SetActive(false);
                    break;
            }

            _customMaterialPanelMode = newPanelMode;

            // Switches on the new sub-mode's panel even when the main panel mode is not
            // CustomMaterials.
            switch (_customMaterialPanelMode)
            {
                case CustomMaterialPanelMode.CustomMaterial:
                    _customMaterialsPanel.SetActive(true);
                    _customLibraryOnGraphic.SetActive(true);
                    break;
                case CustomMaterialPanelMode.CreateMaterial:
                    _createMaterialsPanel.SetActive(true);
                    _createMaterialOnGraphic.SetActive(true);
                    break;
            }
        }

        #endregion
        //===============================================
        //========== Material Configuration Methods =====
        //===============================================
        #region Material Configuration Methods
        /**
         * Changes the material mode to either single or multimaterial from buttons on the material configuration panel
         */
        public void ChangeMaterialSelectionMode(int materialSelectionModeIndex)
        {
            // Only stores the mode; others read it through GetMaterialSelectionMode.
            _materialSelectionMode = (MaterialSelectionMode) materialSelectionModeIndex;
        }

        #endregion
        //===============================================
        //=============== Menu Hooked Methods ===========
        //===============================================
        #region Menu Hooked Methods
        /**
         * Toggles material swapping on the device
         */
        public void SetMaterialSwapEnabled(bool state)
        {
            ApplicationManager.Instance.SetSwapMaterialMode(state);
        }

        /**
        * Handles linking action groups to the toggle item when instantiated.
        * Grouping supports only one toggle from each interaction category to be selected at any time.
        * This function should be called on instantiation, before any further function calls can be made within this library.
        */
        public void EstablishActionGroupLinking(string activeActionKey)
        {
            // The key is stored and set on the toggle before the toggle joins that key's group in
            // InteractionMenuManager.
            _activeActionKey = activeActionKey;
            _interactionMenuToggle.SetInteractionToggleGroupKey(_activeActionKey);
            // add the new toggle to the menuToggle group
            InteractionMenuManager.Instance.AddToInteractionToggleGroup(_activeActionKey, _interactionMenuToggle);
        }

        /**
        * Disbands the interaction toggle group when destroyed
        */
        public void DisbandActionGroupLinking(string activeActionKey)
        {
            // Removes using the argument rather than the stored _activeActionKey, so callers must
            // pass the key given to EstablishActionGroupLinking.
            InteractionMenuManager.Instance.RemoveFromInteractionToggleGroup(activeActionKey, _interactionMenuToggle);
        }
        #endregion

        //===============================================
        //============ Private MonoBehavior Methods =====
        //===============================================
        #region Private MonoBehavior Methods
        /**
         * Called to intialise the UI script
         */
        public void Initialise()
        {
            // Guarded by _hasInitialised, so repeated calls, such as those from ResetUI, do
            // nothing.
            if (!_hasInitialised)
            {
                Instance = this;

                InitialisePanel();
                if (_isExperiencePanel)
                {
                    ApplicationManager.Instance.AddExperienceUI(gameObject);
                }

                // The sample count follows the container's children at this moment; children added
                // later are not picked up.
                int numSamples = _materialContainer.childCount;
                _samples = new SampleMaterialBehaviour[numSamples];
                for (int i = 0; i < numSamples; ++i)
                {
                    _samples[i] = _materialContainer.GetChild(i).GetComponent<SampleMaterialBehaviour>();
                }

                // listen for changes in the main mode to control whether we activate ourselves or not
                InteractionMenuManager.Instance.MenuModeChanged += OnMenuModeChanged;

                // Applied once now so availability matches the current menu mode instead of
                // waiting for the next change.
                OnMenuModeChanged(InteractionMenuManager.Instance.InteractionMenuMode);

                _hasInitialised = true;
            }
        }

        //Changes which panels an displayed whether they be the main menu, a child menu or the single sided or multimaterial panel
        private void ChangePanelMode(MaterialPanelMode materialPanelMode)
        {
            // Each panel's visibility is computed from the modes rather than toggled, so any
            // sequence of calls ends in a consistent layout.
            _materialPanelMode = materialPanelMode;
            _backButton.SetActive(_materialPanelMode != MaterialPanelMode.None);

            // Exactly one of the main header and the three tab rows is active for each of the four
            // modes.
            _mainHeaderButtons.SetActive(materialPanelMode == MaterialPanelMode.None);
            _presetMaterialsTabs.SetActive(materialPanelMode == MaterialPanelMode.PresetMaterials);
            _customMaterialsTabs.SetActive(materialPanelMode == MaterialPanelMode.CustomMaterials);
            _customConfigurationsTabs.SetActive(materialPanelMode == MaterialPanelMode.CustomConfigurations);

            _presetMaterialsPanel.SetActive(materialPanelMode == MaterialPanelMode.PresetMaterials);
            // A custom panel needs both the CustomMaterials mode and the matching sub-mode.
            _customMaterialsPanel.SetActive(materialPanelMode == MaterialPanelMode.CustomMaterials &&
                                           _customMaterialPanelMode == CustomMaterialPanelMode.CustomMaterial);
            _createMaterialsPanel.SetActive(materialPanelMode == MaterialPanelMode.CustomMaterials &&
                                           _customMaterialPanelMode == CustomMaterialPanelMode.CreateMaterial);
            _customConfigurationsPanel.SetActive(materialPanelMode == MaterialPanelMode.CustomConfigurations);

            switch (_materialPanelMode)
            {
                case MaterialPanelMode.None:
                    _headerText.text = "Swap Material";
                    break;
                case MaterialPanelMode.PresetMaterials:
                    _headerText.text = "Swap Material - Presets";
                    // Passes the category that is already current, so the no-change check returns
                    // at once and the samples keep whatever the last real category change set.
                    ChangePresetCategory((int)_currentPresetCategory);
                    break;
                case MaterialPanelMode.CustomMaterials:
                    _headerText.text = "Swap Material - Custom";
                    // Re-derives both custom graphics from the stored sub-mode, so they match
                    // whichever custom panel was just shown.
                    _customLibraryOnGraphic.SetActive(_customMaterialPanelMode == CustomMaterialPanelMode.CustomMaterial);
                    _createMaterialOnGraphic.SetActive(_customMaterialPanelMode == CustomMaterialPanelMode.CreateMaterial);
                    break;
                case MaterialPanelMode.CustomConfigurations:
                    _headerText.text = "Swap Material - Configurations";
                    break;
            }
        }

        //Ensures the UI is on the correct main menu panel as well as shows or hides it based on the main interaction menu mode
        private void OnMenuModeChanged(InteractionMenuMode newMenuMode)
        {
            // Four menu modes make the panel available; every other mode makes it unavailable.
            bool setAvailable = false;
            switch (newMenuMode)
            {
                case InteractionMenuMode.SingleUserVisualisation:
                case InteractionMenuMode.SingleUserLayouts:
                case InteractionMenuMode.MultiUserHost:
                case InteractionMenuMode.MultiUserHostLayouts:
                    setAvailable = true;
                    break;
            }

            SetPanelIsAvailable(setAvailable);
        }

        public override void DestroyPanel()
        {
            // Undoes the subscription made in Initialise before the base panel teardown.
            InteractionMenuManager.Instance.MenuModeChanged -= OnMenuModeChanged;

            base.DestroyPanel();
        }

        #endregion
    }
}
