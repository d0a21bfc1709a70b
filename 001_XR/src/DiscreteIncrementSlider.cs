using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

/// <summary>
/// DiscreteIncrementSlider enables you to use a slider element to represent a 
/// discrete set of increments. We do this by leveraging the Slider component and
/// adding a ratio and min value multiplier when converting to numeric value.
/// 
/// This class relies upon a Slider component being on the same GameObject.
/// The whole numbers, min and max values are automatically managed by this component.
/// 
/// When trying to access the value via the Value property, this conversion process is
/// applied automatically.
/// </summary>
[RequireComponent(typeof(Slider))]
public class DiscreteIncrementSlider : MonoBehaviour
{
    [SerializeField]
    private float _minValue;

    [SerializeField]
    private float _incrementSize = 0.25f;
    [SerializeField]
    private int _numberOfIncrements = 5;

    [SerializeField]
    private UnityEvent IncrementSliderValueChanged;

    private Slider _linkedSlider;

    private bool _hasInitialised;

    /// <summary>
    /// Converts the slider's step index back into a real value, initialising first so this works
    /// before Awake has run.
    /// </summary>
    public float Value
    {
        get
        {
            Initialise();

            return ConvertSliderValueToDiscreteValue(_linkedSlider.value);
        }
    }

    public float MinValue
    {
        get
        {
            return _minValue;
        }
        set
        {
            _minValue = value;

            EnsureSliderSettings();
        }
    }

    public float MaxValue
    {
        get
        {
            // For example, min 0, increment 0.25 and 5 increments gives a maximum of 1.25.
            return _minValue + (_numberOfIncrements * _incrementSize);
        }
    }

    public void SetDiscreteSliderValues(float minValue, float incrementSize, int numberOfIncrements)
    {
        _minValue = minValue;
        _incrementSize = incrementSize;
        _numberOfIncrements = numberOfIncrements;

        EnsureSliderSettings();
    }

    public void SetValueToNearestPossibleIncrement(float value, bool withNotify = true)
    {
        // Setters can be called before Awake, so the linked slider is fetched here on demand.
        Initialise();

        float sliderValue = ConvertDiscreteValueToSliderValue(value);

        if (withNotify)
        {
            _linkedSlider.value = sliderValue;
        }
        else
        {
            _linkedSlider.SetValueWithoutNotify(sliderValue);
        }
    }

    /// <summary>
    /// Runs once only. The flag is set before EnsureSliderSettings so that its own call back into
    /// Initialise returns without recursing.
    /// </summary>
    private void Initialise()
    {
        if(!_hasInitialised)
        {
            _linkedSlider = GetComponent<Slider>();
            _linkedSlider.onValueChanged.AddListener(OnSliderValueChanged);

            _hasInitialised = true;

            EnsureSliderSettings();
        }
    }

    /// <summary>
    /// Ensures that the Slider component has its whole numbers enabled, and its min and max values
    /// match the discrete values.
    /// </summary>
    private void EnsureSliderSettings()
    {
        // The slider runs in whole steps from 0 to _numberOfIncrements, and each step stands for
        // one increment above _minValue.
        Initialise();

        _linkedSlider.wholeNumbers = true;
        _linkedSlider.minValue = 0;
        _linkedSlider.maxValue = _numberOfIncrements;
    }

    private void OnSliderValueChanged(float value)
    {
        if (IncrementSliderValueChanged != null)
        {
            IncrementSliderValueChanged.Invoke();
        }
    }

    private float ConvertSliderValueToDiscreteValue(float sliderActualValue)
    {
        // For example, slider step 3 with min 1 and increment 0.25 gives 1.75.
        return _minValue + (sliderActualValue * _incrementSize);
    }

    private float ConvertDiscreteValueToSliderValue(float value)
    {
        value = Mathf.Clamp(value, MinValue, MaxValue);

        // Clamps to the range, subtracts min, then rounds to the nearest whole number of increments
        // to get a step index. For example, 0.6 with min 0 and increment 0.25 rounds to 0.5, which is step
        // 2.
        return Mathf.Round((value - MinValue) / _incrementSize);
    }

    void Awake()
    {
        Initialise();
    }
}
