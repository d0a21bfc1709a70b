/*
 * Rows are built once from the interface's option definitions on the first enable that finds both
 * the interface and a GraphicsSettingsManager, and each row wraps one Toggle, Slider or Dropdown,
 * while a toggle also owns sub-rows shown only while it is off or only while it is on. A user
 * change goes to the manager, which returns whether every control must be redrawn. Redraws read
 * the manager's selected preset and write controls without raising their change events. Closing
 * goes through RequirePendingChangesAction, which stores the close as a continuation and runs it
 * only after apply or discard; cancel drops it and keeps the panel open.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace Solrelia.GraphicsSettings
{
    /// <summary>
    /// The graphics settings panel: builds one control (toggle, slider or selection) per option of
    /// its GraphicsSettingsInterface, shows the selected preset's values, passes every change to the
    /// GraphicsSettingsManager, and applies or discards the changes. Leaving with unapplied changes
    /// first lists them and asks whether to apply or discard them.
    /// </summary>
    public class GraphicsSettingsPanel : MonoBehaviour
    {
        #region Editor Exposed Variables
        [Header("Graphics Settings Interface")]
        [SerializeField] protected GraphicsSettingsInterface _settingsInterface;
        /// <summary>
        /// Parent of every row, sub-rows included, so a toggle's sub-rows are siblings placed after
        /// it rather than children of its row.
        /// </summary>
        [SerializeField] protected Transform _controlsParent;

        /// <summary>
        /// An option whose control type has no prefab here gets a warning and no row.
        /// </summary>
        [Header("Control Prefabs")]
        [Tooltip("A row holding a Toggle; its first Text is the option name, its second the value")]
        [SerializeField] protected GameObject _toggleControlPrefab;
        [Tooltip("A row holding a Slider; its first Text is the option name, its second the value")]
        [SerializeField] protected GameObject _sliderControlPrefab;
        [Tooltip("A row holding a Dropdown; its first Text is the option name")]
        [SerializeField] protected GameObject _selectionControlPrefab;

        [Header("Buttons")]
        [SerializeField] protected Button _applyButton;
        [SerializeField] protected Button _resetButton;

        /// <summary>
        /// When no panel is set, RequirePendingChangesAction discards the changes at once instead
        /// of asking.
        /// </summary>
        [Header("Pending Changes")]
        [SerializeField] protected GameObject _pendingChangesPanel;
        [SerializeField] protected Text _pendingChangesText;
        #endregion

        /// <summary>
        /// Called when the panel has closed.
        /// </summary>
        public Action OnGraphicsSettingsPanelClosed;

        /// <summary>
        /// At most one of Toggle, Slider and Dropdown is set, matching Definition.ControlType;
        /// ValueText is set only when the prefab holds two or more Text components.
        /// </summary>
        private class ControlRow
        {
            public GraphicsSettingsInterfaceControl Definition;
            public GameObject Row;
            public Toggle Toggle;
            public Slider Slider;
            public Dropdown Dropdown;
            public Text ValueText;
            public List<ControlRow> OffSubRows = new List<ControlRow>();
            public List<ControlRow> OnSubRows = new List<ControlRow>();
        }

        /// <summary>
        /// _rows holds top-level rows only; _allRows holds every row, sub-rows included, so
        /// RefreshPresetRows can find a Preset option at any depth.
        /// </summary>
        private readonly List<ControlRow> _rows = new List<ControlRow>();
        private readonly List<ControlRow> _allRows = new List<ControlRow>();
        /// <summary>
        /// Makes CreateUI build once, though OnEnable calls it on every enable.
        /// </summary>
        private bool _uiCreated;
        /// <summary>
        /// Set while RefreshRow writes values into controls; the change handlers return early while
        /// it is set.
        /// </summary>
        private bool _refreshing;
        /// <summary>
        /// The continuation waiting for the user's apply or discard; cancel and CloseUI clear it
        /// without running it.
        /// </summary>
        private Action _pendingChangesAction;

        /// <summary>
        /// May be null, in which case apply, reset, refresh and creation return early and
        /// PendingChanges reads false.
        /// </summary>
        protected GraphicsSettingsManager Manager => GraphicsSettingsManager.Instance;

        /// <summary>
        /// Whether the selected settings differ from those in use.
        /// </summary>
        public bool PendingChanges => Manager != null && !Manager.CurrentSelectionMatchesInUse;

        /// <summary>
        /// Lists the unapplied changes and waits for the user to apply or discard them; the action
        /// runs after either. Without pending changes the action runs straight away.
        /// </summary>
        public void RequirePendingChangesAction(Action onDecided)
        {
            if (!PendingChanges)
            {
                onDecided?.Invoke();
                return;
            }

            // A second call before the user decides replaces the earlier action, which then never
            // runs.
            _pendingChangesAction = onDecided;

            if (_pendingChangesText != null)
            {
                var builder = new StringBuilder();
                // Each entry prints as "name: old -> new", one per line.
                foreach (var change in Manager.GetPendingPresetChanges())
                {
                    builder.AppendLine(change.ToString());
                }
                _pendingChangesText.text = builder.ToString();
            }

            if (_pendingChangesPanel != null)
            {
                _pendingChangesPanel.SetActive(true);
            }
            else
            {
                // With nowhere to ask, unapplied changes are discarded as on close.
                OnPendingChangesDiscardPressed();
            }
        }

        /// <summary>
        /// Closes the panel; changes not applied are discarded.
        /// </summary>
        public void CloseUI()
        {
            if (_pendingChangesPanel != null) _pendingChangesPanel.SetActive(false);
            // When CloseUI is called directly, any action still waiting on the dialog is dropped
            // unrun.
            _pendingChangesAction = null;

            // Discards only when something differs; PendingChanges being true also means Manager
            // is not null.
            if (PendingChanges)
            {
                Manager.ResetToInUseConfiguration();
            }

            gameObject.SetActive(false);
            OnGraphicsSettingsPanelClosed?.Invoke();
        }

        public void OnCloseButtonPressed()
        {
            // With no pending changes the panel closes at once; otherwise it closes after apply or
            // discard, and cancel leaves it open.
            RequirePendingChangesAction(CloseUI);
        }

        public void OnApplyButtonPressed()
        {
            if (Manager == null) return;
            Manager.ApplyCurrentConfiguration();
            // Redraws so the controls show the values now in use.
            RefreshControls();
        }

        public void OnResetButtonPressed()
        {
            if (Manager == null) return;
            Manager.ResetToInUseConfiguration();
            RefreshControls();
        }

        public void OnPendingChangesApplyPressed()
        {
            // Applying first means a stored CloseUI finds nothing pending and has nothing to
            // discard.
            OnApplyButtonPressed();
            FinishPendingChanges();
        }

        public void OnPendingChangesDiscardPressed()
        {
            OnResetButtonPressed();
            FinishPendingChanges();
        }

        public void OnPendingChangesCancelPressed()
        {
            // Hides the dialog without running the stored action; the selected settings stay
            // pending.
            if (_pendingChangesPanel != null) _pendingChangesPanel.SetActive(false);
            _pendingChangesAction = null;
        }

        private void FinishPendingChanges()
        {
            if (_pendingChangesPanel != null) _pendingChangesPanel.SetActive(false);
            // The action is taken and cleared before it runs, so an action that calls
            // RequirePendingChangesAction again keeps its new continuation instead of having it
            // wiped.
            var action = _pendingChangesAction;
            _pendingChangesAction = null;
            action?.Invoke();
        }

        #region Creation
        /// <summary>
        /// Builds the controls from the interface, once; their names and value texts are also
        /// handed to the preset helper so change lists read the same.
        /// </summary>
        protected virtual void CreateUI()
        {
            // Returning here leaves _uiCreated false, so a later enable tries again once the
            // interface and manager are present.
            if (_uiCreated || _settingsInterface == null || _settingsInterface.GraphicsSettingsOptions == null || Manager == null) return;

            foreach (var control in _settingsInterface.GraphicsSettingsOptions)
            {
                var row = CreateControlRow(control);
                if (row != null) _rows.Add(row);
            }

            if (_applyButton != null) _applyButton.onClick.AddListener(OnApplyButtonPressed);
            if (_resetButton != null) _resetButton.onClick.AddListener(OnResetButtonPressed);

            _uiCreated = true;
        }

        private ControlRow CreateControlRow(GraphicsSettingsInterfaceControl control)
        {
            if (control == null) return null;

            // Name overrides and value texts are registered before the row's label is read further
            // down, so the label and the pending-change list use the same text.
            var helper = Manager.PresetHelper;
            if (!string.IsNullOrEmpty(control.ControlNameOverride))
            {
                helper.AddDisplayedSettingsOptionTypeNameOverride(control.ControlOptionEnum, control.ControlNameOverride);
            }

            GameObject prefab = null;
            switch (control.ControlType)
            {
                case GraphicsSettingsInterfaceControlTypeEnum.Toggle:
                    prefab = _toggleControlPrefab;
                    // The cast assumes a control whose type is Toggle is a
                    // GraphicsSettingsInterfaceControlToggle; any other class throws
                    // InvalidCastException.
                    var toggleControl = (GraphicsSettingsInterfaceControlToggle)control;
                    if (toggleControl.ToggleValues != null && toggleControl.ToggleValues.Length > 0)
                    {
                        helper.AddDisplayedSettingsValues(control.ControlOptionEnum, toggleControl.ToggleValues);
                    }
                    break;
                case GraphicsSettingsInterfaceControlTypeEnum.Slider:
                    prefab = _sliderControlPrefab;
                    break;
                case GraphicsSettingsInterfaceControlTypeEnum.Selection:
                    prefab = _selectionControlPrefab;
                    var selectionControl = (GraphicsSettingsInterfaceControlSelection)control;
                    if (selectionControl.SelectionValues != null && selectionControl.SelectionValues.Length > 0)
                    {
                        helper.AddDisplayedSettingsValues(control.ControlOptionEnum, selectionControl.SelectionValues);
                    }
                    break;
            }

            if (prefab == null)
            {
                Debug.LogWarning("GraphicsSettingsPanel: no control for option " + control.ControlOptionEnum);
                return null;
            }

            var row = new ControlRow { Definition = control, Row = Instantiate(prefab, _controlsParent) };
            row.Row.name = control.ControlOptionEnum.ToString();

            // Inactive children are searched too. The first Text takes the option name and, with
            // two or more, the last shows the value; a row with a single Text gets no value text.
            var texts = row.Row.GetComponentsInChildren<Text>(true);
            if (texts.Length > 0) texts[0].text = helper.OptionTypeNameFromOptionType(control.ControlOptionEnum);
            if (texts.Length > 1) row.ValueText = texts[texts.Length - 1];

            var tooltipHandler = row.Row.GetComponentInChildren<GraphicsSettingsTooltipHandler>(true);
            if (tooltipHandler != null)
            {
                // An empty tooltip turns the handler off rather than showing a blank tooltip.
                if (string.IsNullOrEmpty(control.ControlTooltip))
                {
                    tooltipHandler.DisableTooltipHandler();
                }
                else
                {
                    tooltipHandler.SetTooltipHandler(helper.OptionTypeNameFromOptionType(control.ControlOptionEnum), control.ControlTooltip);
                }
            }

            var option = control.ControlOptionEnum;
            switch (control.ControlType)
            {
                case GraphicsSettingsInterfaceControlTypeEnum.Toggle:
                    row.Toggle = row.Row.GetComponentInChildren<Toggle>(true);
                    if (row.Toggle != null)
                    {
                        // The lambda captures this row, so the shared handler knows which option
                        // changed.
                        row.Toggle.onValueChanged.AddListener(value => OnToggleChanged(row, value));
                    }
                    var toggleDefinition = (GraphicsSettingsInterfaceControlToggle)control;
                    // Sub-rows are built recursively and join _allRows but not _rows, so they are
                    // refreshed only through their parent toggle.
                    AddSubRows(toggleDefinition.OffSubOptions, row.OffSubRows);
                    AddSubRows(toggleDefinition.OnSubOptions, row.OnSubRows);
                    break;
                case GraphicsSettingsInterfaceControlTypeEnum.Slider:
                    row.Slider = row.Row.GetComponentInChildren<Slider>(true);
                    if (row.Slider != null)
                    {
                        var sliderDefinition = (GraphicsSettingsInterfaceControlSlider)control;
                        // The slider counts increments; the setting is MinValue + increments × size.
                        row.Slider.minValue = 0;
                        // Example: NumberOfIncrements 4 gives positions 0 to 4; Max keeps at least
                        // one step when the count is zero or negative.
                        row.Slider.maxValue = Mathf.Max(1, sliderDefinition.NumberOfIncrements);
                        row.Slider.wholeNumbers = true;
                        row.Slider.onValueChanged.AddListener(value => OnSliderChanged(row, value));
                    }
                    break;
                case GraphicsSettingsInterfaceControlTypeEnum.Selection:
                    row.Dropdown = row.Row.GetComponentInChildren<Dropdown>(true);
                    if (row.Dropdown != null)
                    {
                        var selectionDefinition = (GraphicsSettingsInterfaceControlSelection)control;
                        var options = new List<Dropdown.OptionData>();
                        if (selectionDefinition.SelectionValues != null)
                        {
                            foreach (var value in selectionDefinition.SelectionValues)
                            {
                                // A dropdown index is the position in SelectionValues, and that
                                // index is what OnSelectionChanged passes to the manager.
                                options.Add(new Dropdown.OptionData(value));
                            }
                        }
                        row.Dropdown.options = options;
                        row.Dropdown.onValueChanged.AddListener(value => OnSelectionChanged(row, value));
                    }
                    break;
            }

            _allRows.Add(row);
            return row;
        }

        private void AddSubRows(GraphicsSettingsInterfaceControl[] subControls, List<ControlRow> rows)
        {
            if (subControls == null) return;

            foreach (var subControl in subControls)
            {
                var subRow = CreateControlRow(subControl);
                if (subRow != null) rows.Add(subRow);
            }
        }
        #endregion

        #region Control Changes
        private void OnToggleChanged(ControlRow row, bool value)
        {
            if (_refreshing) return;
            // The manager returns true when the change moved the preset or made all values change,
            // so everything is redrawn.
            bool refreshAll = Manager.OnToggleValueChanged(row.Definition.ControlOptionEnum, value);
            AfterChange(row, refreshAll);
        }

        private void OnSliderChanged(ControlRow row, float increments)
        {
            if (_refreshing) return;
            var sliderDefinition = (GraphicsSettingsInterfaceControlSlider)row.Definition;
            // Example: MinValue 0.5, IncrementSize 0.25 and slider position 3 give 0.5 + 3 × 0.25
            // = 1.25.
            float value = sliderDefinition.MinValue + increments * sliderDefinition.IncrementSize;
            bool refreshAll = Manager.OnSliderValueChanged(row.Definition.ControlOptionEnum, value);
            AfterChange(row, refreshAll);
        }

        private void OnSelectionChanged(ControlRow row, int value)
        {
            if (_refreshing) return;
            bool refreshAll = Manager.OnSelectionValueChanged(row.Definition.ControlOptionEnum, value);
            AfterChange(row, refreshAll);
        }

        /// <summary>
        /// A change that switched to the custom preset (or changed the preset) refreshes every
        /// control; otherwise only the changed one.
        /// </summary>
        private void AfterChange(ControlRow row, bool refreshAll)
        {
            if (refreshAll)
            {
                RefreshControls();
            }
            else
            {
                // The changed row is redrawn with its visible sub-rows, then every Preset row,
                // since one option change can move the preset selection to custom.
                RefreshRow(row);
                RefreshPresetRows();
            }
        }
        #endregion

        #region Refresh
        /// <summary>
        /// Shows the selected preset's values on every control, without raising their changes.
        /// </summary>
        protected void RefreshControls()
        {
            if (Manager == null) return;

            // Only top-level rows are walked; sub-rows are reached through their parent toggle,
            // and only the visible group is redrawn.
            foreach (var row in _rows)
            {
                RefreshRow(row);
            }
        }

        /// <summary>
        /// After an option change the preset selection may have moved to custom.
        /// </summary>
        private void RefreshPresetRows()
        {
            foreach (var row in _allRows)
            {
                if (row.Definition.ControlOptionEnum == GraphicsSettingsInterfaceOptionTypeEnum.Preset)
                {
                    RefreshRow(row);
                }
            }
        }

        private void RefreshRow(ControlRow row)
        {
            var option = row.Definition.ControlOptionEnum;
            // Values come from the selected preset, not from the settings in use, so unapplied
            // choices stay visible.
            object value = Manager.GetValueFromPreset(option);
            _refreshing = true;

            try
            {
                // A toggle row is set only when the preset value is a bool; with any other value
                // its control is left as it was.
                if (row.Toggle != null && value is bool isOn)
                {
                    row.Toggle.SetIsOnWithoutNotify(isOn);
                    foreach (var subRow in row.OffSubRows)
                    {
                        subRow.Row.SetActive(!isOn);
                        // A hidden group is not redrawn here; it is redrawn the next time the
                        // toggle shows it.
                        if (!isOn) RefreshRow(subRow);
                    }
                    foreach (var subRow in row.OnSubRows)
                    {
                        subRow.Row.SetActive(isOn);
                        if (isOn) RefreshRow(subRow);
                    }
                }
                else if (row.Slider != null)
                {
                    var sliderDefinition = (GraphicsSettingsInterfaceControlSlider)row.Definition;
                    float settingValue = Convert.ToSingle(value);
                    // Inverse of OnSliderChanged: 1.25 with MinValue 0.5 and IncrementSize 0.25
                    // gives (1.25 − 0.5) / 0.25 = 3. Values between steps round to the nearest
                    // position, and a zero IncrementSize gives 0 to avoid dividing by zero.
                    float increments = sliderDefinition.IncrementSize != 0f
                        ? (settingValue - sliderDefinition.MinValue) / sliderDefinition.IncrementSize
                        : 0f;
                    row.Slider.SetValueWithoutNotify(Mathf.Round(increments));
                }
                else if (row.Dropdown != null)
                {
                    // The preset value is taken as the dropdown index.
                    row.Dropdown.SetValueWithoutNotify(Convert.ToInt32(value));
                }

                if (row.ValueText != null)
                {
                    // Every row with a value text asks GetSliderText; rows without a slider pass 0
                    // as the position.
                    row.ValueText.text = Manager.GetSliderText(option, row.Slider != null ? row.Slider.value : 0f);
                }
            }
            finally
            {
                _refreshing = false;
            }
        }
        #endregion

        #region Unity Methods
        protected virtual void OnEnable()
        {
            // Build first so the refresh has rows to fill, then hide any dialog left open from the
            // last time the panel was shown.
            CreateUI();
            RefreshControls();
            if (_pendingChangesPanel != null) _pendingChangesPanel.SetActive(false);
        }

        protected virtual void OnDestroy()
        {
            // Removes the listeners CreateUI added to the apply and reset buttons.
            if (_applyButton != null) _applyButton.onClick.RemoveListener(OnApplyButtonPressed);
            if (_resetButton != null) _resetButton.onClick.RemoveListener(OnResetButtonPressed);
        }
        #endregion
    }
}
