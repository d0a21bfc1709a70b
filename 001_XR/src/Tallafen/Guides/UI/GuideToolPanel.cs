/*
 * Shows a floating panel of tool buttons for guides and keeps the buttons in step with the
 * toolbox. Awake hides the panel and wires each button once. Start subscribes to the toolbox's
 * equip event and syncs the buttons straight away, so the panel is correct even if a tool was
 * already equipped. As a step monitor registered with StepTracker, the panel closes and the tool
 * is unequipped whenever a step loads in author mode. Tool buttons equip tools only on VR.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace Tallafen.Guides.UI
{
    /// <summary>
    /// Handles the panel to summon and use tools in guides.
    /// </summary>
    public class GuideToolPanel : MonoBehaviour, IStepMonitor
    {
        [SerializeField] private Toolbox _toolbox;

        [SerializeField] private GameObject _toolPanelObj;

        [SerializeField] private Vector3 _defaultPosition;

        [Header("Panel Buttons")]
        [SerializeField] private Button _closeButton;

        [Header("Tool Buttons")]
        [SerializeField] private Button _unequipButton;
        [SerializeField] private Button _gloveButton;
        [SerializeField] private Button _flatScrewdriverButton;
        [SerializeField] private Button _phillipsScrewdriverButton;
        [SerializeField] private Button _combiWrenchButton;
        [SerializeField] private Button _clothButton;
        [SerializeField] private Button _pliersButton;
        [SerializeField] private Button _pistolGunButton;
        [SerializeField] private Button _adjustableWrenchButton;

        GuidesManager _guidesManager;

        /// <summary>
        /// Assigned only if empty, so the first panel to wake keeps the role.
        /// </summary>
        public static GuideToolPanel Instance { get; private set; }

        public bool IsActive => _toolPanelObj.activeSelf;


        #region Lifecycle Methods

        private void Awake()
        {
            if (Instance == null)
                Instance = this;

            _toolPanelObj.SetActive(false);

            AddButtonListeners();
        }

        private void Start()
        {
            _guidesManager = GuidesManager.Instance;

            // This registration pairs with StopMonitoring in OnDestroy, so StepTracker stops
            // calling the panel once it is destroyed.
            StepTracker.Instance.StartMonitoring(this);

            _toolbox.EquipStateChanged += OnEquipStateChanged;
            // Called once by hand because the event only reports changes made later.
            OnEquipStateChanged();
        }

        private void OnDestroy()
        {
            StepTracker.Instance.StopMonitoring(this);

            _toolbox.EquipStateChanged -= OnEquipStateChanged;
        }

        #endregion

        #region Monitoring

        /// <summary>
        /// In author mode, each loaded step starts with the panel closed and no tool equipped;
        /// otherwise nothing changes.
        /// </summary>
        public void LoadAStep(System.Guid stepId)
        {
            if (_guidesManager.IsAuthorMode)
            {
                SetToolPanelActive(false);
                Toolbox.Instance.RemoveEquippedTool();
            }
        }
        /// <summary>
        /// There is nothing to undo when a step unloads; the method exists to satisfy IStepMonitor.
        /// </summary>
        public void UnloadAStep(System.Guid stepId) { }
        #endregion

        #region Methods

        public void SetToolPanelActive(bool active)
        {
            // On VR the panel is moved next to the step panel on both show and hide, so each
            // opening appears at the current spawn position.
            if (PlatformHandler.IsVR)
                _toolPanelObj.transform.position = GuidesUI.Instance.PanelSpawnPosition;
                
            _toolPanelObj.SetActive(active);

            //Hide tooltip
            TooltipHandler.HideTooltip();
        }

        #endregion

        #region Button Functions
        
        private void ToolButtonPressed(GuidesTool toolType)
        {
            // Off VR, pressing a tool button does nothing.
            if (PlatformHandler.IsVR)
                _toolbox.EquipTool(toolType);
        }

        /// <summary>
        /// Unequip is shown only while a tool is equipped, and each tool button is hidden only when
        /// its own tool is the equipped one. For example, with PistolGun equipped the pistol button
        /// hides, Unequip shows, and the other tool buttons stay visible.
        /// </summary>
        private void OnEquipStateChanged()
        {
            _unequipButton.gameObject.SetActive(_toolbox.EquippedTool != null); //Active when tool is equipped.
            _flatScrewdriverButton.gameObject.SetActive(!(_toolbox.EquippedTool != null && _toolbox.EquippedTool.ToolType == GuidesTool.FlatScrewdriver));
            _combiWrenchButton.gameObject.SetActive(!(_toolbox.EquippedTool != null && _toolbox.EquippedTool.ToolType == GuidesTool.Combiwrench));
            _phillipsScrewdriverButton.gameObject.SetActive(!(_toolbox.EquippedTool != null && _toolbox.EquippedTool.ToolType == GuidesTool.PhillipsScrewdriver));
            _clothButton.gameObject.SetActive(!(_toolbox.EquippedTool != null && _toolbox.EquippedTool.ToolType == GuidesTool.Cloth));
            _pliersButton.gameObject.SetActive(!(_toolbox.EquippedTool != null && _toolbox.EquippedTool.ToolType == GuidesTool.Pliers));
            _pistolGunButton.gameObject.SetActive(!(_toolbox.EquippedTool != null && _toolbox.EquippedTool.ToolType == GuidesTool.PistolGun));
            _adjustableWrenchButton.gameObject.SetActive(!(_toolbox.EquippedTool != null && _toolbox.EquippedTool.ToolType == GuidesTool.AdjustableWrench));
        }

        /// <summary>
        /// Listeners are added once, from Awake, and each tool lambda passes its fixed GuidesTool
        /// value into ToolButtonPressed.
        /// </summary>
        private void AddButtonListeners()
        {
            //Close button
            _closeButton.onClick.AddListener(() =>
            {
                SetToolPanelActive(false);
            });

            //Tool Buttons
            _unequipButton.onClick.AddListener(() =>
            {
                _toolbox.RemoveEquippedTool();
            });
            _flatScrewdriverButton.onClick.AddListener(() =>
            {
                ToolButtonPressed(GuidesTool.FlatScrewdriver);
            });
            _combiWrenchButton.onClick.AddListener(() =>
            {
                ToolButtonPressed(GuidesTool.Combiwrench);
            });
            _phillipsScrewdriverButton.onClick.AddListener(() =>
            {
                ToolButtonPressed(GuidesTool.PhillipsScrewdriver);
            });
            _clothButton.onClick.AddListener(() =>
            {
                ToolButtonPressed(GuidesTool.Cloth);
            });
            _pliersButton.onClick.AddListener(() =>
            {
                ToolButtonPressed(GuidesTool.Pliers);
            });
            _pistolGunButton.onClick.AddListener(() =>
            {
                ToolButtonPressed(GuidesTool.PistolGun);
            });
            _adjustableWrenchButton.onClick.AddListener(() =>
            {
                ToolButtonPressed(GuidesTool.AdjustableWrench);
            });
        } 
        #endregion
    }
}
