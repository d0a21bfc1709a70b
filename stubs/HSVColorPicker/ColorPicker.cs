// Stand-in for the HSV colour picker asset (global namespace: ColorPicker, ColorChangedEvent, HSVChangedEvent;
// the project holds its ColorValues enum, which nothing here needs): the picker keeps its colour both as RGB and as HSV, converts between them when either is
// assigned, raises onValueChanged (the colour) and onHSVChanged (hue, saturation, value) on each change, and
// tells whether the colour differs from the one last assigned as initial.
using System;
using UnityEngine;
using UnityEngine.Events;

[Serializable]
public class ColorChangedEvent : UnityEvent<Color> { }

[Serializable]
public class HSVChangedEvent : UnityEvent<float, float, float> { }

public class ColorPicker : MonoBehaviour
{
    [SerializeField] Color _color = Color.white;
    float _hue;
    float _saturation;
    float _brightness;
    Color _initialColor = Color.white;

    public ColorChangedEvent onValueChanged = new ColorChangedEvent();
    public HSVChangedEvent onHSVChanged = new HSVChangedEvent();

    void Awake()
    {
        Color.RGBToHSV(_color, out _hue, out _saturation, out _brightness);
        _initialColor = _color;
    }

    void Start() => SendChangedEvent();

    /// <summary>The colour (RGBA); setting it updates the HSV values and raises the events when it changes.</summary>
    public Color CurrentColor
    {
        get => _color;
        set
        {
            if (_color == value) return;
            _color = value;
            RGBChanged();
            SendChangedEvent();
        }
    }

    /// <summary>Whether the colour differs from the one last assigned as the initial colour.</summary>
    public bool ColorChanged => _color != _initialColor;

    void RGBChanged() => Color.RGBToHSV(_color, out _hue, out _saturation, out _brightness);

    void SendChangedEvent()
    {
        onValueChanged.Invoke(CurrentColor);
        onHSVChanged.Invoke(_hue, _saturation, _brightness);
    }

    public void AssignColor(Color color) => AssignColor(color, false);

    /// <summary>Sets the colour and raises the events; an initial colour is the one ColorChanged compares with.</summary>
    public void AssignColor(Color color, bool initialColor)
    {
        if (initialColor) _initialColor = color;
        _color = color;
        RGBChanged();
        SendChangedEvent();
    }

    /// <summary>Brings the saturation/value box to the current colour: sends the HSV values to the parts that show them.</summary>
    public void UpdateBoxSlider() => onHSVChanged.Invoke(_hue, _saturation, _brightness);
}
