using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Two-handle slider for one rotation axis that passes handle positions to the constraints panel as
/// min and max limits, and can show a range that wraps past 360.
/// </summary>
public class TwoHandleSliderRotConstraints : TwoHandleSlider
{
    [Header("Two Handle Slider Rotational Constraints")]
    [SerializeField] private TransformConstraintsPanel _constraintsPanel;
    [SerializeField] private Image _leftSideImage;
    [SerializeField] private Image _middleImage;
    [SerializeField] private Image _rightSideImage;
    [SerializeField] private Color _onColor;
    [SerializeField] private Color _offColor;
    [SerializeField] private RotationAxis _axis;

    public enum RotationAxis
    {
        X, Y, Z
    }

    // Controls whether slider min & max have been swapped so that
    // the panel is displaying 359 - 340 over the full 0 - 360
    private bool _colorsInversed;

    /// <summary>
    /// Inverses the colours of the panel.
    /// </summary>
    public void InverseColors()
    {
        // Re-runs both handle slides so the swapped min and max are sent back to the panel
        // straight away.
        SetColorsInversed(!_colorsInversed);
        OnMinHandleSlide();
        OnMaxHandleSlide();
    }

    public void SetColorsInversed(bool inverse)
    {
        _colorsInversed = inverse;

        // When inversed the allowed range is the two outer sections, e.g. 340 to 20 lights 0 to 20
        // and 340 to 360.
        if (_colorsInversed)
        {
            _leftSideImage.color = _onColor;
            _middleImage.color = _offColor;
            _rightSideImage.color = _onColor;
            return;
        }

        _leftSideImage.color = _offColor;
        _middleImage.color = _onColor;
        _rightSideImage.color = _offColor;
    }

    /// <summary>
    /// Displays pair of values either way round. If values are reversed, 
    /// inverses the colours and sets left and right correctly
    /// </summary>
    /// <param name="minValue">Value to the left hand side</param>
    /// <param name="maxValue">Value to the right hand side</param>
    public void UpdateWithLimits(float minValue, float maxValue)
    {
        // Handles always stay in order on screen; a min larger than the max is shown as swapped
        // handles with inversed colours. For 340 and 20, the handles sit at 20 and 340.
        if (minValue > maxValue)
        {
            minSliderValue = maxValue;
            maxSliderValue = minValue;
        }
        else
        {
            minSliderValue = minValue;
            maxSliderValue = maxValue;
        }

        SetColorsInversed(minValue > maxValue);
    }

    /// <summary>
    /// Called when left handle slides.
    /// <br></br>
    /// Sets this panel to be in front of the other rotation panels
    /// <br></br>
    /// Calculates target value and updates handle labels
    /// <br></br>
    /// Adjusts other handle if necessary
    /// <br></br>
    /// Sets constraints depening on colours being inversed or not
    /// </summary>
    public void OnMinHandleSlide()
    {
        // Draws this handle's label above the other one where they overlap.
        _minValueLabelPanel.sortingOrder = 2;
        _maxValueLabelPanel.sortingOrder = 1;

        // The handle's 0 to 1 position is mapped onto the value range.
        _minValue = Mathf.Lerp(_valueRange.x, _valueRange.y, _sliderMin.value);

        switch (_axis)
        {
            case RotationAxis.X:
                // With inversed colours the left handle marks the end of the wrapped range, so it
                // sets the max limit.
                if (!_colorsInversed) _constraintsPanel.OnRotationLimitXMinSet(_minValue);
                else _constraintsPanel.OnRotationLimitXMaxSet(_minValue);
                break;

            case RotationAxis.Y:
                if (!_colorsInversed) _constraintsPanel.OnRotationLimitYMinSet(_minValue);
                else _constraintsPanel.OnRotationLimitYMaxSet(_minValue);
                break;

            case RotationAxis.Z:
                if (!_colorsInversed) _constraintsPanel.OnRotationLimitZMinSet(_minValue);
                else _constraintsPanel.OnRotationLimitZMaxSet(_minValue);
                break;
        }

        // Constraint limits on handle min & max to avoid overlap
        if (minSliderValue > maxSliderValue)
        {
            // Keeps the right handle 0.01 past the left so the handles never cross.
            maxSliderValue = minSliderValue + 0.01f;
        }

        UpdateBothLabels();
    }

    /// <summary>
    /// Same as left handle slide but for right handle instead.
    /// </summary>
    public void OnMaxHandleSlide()
    {
        _maxValueLabelPanel.sortingOrder = 2;
        _minValueLabelPanel.sortingOrder = 1;

        // The max slider runs the other way, so its value is flipped before mapping.
        _maxValue = Mathf.Lerp(_valueRange.x, _valueRange.y, 1 - _sliderMax.value);

        switch (_axis)
        {
            case RotationAxis.X:
                if (!_colorsInversed) _constraintsPanel.OnRotationLimitXMaxSet(_maxValue);
                else _constraintsPanel.OnRotationLimitXMinSet(_maxValue);
                break;

            case RotationAxis.Y:
                if (!_colorsInversed) _constraintsPanel.OnRotationLimitYMaxSet(_maxValue);
                else _constraintsPanel.OnRotationLimitYMinSet(_maxValue);
                break;

            case RotationAxis.Z:
                if (!_colorsInversed) _constraintsPanel.OnRotationLimitZMaxSet(_maxValue);
                else _constraintsPanel.OnRotationLimitZMinSet(_maxValue);
                break;
        }

        // Constraint limits on handle min & max to avoid overlap
        if (maxSliderValue < minSliderValue)
        {
            minSliderValue = maxSliderValue - 0.01f;
        }

        UpdateBothLabels();
    }

    private void OnDisable()
    {
        // Disabling this component also disables its child sliders and fades the group, which is
        // how the panel greys out a blocked axis.
        foreach (var slider in GetComponentsInChildren<Slider>())
        {
            slider.enabled = false;
        }
        // Requires a CanvasGroup on the same object, or this throws.
        GetComponent<CanvasGroup>().alpha = 0.3f;
    }

    private void OnEnable()
    {
        foreach (var slider in GetComponentsInChildren<Slider>())
        {
            slider.enabled = true;
        }
        GetComponent<CanvasGroup>().alpha = 1f;
    }
}
