/*
 * Drives the tool panel: it builds a select button for each available tool plus a "No Tool"
 * button, shows the current tool's icon, description and width settings, and switches between the
 * tool list and a colour picker. Button presses and width inputs go to ToolManager. SetCurrentTool
 * refreshes the slider, text field and preset toggles for a given tool without raising their
 * change events. Widths are shown in millimetres and stored on tools divided by 1000. Initialise
 * and SetAvailableTools must run before the selection state of the buttons can be updated.
 */
using System.Collections.Generic;
using MeshLineRenderer;
using Tallafen.Guides;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using XR.ProductionLayout;

public class ToolSelector : BasePanelBehaviour
{
    /// <summary>
    /// The two values map to two panels, and SetInterfaceState shows exactly one of them.
    /// </summary>
    private enum InterfaceState
    {
        ToolSelect,
        ColorPicker
    }

    // Tool Panel UI
    [SerializeField] private ToolManager _toolManager;
    
    [Header("Tool Panel UI")]
    [SerializeField] private GameObject _toolSelectionPanel;
    [SerializeField] private Image _toolIconImage;
    [SerializeField] private TextMeshProUGUI _toolDescriptionText;
    [SerializeField] private LayoutToolSelectButton _toolSelectButtonPrefab;
    [SerializeField] private Transform _toolSelectButtonParent;
    [SerializeField] private Sprite _noToolSprite;
    
    // Tool with Width available
    [Header("Tool Width Selection")]
    [SerializeField] private GameObject _toolWidthOptionsPanel;
    [SerializeField] private GameObject _noWidthOptionsPanel;
    [SerializeField] private ToolWidthToggle _toolWidthTogglePrefab;
    [SerializeField] private Transform _toolWidthToggleParent;
    
    [SerializeField] private TextMeshProUGUI _sliderWidthText;
    [SerializeField] private Toggle _widthSliderToggle, _widthTextToggle;
    [SerializeField] private Slider _widthSlider;
    [SerializeField] private TMP_InputField _widthTextInput;
    
    // Custom width sliders
    [SerializeField] private ButtonBehaviour _sliderMinusButton;
    [SerializeField] private ButtonBehaviour _sliderPlusButton;

    // Colour Picker stuff
    [Header("Colour Picker")] [SerializeField]
    private Image _colorPickerSwatch;

    [SerializeField] private GameObject _colourPickerPanel;
    [SerializeField] private ColorPicker _colorPicker;

    // Private Attributes
    private const int CONVERT_TO_MM_VALUE = 1000;
    /// <summary>
    /// A tool with this exact name gets the "no width options" panel instead of the width controls.
    /// </summary>
    private const string ERASER_NAME = "Eraser";

    // Tool Button Management
    private LayoutToolSelectButton _noToolButton;
    /// <summary>
    /// Keyed by tool; a tool listed twice makes Dictionary.Add throw in SetAvailableTools.
    /// </summary>
    private Dictionary<LayoutTool, LayoutToolSelectButton> _toolSelectButtons;

    /// <summary>
    /// Pool of preset toggles, reused between tools; it only grows, to the largest width count
    /// seen.
    /// </summary>
    private readonly List<ToolWidthToggle> _instantiatedToolWidthToggles = new List<ToolWidthToggle>();

    // Interface State
    private InterfaceState _currentInterfaceState;

    // Mesh Line Type Channges
    private DrawMeshLineManager _meshLineManager;
    private bool _hasInitialised;

    /// <summary>
    /// One-time setup: panels built, tool list shown, panel hidden. The line-type handlers below
    /// rely on _meshLineManager captured here.
    /// </summary>
    public void Initialise()
    {
        if (!_hasInitialised)
        {
            InitialisePanel();

            SetInterfaceState(InterfaceState.ToolSelect);
            SetPanelIsShowing(false);


            _hasInitialised = true;
            
            _meshLineManager = DrawMeshLineManager.Instance;
        }
    }

    /// <summary>
    /// Each call creates new buttons and a new dictionary, so it is meant to run once;
    /// ResetInterface and UpdateCurrentSelectedTool need the buttons it makes. Unequipping at the
    /// end starts with no tool.
    /// </summary>
    public void SetAvailableTools(List<LayoutTool> tools)
    {
        _noToolButton = Instantiate(_toolSelectButtonPrefab, _toolSelectButtonParent);
        _noToolButton.SetLinkedTool(this, null);
        _noToolButton.SetVisualElements(_noToolSprite, "No Tool");

        _toolSelectButtons = new Dictionary<LayoutTool, LayoutToolSelectButton>();
        foreach (var tool in tools)
        {
            var selectButton = Instantiate(_toolSelectButtonPrefab, _toolSelectButtonParent);
            selectButton.SetLinkedTool(this, tool);
            selectButton.SetButtonSelectedState(false);

            _toolSelectButtons.Add(tool, selectButton);
        }

        _toolManager.Unequip();
    }

    public void OnEraseAllButtonPressed()
    {
        DrawMeshLineManager.Instance.EraseLines(true);
    }

    public void ResetInterface()
    {
        foreach (var button in _toolSelectButtons.Values)
        {
            button.SetButtonSelectedState(false);
        }
        _noToolButton.SetButtonSelectedState(true);

        SetInterfaceState(InterfaceState.ToolSelect);
    }

    public void ToolSelectButtonPressed(LayoutTool tool)
    {
        // Only the "No Tool" button is linked to null, so null means unequip.
        if (tool == null)
        {
            // This is the "No Tool" button
            _toolManager.Unequip();
            return;
        }
        
        _toolManager.EquipTool(tool);
    }

    public void SetCurrentTool(LayoutTool tool)
    {
        // The icon shows only when both a tool and its sprite exist.
        _toolIconImage.gameObject.SetActive(tool != null && tool.IconSprite != null);
        if (tool != null)
        {
            _toolIconImage.sprite = tool.IconSprite;
            _toolDescriptionText.text = tool.Description;

            // A stored width of zero puts the slider at its minimum; otherwise, e.g., 0.004 gives
            // 4 mm. SetValueWithoutNotify keeps OnWidthSliderValueChanged from writing the value
            // back to the tool.
            var sliderValue = tool.CurrentSliderWidth == 0 ? _widthSlider.minValue : tool.CurrentSliderWidth * CONVERT_TO_MM_VALUE;
            _widthSlider.SetValueWithoutNotify(sliderValue);
            UpdateWidthSliderUI(sliderValue, tool.ToolWidthType == LayoutTool.WidthType.Slider);

            _widthTextInput.SetTextWithoutNotify((tool.CurrentTextWidth * CONVERT_TO_MM_VALUE).ToString());
            _widthTextToggle.SetIsOnWithoutNotify(tool.ToolWidthType == LayoutTool.WidthType.Text);
        }
        else
        {
            _toolDescriptionText.text = "No Tool selected";
        }

        UpdateAvailableWidthButtonsInterface(tool);
        UpdateCurrentSelectedTool();
    }

    public void OnWidthSliderValueChanged(float sliderValue)
    {
        // Slider millimetres become a stored width, e.g. 6 → 0.006, marked as a slider width;
        // picking a custom width clears every preset toggle.
        _toolManager.SetCurrentToolCustomWidth(sliderValue / CONVERT_TO_MM_VALUE, LayoutTool.WidthType.Slider);
        UpdateWidthSliderUI(sliderValue, true);
        DisablePresetWidthToggles();
    }

    public void OnSliderMinusButtonPressed()
    {
        if (_widthSlider.value > _widthSlider.minValue)
        {
            // Assigning value, unlike SetValueWithoutNotify, raises the slider's change event; the
            // step is 1 mm.
            _widthSlider.value -= 1;
        }
    }

    public void OnSliderPlusButtonPressed()
    {
        if (_widthSlider.value < _widthSlider.maxValue)
        {
            _widthSlider.value += 1;
        }
    }

    public void OnWidthTextValueChanged(string textValue)
    {
        // Reads the field itself rather than the argument; text that does not parse leaves the
        // tool width alone, but the text toggle is still switched on.
        ParseInputWidthValue(_widthTextInput.text);

        _widthTextToggle.SetIsOnWithoutNotify(true);
        DisablePresetWidthToggles();
    }

    public void OnSliderToggled()
    {
        _toolManager.SetCurrentToolCustomWidth(_widthSlider.value / CONVERT_TO_MM_VALUE, LayoutTool.WidthType.Slider);
        DisablePresetWidthToggles();
    }

    public void OnTextToggled()
    {
        ParseInputWidthValue(_widthTextInput.text);
        DisablePresetWidthToggles();
    }

    public void OnRibbonLineToggled()
    {
        _meshLineManager.SetSelectedLineType(global::MeshLineRenderer.LineType.FlatRibbon);
    }

    public void OnTriangleLineToggled()
    {
        _meshLineManager.SetSelectedLineType(global::MeshLineRenderer.LineType.Triangle);
    }
    
    public void OnSquareLineToggled()
    {
        _meshLineManager.SetSelectedLineType(global::MeshLineRenderer.LineType.Square);
    }
    
    public void OnCircleLineToggled()
    {
        _meshLineManager.SetSelectedLineType(global::MeshLineRenderer.LineType.Circle);
    }
    

    // Interface Updates

    private void UpdateAvailableWidthButtonsInterface(LayoutTool tool)
    {
        var showWidthOptions = tool != null && tool.Name != ERASER_NAME;
        _toolWidthOptionsPanel.SetActive(showWidthOptions);
        _noWidthOptionsPanel.SetActive(!showWidthOptions);

        if (tool != null && tool.AvailableWidths != null)
        {
            int activeWidthIndex = 0;
            for (int i = 0; i < tool.AvailableWidths.Count; i++)
            {
                var width = tool.AvailableWidths[i];

                // This is done so we don't get reinstantiate the toggles on each selection
                if (i >= _instantiatedToolWidthToggles.Count)
                {
                    var toggle = Instantiate(_toolWidthTogglePrefab, _toolWidthToggleParent);
                    toggle.Initialise(_toolManager);

                    _instantiatedToolWidthToggles.Add(toggle);
                }

                _instantiatedToolWidthToggles[i].gameObject.SetActive(true);
                _instantiatedToolWidthToggles[i].SetLinkedTool(tool, i, CONVERT_TO_MM_VALUE, "mm");
                _instantiatedToolWidthToggles[i].SetIsOnState(tool.ToolWidthType == LayoutTool.WidthType.Preset &&
                                                              i == tool.CurrentWidthIndex);

                // Ends equal to the width count, marking where the unused toggles begin.
                activeWidthIndex++;
            }

            // Disabled unusued Width Toggles
            for (int i = activeWidthIndex; i < _instantiatedToolWidthToggles.Count; i++)
            {
                _instantiatedToolWidthToggles[i].gameObject.SetActive(false);
                _instantiatedToolWidthToggles[i].SetIsOnState(false);
            }

            UpdateCurrentSelectedTool();
        }
    }

    private void UpdateCurrentSelectedTool()
    {
        // While a GuidesManager instance exists, the selection state of the buttons is left
        // untouched.
        if (GuidesManager.Instance != null)
        {
            return;
        }
        
        foreach (var selectButton in _toolSelectButtons)
        {
            selectButton.Value.SetButtonSelectedState(selectButton.Key == _toolManager.EquippedTool);
        }

        _noToolButton.SetButtonSelectedState(_toolManager.EquippedTool == null);
    }

    /// <summary>
    /// Only the toggle at widthIndex is turned on, so an index outside the pool turns them all off;
    /// the slider and text toggles are cleared without raising events.
    /// </summary>
    public void SetEnabledWidthToggle(int widthIndex)
    {
        int i = 0;
        foreach (var widthToggle in _instantiatedToolWidthToggles)
        {
            widthToggle.SetIsOnState(i == widthIndex);
            i++;
        }

        _widthSliderToggle.SetIsOnWithoutNotify(false);
        _widthTextToggle.SetIsOnWithoutNotify(false);
    }

    public void UpdateColorDisplay(Color newColor)
    {
        _colorPickerSwatch.color = newColor;
    }

    public void OnColorPickerButtonPressed()
    {
        // The picker is primed with the tool's colour before it is shown.
        _colorPicker.CurrentColor = _toolManager.ToolColor;
        SetInterfaceState(InterfaceState.ColorPicker);
    }

    public void OnBackToToolSelectButtonPressed()
    {
        SetInterfaceState(InterfaceState.ToolSelect);
    }

    private void SetInterfaceState(InterfaceState newInterfaceState)
    {
        _currentInterfaceState = newInterfaceState;

        _toolSelectionPanel.SetActive(_currentInterfaceState == InterfaceState.ToolSelect);
        _colourPickerPanel.SetActive(_currentInterfaceState == InterfaceState.ColorPicker);
    }

    private void DisablePresetWidthToggles()
    {
        foreach (var toggle in _instantiatedToolWidthToggles)
        {
            toggle.SetIsOnState(false);
        }
    }

    private void ParseInputWidthValue(string textValue)
    {
        // Example: "12.5" becomes a text width of 0.0125; text that fails to parse is ignored.
        if (float.TryParse(textValue, out var width))
        {
            _toolManager.SetCurrentToolCustomWidth(width / CONVERT_TO_MM_VALUE, LayoutTool.WidthType.Text);
        }
    }

    private void UpdateWidthSliderUI(float sliderValue, bool isOn)
    {
        // Shows the value with its unit, e.g. "5mm"; minus is disabled at the slider minimum and
        // plus at the maximum.
        _sliderWidthText.SetText(sliderValue + "mm");
        _widthSliderToggle.SetIsOnWithoutNotify(isOn);

        _sliderMinusButton.interactable = sliderValue > _widthSlider.minValue;
        _sliderPlusButton.interactable = sliderValue < _widthSlider.maxValue;
    }
}
