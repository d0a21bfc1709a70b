/*
 * A UI panel that edits the TransformConstraints of one active IConstrainable. Toggle, button and
 * slider events forward each change to TransformConstraintHandler together with the active object.
 * The panel then reads the constraints back and rewrites its toggles with SetIsOnWithoutNotify, so
 * the refresh does not fire the listeners again. Per axis, the range slider and its flip and
 * refresh buttons are usable only when that axis is not rotation-locked and neither other axis is
 * limited, which mirrors the single-limited-axis rule in TransformConstraints.
 * UpdateActiveConstrainableObject must be called with a non-null object before anything that reads
 * _activeConstraints.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class TransformConstraintsPanel : MonoBehaviour
{
    // Constraints Handler
    [Header("Transform Constraints Handler")]
    [SerializeField] private TransformConstraintHandler _handler;

    // Manipulation Locks
    [Header("Manipulation Lock Toggles")]
    [SerializeField] protected Toggle _lockManipulationInXToggle;
    [SerializeField] protected Toggle _lockManipulationInYToggle;
    [SerializeField] protected Toggle _lockManipulationInZToggle;

    // Pivot
    [Header("Pivot Button")]
    [SerializeField] Button _pivotToggle;
    [SerializeField] TextMeshProUGUI _pivotToggleText;

    // Rotational Locks
    [Header("Rotational Lock Toggles")]
    [SerializeField] Toggle _lockRotationInXToggle;
    [SerializeField] Toggle _lockRotationInYToggle;
    [SerializeField] Toggle _lockRotationInZToggle;

    [Header("Rotational Limit Sliders")]
    [SerializeField] TwoHandleSliderRotConstraints _xLimitSlider;
    [SerializeField] TwoHandleSliderRotConstraints _yLimitSlider;
    [SerializeField] TwoHandleSliderRotConstraints _zLimitSlider;

    //Flip Buttons
    [Header("Other Rotational Limit Buttons")]
    [SerializeField] ButtonBehaviour _flipXLimitsButton;
    [SerializeField] ButtonBehaviour _flipYLimitsButton;
    [SerializeField] ButtonBehaviour _flipZLimitsButton;
    //Refresh Buttons
    [SerializeField] ButtonBehaviour _refreshXLimitsButton;
    [SerializeField] ButtonBehaviour _refreshYLimitsButton;
    [SerializeField] ButtonBehaviour _refreshZLimitsButton;

    // Constrained Object
    protected IConstrainable _activeObject;
    /// <summary>
    /// Read through _activeObject on every access, so it always reflects the current object and
    /// throws if _activeObject is null.
    /// </summary>
    private TransformConstraints _activeConstraints => _activeObject.Constraints;

    /// <summary>
    /// The object is stored first because both refresh methods read its constraints. A null obj
    /// fails in UpdateTogglesAndFieldswithCorrectValues on its first line.
    /// </summary>
    public virtual void UpdateActiveConstrainableObject(IConstrainable obj)
    {
        _activeObject = obj;
        UpdateTogglesAndFieldswithCorrectValues();
        UpdateSliders();
    }

    #region Move Change Listeners
    /// <summary>
    /// Move locks are forwarded without a UI read-back, and there is no null check.
    /// </summary>
    public virtual void OnLockManipulationInXToggled(bool isOn)
    {
        _handler.ConstrainMX(_activeObject, isOn);
    }

    public virtual void OnLockManipulationInYToggled(bool isOn)
    {
        _handler.ConstrainMY(_activeObject, isOn);
    }

    public virtual void OnLockManipulationInZToggled(bool isOn)
    {
        _handler.ConstrainMZ(_activeObject, isOn);
    }
    #endregion

    #region Rotation Change Listeners
    /// <summary>
    /// After the handler applies the lock, the toggles are re-read and SetLimitButtonsEnabled runs
    /// again, so a locked axis disables its own slider and buttons straight away. Visuals are
    /// cleared last.
    /// </summary>
    public virtual void OnLockRotationInXToggled(bool isOn)
    {
        _handler.ConstrainRX(_activeObject, isOn);
        UpdateTogglesAndFieldswithCorrectValues();
        _handler.ClearVisuals();
    }

    public virtual void OnLockRotationInYToggled(bool isOn)
    {
        _handler.ConstrainRY(_activeObject, isOn);
        UpdateTogglesAndFieldswithCorrectValues();
        _handler.ClearVisuals();
    }

    public virtual void OnLockRotationInZToggled(bool isOn)
    {
        _handler.ConstrainRZ(_activeObject, isOn);
        UpdateTogglesAndFieldswithCorrectValues();
        _handler.ClearVisuals();
    }

    /// <summary>
    /// Writes the default 0..360 range through the handler and then redraws the sliders from the
    /// stored limits. Unlike the slider handlers, it passes no ChangeGlobalVis argument.
    /// </summary>
    public virtual void OnRefreshXLimitsPressed()
    {
        _handler.SetRxMin(_activeObject, 0);
        _handler.SetRxMax(_activeObject, 360);
        UpdateSliders();
        _handler.ClearVisuals();
    }

    public virtual void OnRefreshYLimitsPressed()
    {
        _handler.SetRyMin(_activeObject, 0);
        _handler.SetRyMax(_activeObject, 360);
        UpdateSliders();
        _handler.ClearVisuals();
    }

    public virtual void OnRefreshZLimitsPressed()
    {
        _handler.SetRzMin(_activeObject, 0);
        _handler.SetRzMax(_activeObject, 360);
        UpdateSliders();
        _handler.ClearVisuals();
    }

    /// <summary>
    /// Slider values are clamped before use, so -5 becomes 0 and 370 becomes 360. Only toggles and
    /// button states are refreshed, because the slider that called this already shows the value.
    /// Making X limited here disables the Y and Z controls and resets their sliders to show 0..360.
    /// </summary>
    public virtual void OnRotationLimitXMinSet(float value)
    {
        if (_activeObject != null)
        {
            value = Mathf.Clamp(value, 0, 360);
            _handler.SetRxMin(_activeObject, value, ChangeGlobalVis: true);
            UpdateTogglesAndFieldswithCorrectValues();
        }
    }

    public virtual void OnRotationLimitXMaxSet(float value)
    {
        if (_activeObject != null)
        {
            value = Mathf.Clamp(value, 0, 360);
            _handler.SetRxMax(_activeObject, value, ChangeGlobalVis: true);
            UpdateTogglesAndFieldswithCorrectValues();
        }
    }

    public virtual void OnRotationLimitYMinSet(float value)
    {
        if (_activeObject != null)
        {
            value = Mathf.Clamp(value, 0, 360);
            _handler.SetRyMin(_activeObject, value, ChangeGlobalVis: true);
            UpdateTogglesAndFieldswithCorrectValues();
        }
    }

    public virtual void OnRotationLimitYMaxSet(float value)
    {
        if (_activeObject != null)
        {
            value = Mathf.Clamp(value, 0, 360);
            _handler.SetRyMax(_activeObject, value, ChangeGlobalVis: true);
            UpdateTogglesAndFieldswithCorrectValues();
        }
    }

    public virtual void OnRotationLimitZMinSet(float value)
    {
        if (_activeObject != null)
        {
            value = Mathf.Clamp(value, 0, 360);
            _handler.SetRzMin(_activeObject, value, ChangeGlobalVis: true);
            UpdateTogglesAndFieldswithCorrectValues();
        }
    }

    public virtual void OnRotationLimitZMaxSet(float value)
    {
        if (_activeObject != null)
        {
            value = Mathf.Clamp(value, 0, 360);
            _handler.SetRzMax(_activeObject, value, ChangeGlobalVis: true);
            UpdateTogglesAndFieldswithCorrectValues();
        }
    }

    /// <summary>
    /// The label shows whatever text SwapPivot returns for the new pivot.
    /// </summary>
    public void OnPivotButtonPressed()
    {
        if (_activeObject != null)
        {
            _pivotToggleText.text = _handler.SwapPivot(_activeObject);
        }
    }

    /// <summary>
    /// Acts only on true, so a call with false leaves the pivot unchanged.
    /// </summary>
    public virtual void SetRotationPivotToCentre(bool isOn)
    {
        if (_activeObject != null && isOn)
        {
            _handler.SetRotationPivot(_activeObject, TransformConstraintHandler.PivotType.Centre);
        }
    }

    public virtual void SetRotationPivotToPivot(bool isOn)
    {
        if (_activeObject != null && isOn)
        {
            _handler.SetRotationPivot(_activeObject, TransformConstraintHandler.PivotType.Pivot);
        }
    }

    /// <summary>
    /// Unlike the limit handlers, the visualise handlers do not check _activeObject for null.
    /// </summary>
    public void OnVisualiseRotationInXPressed()
    {
        _handler.VisualiseXLimits(_activeObject);
    }
    public void OnVisualiseRotationInYPressed()
    {
        _handler.VisualiseYLimits(_activeObject);
    }
    public void OnVisualiseRotationInZPressed()
    {
        _handler.VisualiseZLimits(_activeObject);
    }
    #endregion

    /// <summary>
    /// SetIsOnWithoutNotify is used so that writing the toggles does not call On*Toggled, which
    /// would send the same value back to the handler. Sliders are not touched here.
    /// </summary>
    protected void UpdateTogglesAndFieldswithCorrectValues()
    {
        _lockManipulationInXToggle.SetIsOnWithoutNotify(_activeConstraints.LockManipulationInX);
        _lockManipulationInYToggle.SetIsOnWithoutNotify(_activeConstraints.LockManipulationInY);
        _lockManipulationInZToggle.SetIsOnWithoutNotify(_activeConstraints.LockManipulationInZ);

        _lockRotationInXToggle.SetIsOnWithoutNotify(_activeConstraints.LockRotationInX);
        _lockRotationInYToggle.SetIsOnWithoutNotify(_activeConstraints.LockRotationInY);
        _lockRotationInZToggle.SetIsOnWithoutNotify(_activeConstraints.LockRotationInZ);

        SetLimitButtonsEnabled();
    }

    /// <summary>
    /// UpdateWithLimits swaps a pair whose minimum is above its maximum and switches the slider to
    /// inverted colours, so a stored range such as 340..20 displays correctly.
    /// </summary>
    protected void UpdateSliders()
    {
        _xLimitSlider.UpdateWithLimits(_activeConstraints.LocalMinXRotation, _activeConstraints.LocalMaxXRotation);
        _yLimitSlider.UpdateWithLimits(_activeConstraints.LocalMinYRotation, _activeConstraints.LocalMaxYRotation);
        _zLimitSlider.UpdateWithLimits(_activeConstraints.LocalMinZRotation, _activeConstraints.LocalMaxZRotation);

        SetLimitButtonsEnabled();
    }

    /// <summary>
    /// Resets the UI without reading any constraints. With no active object, SetLimitButtonsEnabled
    /// returns at once and the controls keep their earlier enabled state.
    /// </summary>
    protected void SetPanelToDefaults()
    {
        _lockManipulationInXToggle.SetIsOnWithoutNotify(false);
        _lockManipulationInYToggle.SetIsOnWithoutNotify(false);
        _lockManipulationInZToggle.SetIsOnWithoutNotify(false);

        _lockRotationInXToggle.SetIsOnWithoutNotify(false);
        _lockRotationInYToggle.SetIsOnWithoutNotify(false);
        _lockRotationInZToggle.SetIsOnWithoutNotify(false);

        SetLimitButtonsEnabled();

        _xLimitSlider.UpdateWithLimits(0, 360);
        _yLimitSlider.UpdateWithLimits(0, 360);
        _zLimitSlider.UpdateWithLimits(0, 360);
    }

    private void SetLimitButtonsEnabled()
    {
        // This guard keeps SetPanelToDefaults usable when there is no active object.
        if (_activeObject == null) return;
        // For example, with Y limited to 20..200, xEnable and zEnable are false, and yEnable stays
        // true unless Y rotation is locked.
        bool xEnable = !_activeConstraints.LockRotationInX && !_activeConstraints.LimitRotationInY && !_activeConstraints.LimitRotationInZ;
        bool yEnable = !_activeConstraints.LockRotationInY && !_activeConstraints.LimitRotationInX && !_activeConstraints.LimitRotationInZ;
        bool zEnable = !_activeConstraints.LockRotationInZ && !_activeConstraints.LimitRotationInX && !_activeConstraints.LimitRotationInY;

        SetLimitButtonEnabled(TransformConstraintHandler.Axis.X, xEnable);
        SetLimitButtonEnabled(TransformConstraintHandler.Axis.Y, yEnable);
        SetLimitButtonEnabled(TransformConstraintHandler.Axis.Z, zEnable);
    }

    private void SetLimitButtonEnabled(TransformConstraintHandler.Axis axis, bool enabled)
    {
        switch (axis)
        {
            case TransformConstraintHandler.Axis.X:
                _xLimitSlider.enabled = enabled;
                _refreshXLimitsButton.interactable = enabled;
                _flipXLimitsButton.interactable = enabled;
                break;
            case TransformConstraintHandler.Axis.Y:
                _yLimitSlider.enabled = enabled;
                _refreshYLimitsButton.interactable = enabled;
                _flipYLimitsButton.interactable = enabled;
                break;
            case TransformConstraintHandler.Axis.Z:
                _zLimitSlider.enabled = enabled;
                _refreshZLimitsButton.interactable = enabled;
                _flipZLimitsButton.interactable = enabled;
                break;
        }

        // A disabled axis is also redrawn as the full non-inverted 0..360 range, because the
        // constraints setters reset that axis's range.
        if (enabled == false)
        {
            GetSliderForAxis(axis).UpdateWithLimits(0, 360);
        }
    }

    private TwoHandleSliderRotConstraints GetSliderForAxis(TransformConstraintHandler.Axis axis)
    {
        switch (axis)
        {
            case TransformConstraintHandler.Axis.X:
                return _xLimitSlider;
            case TransformConstraintHandler.Axis.Y:
                return _yLimitSlider;
            case TransformConstraintHandler.Axis.Z:
                return _zLimitSlider;
        }

        // Reached only for an Axis value that no case above matches; the X slider is returned as a
        // fallback.
        return _xLimitSlider;
    }
}
