/*
 * Drives a range selector from two normalized Sliders. The min slider's value maps directly into
 * _valueRange, while the max slider runs the other way, so 1 minus its value gives the upper
 * bound. Sliding either handle clamps the other so the bounds cannot cross; OnSlide then
 * recomputes both values, refreshes the labels and the middle region, and raises
 * SliderValuesChanged. The minSliderValue and maxSliderValue setters move the sliders from outside
 * without raising the event.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class TwoHandleSlider : MonoBehaviour
{
    /// <summary>
    /// Allows external classes to subscribe to listen for when the
    /// slider values change.
    /// Passes min and max respectively to subscriber
    /// </summary>
    public event Action<float, float> SliderValuesChanged;

    [SerializeField]
    protected Vector2 _valueRange = new Vector2(0f, 100000000);

    #region Standard Method Overrides

    public void Start()
    {
        // Recomputes both values from the slider positions, replacing the serialized ones, and
        // raises the event once at start.
        _minValueLabelPanel.sortingOrder = 2;
        _maxValueLabelPanel.sortingOrder = 1;

        OnSlide();
    }

    #endregion //Standard Method Overrides

    #region Event Handler Methods

    public void OnMinHandleSlide()
    {
        // The dragged handle's label canvas is sorted above the other, so overlapping labels show
        // the dragged one on top.
        _minValueLabelPanel.sortingOrder = 2;
        _maxValueLabelPanel.sortingOrder = 1;

        // Example: a min slider at 0.7 limits the max slider to 0.3, so the upper bound stays at
        // or above 70% of the range.
        _sliderMax.SetValueWithoutNotify(Mathf.Clamp(_sliderMax.value, 0f, 1f - _sliderMin.value));

        OnSlide();
    }

    public void OnMaxHandleSlide()
    {
        _maxValueLabelPanel.sortingOrder = 2;
        _minValueLabelPanel.sortingOrder = 1;

        _sliderMin.SetValueWithoutNotify(Mathf.Clamp(_sliderMin.value, _sliderMin.minValue, 1f - _sliderMax.value));

        OnSlide();
    }

    private void OnSlide()
    {
        // Mathf.Lerp clamps its factor, so slider values outside 0 to 1 still give bounds inside
        // the range.
        _minValue = Mathf.Lerp(_valueRange.x, _valueRange.y, _sliderMin.value);
        _maxValue = Mathf.Lerp(_valueRange.x, _valueRange.y, 1 - _sliderMax.value);

        UpdateBothLabels();

        SliderValuesChanged?.Invoke(_minValue, _maxValue);
    }

    #endregion //Event Handler Methods

    #region Label Management

    /// <summary>
    /// Used to determine if we want to format the float values into whole numbers
    /// </summary>
    [SerializeField]
    protected bool _castValuesToInt = true;

    [Header("Value Labels")]
    [SerializeField]
    protected TextMeshProUGUI _minValueLabel;
    [SerializeField]
    protected Canvas _minValueLabelPanel;

    [SerializeField]
    protected TextMeshProUGUI _maxValueLabel;
    [SerializeField]
    protected Canvas _maxValueLabelPanel;

    [SerializeField]
    protected string _minLabelFormatString = "{0:N0}MB";

    [SerializeField]
    protected string _maxLabelFormatString = "{0:N0}MB";

    [Header("Region Labels")]

    [SerializeField]
    private TextMeshProUGUI _midRegionLabel;
    [SerializeField]
    private RectTransform _midRegionLabelRect;
    [SerializeField]
    private RectTransform _sliderMaxBackground;

    /// <summary>
    /// Update the labels for the sliders respectively
    /// </summary>
    protected void UpdateBothLabels()
    {
        UpdateMinLabel();
        UpdateMaxLabel();
    }

    protected void UpdateMinLabel()
    {
        if (_minValueLabel != null)
        {
            // With casting on, the value is truncated, so 99.9 shows as 99, formatted with the
            // current culture.
            _minValueLabel.text = string.Format(_minLabelFormatString, (_castValuesToInt ? (int)_minValue : _minValue));
        }

        UpdateMidRegionLabel();
    }

    protected void UpdateMaxLabel()
    {
        if (_maxValueLabel != null)
        {
            _maxValueLabel.text = string.Format(_maxLabelFormatString, (_castValuesToInt ? (int)_maxValue : _maxValue));
        }

        UpdateMidRegionLabel();
    }

    private void UpdateMidRegionLabel()
    {
        // this is total width of slider in pixels
        float totalPixelWidth = _midRegionLabelRect.rect.width;

        // get the pixel widths of each region we are managing
        float lower = totalPixelWidth * ((_minValue - _valueRange.x) / (_valueRange.y - _valueRange.x));
        // Example: width 200, range 0 to 100, min 20 and max 70 give lower 40, higher 60 and
        // middle 100.
        float higher = totalPixelWidth - (totalPixelWidth * ((_maxValue - _valueRange.x) / (_valueRange.y - _valueRange.x)));
        float middle = totalPixelWidth - (lower + higher);

        // update _midRegionLabel size and location

        _midRegionLabel.rectTransform.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, lower, middle);
        // The max background covers the upper region plus half the middle, 110 in that example.
        _sliderMaxBackground.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Right, 0f, higher + (middle / 2));
    }

    #endregion //Label Management

    #region Slider Value Management

    public float minSliderValue
    {
        get
        {
            return _minValue;
        }
        set
        {
            _minValue = value;
            // Converts the value back to a normalized position without clamping or raising
            // SliderValuesChanged; e.g. range 0 to 100 and a value of 25 gives 0.25.
            _sliderMin.SetValueWithoutNotify((_minValue - _valueRange.x) / (_valueRange.y - _valueRange.x));
            UpdateMinLabel();
        }
    }

    public float maxSliderValue
    {
        get
        {
            return _maxValue;
        }
        set
        {
            _maxValue = value;
            // Uses the inverted mapping: range 0 to 100 and a value of 80 put the max slider at
            // 0.2.
            _sliderMax.SetValueWithoutNotify(1f - ((_maxValue - _valueRange.x) / (_valueRange.y - _valueRange.x)));
            UpdateMaxLabel();
        }
    }
    #endregion //Slider Value Management

    #region Slider References

    [SerializeField]
    protected Slider _sliderMin;
    [SerializeField]
    protected Slider _sliderMax;

    [SerializeField]
    protected float _minValue;
    [SerializeField]
    protected float _maxValue;

    #endregion //Slider References
}
