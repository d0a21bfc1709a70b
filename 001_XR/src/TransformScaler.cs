/*
 * Scales a chosen transform by how far apart the two controllers are while both grips are held.
 * SetScalingModeOn stops any running monitor, sets the mode, starts MonitorScaling and puts a
 * scaling tooltip on both grips. SetScalingModeOff stops the monitor and restores the default
 * tooltips. Grip states arrive through GestureManager events subscribed in Start, and the
 * coroutine reads them each frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Solrelia.OpenXR;
using UnityEngine;

public class TransformScaler : MonoBehaviour
{
    [Header("Controller Tooltip Messages")]
    [SerializeField] private ControllerTooltipMessage _transformScaleTooltipMessage;

    public static TransformScaler Instance { get; private set; }
    public ScalingMode CurrentMode { get; private set; }
    public bool ScalingModeOn => CurrentMode != ScalingMode.Off;

    /// <summary>
    /// Recomputed on every read from the two controller handlers' current positions.
    /// </summary>
    private float _currentDistance => Vector3.Distance(GestureManager.Instance.SecondaryControllerGestureHandler.transform.position, GestureManager.Instance.PrimaryControllerGestureHandler.transform.position);

    private Coroutine _monitorScalingRoutine;
    private Vector3 _initialScale;
    private float _initialDistance;
    /// <summary>
    /// Drives the monitor loop and decides whether tooltips are restored, separately from
    /// CurrentMode.
    /// </summary>
    private bool _scalingModeOn;
    private bool _currentlyScaling;
    private bool _pointerGripDown;
    private bool _menuGripDown;

    public void SetScalingModeOn(ScalingMode mode, Transform transformToScale, Action onScaleEnd = null)
    {
        // An already running monitor is stopped first. A gesture in progress is dropped without
        // invoking its onScaleEnd.
        if(_scalingModeOn)
        {
            StopCoroutine(_monitorScalingRoutine);
            _currentlyScaling = false;
            CurrentMode = ScalingMode.Off;
        }

        // Off is routed through SetScalingModeOff. _scalingModeOn is still true at this point, so
        // the tooltips get restored.
        if (mode == ScalingMode.Off)
        {
            SetScalingModeOff();
            return;
        }

        CurrentMode = mode;
        _scalingModeOn = true;
        _monitorScalingRoutine = StartCoroutine(MonitorScaling(transformToScale, mode, onScaleEnd));

        ControllerTooltipsManager.Instance.SetControllerTooltipMessage(ControllerHandedness.Left, ControllerTooltipsManager.ControllerTooltipType.Grip,
         _transformScaleTooltipMessage, false);
        ControllerTooltipsManager.Instance.SetControllerTooltipMessage(ControllerHandedness.Right,  ControllerTooltipsManager.ControllerTooltipType.Grip,
        _transformScaleTooltipMessage, false);
    }


    public void SetScalingModeOff()
    {
        // Tooltips are restored only if a mode was on, so repeated calls are harmless. The monitor
        // coroutine is stopped here and any gesture in progress is dropped.
        if (_monitorScalingRoutine != null)
        {
            StopCoroutine(_monitorScalingRoutine);
            _monitorScalingRoutine = null;
        }
        _currentlyScaling = false;
        if (_scalingModeOn)
        {
            ControllerTooltipsManager.Instance.RestoreDefaultControllerTooltipMessage(ControllerHandedness.Left, ControllerTooltipsManager.ControllerTooltipType.Grip);
            ControllerTooltipsManager.Instance.RestoreDefaultControllerTooltipMessage(ControllerHandedness.Right,  ControllerTooltipsManager.ControllerTooltipType.Grip);
        }
        _scalingModeOn = false;
        CurrentMode = ScalingMode.Off;
    }

    /// <summary>
    /// Monitors if the scale is on, if so it runs the scaling process until it detects that they are no longer scaling. 
    /// </summary>
    /// <param name="transformToScale"> Transform selected to get scaled. aka the model</param>
    /// <param name="mode"> Scaling method for the object</param>
    /// <param name="onScaleEnd"> Action which runs when scaling ended</param>
    /// <returns></returns>
    private IEnumerator MonitorScaling(Transform transformToScale, ScalingMode mode, Action onScaleEnd = null)
    {
        do
        {
            // A gesture ends as soon as either grip is released, and onScaleEnd runs once for that
            // gesture.
            if ((_currentlyScaling && !_pointerGripDown) || (_currentlyScaling && !_menuGripDown))
            {
                _currentlyScaling = false;
                onScaleEnd?.Invoke();
            }

            // Pressing both grips starts a gesture. The current scale and controller distance
            // become the reference, so the ratio starts at 1 and the model does not jump.
            if (!_currentlyScaling && _pointerGripDown && _menuGripDown)
            {
                _initialScale = transformToScale.localScale;
                _initialDistance = _currentDistance;
                _currentlyScaling = true;
            }

            if (_currentlyScaling && _pointerGripDown && _menuGripDown)
            {
                ScaleModel(transformToScale, mode);
            }

            // The do-while runs the body at least once before checking _scalingModeOn.
            yield return null;
        } while (_scalingModeOn);
    }

    private void ScaleModel(Transform transformToScale, ScalingMode mode)
    {
        Vector3 newScale = default;

        // Example: a reference distance of 0.4 and a current distance of 0.6 give 1.5. Locked
        // turns (1,1,1) into (1.5,1.5,1.5), while ScaleY gives (1,1.5,1).
        var multi = _currentDistance / _initialDistance;

        switch (mode)
        {
            case ScalingMode.Locked:

                newScale = _initialScale * multi;
                break;
            case ScalingMode.ScaleX:
   
                newScale = new Vector3(_initialScale.x * multi, _initialScale.y, _initialScale.z);
                break;
            case ScalingMode.ScaleY:
     
                newScale = new Vector3(_initialScale.x, _initialScale.y * multi, _initialScale.z);
                break;
            case ScalingMode.ScaleZ:

                newScale = new Vector3(_initialScale.x, _initialScale.y, _initialScale.z * multi);
                break;
            case ScalingMode.Off:
                break;
        };

        transformToScale.localScale = newScale;
    }

    /// <summary>
    /// The grip handlers only record state; MonitorScaling reacts on its next frame.
    /// </summary>
    private void GestureManagerPointerGripUpdate(bool gripDown)
    {
        _pointerGripDown = gripDown;
    }

    private void GestureManagerSecondaryGripUpdate(bool gripDown)
    {
        _menuGripDown = gripDown;
    }

    void Awake()
    {
        // SINGLETON PATTERN
        Instance = this;
    }

    /// <summary>
    /// Starts in Off. _scalingModeOn is still false here, so no tooltips are restored. The
    /// subscriptions made here are removed in OnDestroy.
    /// </summary>
    private void Start()
    {
        SetScalingModeOff();
        GestureManager.Instance.PrimaryControllerGestureHandler.GripStateChanged += GestureManagerPointerGripUpdate;
        GestureManager.Instance.SecondaryControllerGestureHandler.GripStateChanged += GestureManagerSecondaryGripUpdate;
    }

    private void OnDestroy()
    {
        GestureManager.Instance.PrimaryControllerGestureHandler.GripStateChanged -= GestureManagerPointerGripUpdate;
        GestureManager.Instance.SecondaryControllerGestureHandler.GripStateChanged -= GestureManagerSecondaryGripUpdate;
    }

    /// <summary>
    /// Locked scales all axes uniformly; ScaleX, ScaleY and ScaleZ scale a single axis from the
    /// reference scale.
    /// </summary>
    public enum ScalingMode
    {
        Off,
        Locked,
        ScaleX,
        ScaleY,
        ScaleZ
    }
}
