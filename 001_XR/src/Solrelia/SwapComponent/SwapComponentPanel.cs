using UnityEngine;
using UnityEngine.UI;
using Solrelia.InteractionMenu;
using XR.ProductionLayout;

namespace Solrelia.SwapComponent
{
    /// <summary>
    /// The swap component panel: its select toggle turns component selection on and off (in the
    /// layout's active action toggle group), its select-all toggle swaps matching parts together, and
    /// it passes the selected part on to the content (alternatives) and linking sub-panels. Host-only
    /// controls are shown to the host alone.
    /// </summary>
    public class SwapComponentPanel : MonoBehaviour
    {
        [Header("Sub Panels")]
        [SerializeField]
        private SwapComponentContentPanel _swapComponentContentPanel = null;
        [SerializeField]
        private SwapComponentLinkingPanel _swapComponentLinkingPanel = null;

        [Header("Controls")]
        [SerializeField]
        private InteractionMenuToggle _selectComponentToggle = null;
        [SerializeField]
        private Toggle _selectAllToggle = null;
        [SerializeField]
        private Button _resetSelectedButton = null;
        [SerializeField]
        private Button _resetAllButton = null;

        [Header("State Panels")]
        [SerializeField]
        private GameObject _hostOnlyControls = null;
        [SerializeField]
        private GameObject _featureDisabledPanel = null;
        [SerializeField]
        private GameObject _interactionBlockedPanel = null;

        private SwapComponentManager _swapComponentManager;
        private Toggle _selectComponentUnityToggle;
        private string _actionGroupKey;
        private ComponentInstance _selectedComponent;
        /// <summary>
        /// A user on their own acts as host until a session says otherwise.
        /// </summary>
        private bool _isHost = true;

        public ComponentInstance SelectedComponent => _selectedComponent;

        public void Initialise(SwapComponentManager swapComponentManager, bool swapComponentEnabled)
        {
            _swapComponentManager = swapComponentManager;

            if (_featureDisabledPanel != null) _featureDisabledPanel.SetActive(!swapComponentEnabled);
            if (_interactionBlockedPanel != null) _interactionBlockedPanel.SetActive(false);

            if (_selectComponentToggle != null)
            {
                _selectComponentUnityToggle = _selectComponentToggle.GetComponent<Toggle>();
                if (_selectComponentUnityToggle != null)
                {
                    _selectComponentUnityToggle.onValueChanged.AddListener(OnSelectComponentToggled);
                    _selectComponentUnityToggle.interactable = swapComponentEnabled;
                }
            }

            if (_selectAllToggle != null)
            {
                _selectAllToggle.onValueChanged.AddListener(OnSelectAllToggled);
                _selectAllToggle.interactable = swapComponentEnabled;
            }

            if (_resetSelectedButton != null) _resetSelectedButton.onClick.AddListener(OnResetSelectedPressed);
            if (_resetAllButton != null) _resetAllButton.onClick.AddListener(OnResetAllPressed);
        }

        /// <summary>
        /// Puts the select toggle in the given toggle group, so turning on another layout action
        /// turns component selection off.
        /// </summary>
        public void EstablishActionGroupLinking(string actionGroupKey)
        {
            if (_selectComponentToggle == null || string.IsNullOrEmpty(actionGroupKey)) return;

            _actionGroupKey = actionGroupKey;
            _selectComponentToggle.SetInteractionToggleGroupKey(actionGroupKey);
            InteractionMenuManager.Instance.AddToInteractionToggleGroup(actionGroupKey, _selectComponentToggle);
        }

        /// <summary>
        /// Only the host swaps parts: other users see the panel without its controls, and
        /// selection stops when the host role is lost.
        /// </summary>
        public void SetPanelHostDisplayState(bool isHost)
        {
            _isHost = isHost;
            StopAllCoroutines();

            if (_hostOnlyControls != null) _hostOnlyControls.SetActive(isHost);

            if (!isHost && _selectComponentUnityToggle != null && _selectComponentUnityToggle.isOn)
            {
                _selectComponentToggle.SetToggleState(false);
            }
        }

        /// <summary>
        /// A hovered part (selectionMade false) changes nothing here; a selected part is shown with
        /// its alternatives and links.
        /// </summary>
        public void SetSelectedComponentInstance(ComponentInstance componentInstance, bool selectionMade)
        {
            if (selectionMade)
            {
                _selectedComponent = componentInstance;
                if (_swapComponentContentPanel != null) _swapComponentContentPanel.SetSelectedComponent(componentInstance);
                if (_swapComponentLinkingPanel != null) _swapComponentLinkingPanel.SetSelectedComponent(componentInstance);
            }
        }

        public void ClearPanels()
        {
            _selectedComponent = null;
            if (_swapComponentContentPanel != null) _swapComponentContentPanel.ClearPanel();
            if (_swapComponentLinkingPanel != null) _swapComponentLinkingPanel.ClearPanel();
        }

        /// <summary>
        /// While parts are being moved or aligned the panel is covered and selection is stopped.
        /// </summary>
        public void SetInteractionModeBlockingPanelState(bool interactionBlocked)
        {
            if (_interactionBlockedPanel != null) _interactionBlockedPanel.SetActive(interactionBlocked);

            if (interactionBlocked && _selectComponentUnityToggle != null && _selectComponentUnityToggle.isOn)
            {
                _selectComponentToggle.SetToggleState(false);
            }
        }

        /// <summary>
        /// Unhooks the controls and leaves the toggle group before the panel is destroyed.
        /// </summary>
        public void DestroyPanel()
        {
            if (_selectComponentUnityToggle != null) _selectComponentUnityToggle.onValueChanged.RemoveListener(OnSelectComponentToggled);
            if (_selectAllToggle != null) _selectAllToggle.onValueChanged.RemoveListener(OnSelectAllToggled);
            if (_resetSelectedButton != null) _resetSelectedButton.onClick.RemoveListener(OnResetSelectedPressed);
            if (_resetAllButton != null) _resetAllButton.onClick.RemoveListener(OnResetAllPressed);

            if (!string.IsNullOrEmpty(_actionGroupKey) && InteractionMenuManager.Instance != null)
            {
                InteractionMenuManager.Instance.RemoveFromInteractionToggleGroup(_actionGroupKey, _selectComponentToggle);
            }

            ClearPanels();
            _swapComponentManager = null;
        }

        public void OnSelectComponentToggled(bool isOn)
        {
            if (_swapComponentManager == null) return;
            // Only the host selects; a non-host toggle is turned back off by the host display state.
            _swapComponentManager.SetSelectionMode(isOn && _isHost);
        }

        public void OnSelectAllToggled(bool isOn)
        {
            if (_swapComponentManager == null) return;
            _swapComponentManager.SetSelectAll(isOn);
        }

        public void OnResetSelectedPressed()
        {
            if (_swapComponentManager == null || !_isHost) return;
            _swapComponentManager.ResetSelectedComponent();
            if (_swapComponentContentPanel != null) _swapComponentContentPanel.RefreshLoadedAlternative();
        }

        public void OnResetAllPressed()
        {
            if (_swapComponentManager == null || !_isHost) return;
            _swapComponentManager.ResetAllComponents();
            if (_swapComponentContentPanel != null) _swapComponentContentPanel.RefreshLoadedAlternative();
        }
    }
}
