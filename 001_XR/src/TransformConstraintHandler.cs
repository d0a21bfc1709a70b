using System.Collections.Generic;
using Solrelia.ModelManipulation;
using XR.ProductionLayout;
using UnityEngine;

/// <summary>
/// Applies the constraint panel's changes to the active constrainable object's TransformConstraints,
/// clamps rotations to the per-axis limits and draws the allowed range of one axis as an arc.
/// </summary>
public class TransformConstraintHandler : MonoBehaviour
{
    public enum Axis
    {
        X,
        Y,
        Z
    }

    public enum PivotType
    {
        Centre,
        Pivot
    }

    [Header("Manipulation Box")]
    [SerializeField] private ManipulationHandler _manipulationHandler;

    [Header("Limit Visuals")]
    [SerializeField] private LineRenderer _limitVisual;
    [SerializeField] private float _limitVisualRadius = 0.25f;
    [SerializeField] private int _limitVisualSegments = 36;
    [SerializeField] private Color _limitVisualColor = Color.yellow;

    private const string CENTRE_PIVOT_TEXT = "Centre";
    private const string OBJECT_PIVOT_TEXT = "Pivot";

    #region Clamping

    /// <summary>
    /// Clamps an angle in degrees to the range min..max. The range may run past 360 (a global limit
    /// is the starting angle plus the local limit) or be given reversed (340 to 20 allows 340 through
    /// 360 to 20). A range of 360 or more leaves the angle as it is. An angle outside the range goes
    /// to the nearer end, measured round the circle.
    /// </summary>
    public static float GetClampedValue(float value, float min, float max)
    {
        if (max < min)
        {
            max += 360f;
        }

        if (max - min >= 360f)
        {
            return value;
        }

        float shifted = min + Mathf.Repeat(value - min, 360f);
        if (shifted <= max)
        {
            return shifted;
        }

        float pastMax = shifted - max;
        float beforeMin = min + 360f - shifted;
        return pastMax <= beforeMin ? max : min;
    }

    /// <summary>
    /// Clamps each axis of a rotation separately, treating each axis component as the tangent of its
    /// own half angle (exact for a rotation about one axis, approximate for combined rotations).
    /// </summary>
    public static Quaternion ClampRotation(Quaternion q, float minX = 0, float maxX = 360, float minY = 0,
        float maxY = 360, float minZ = 0, float maxZ = 360)
    {
        if (Mathf.Approximately(q.w, 0f))
        {
            // A half turn has no per-axis half angle to clamp.
            return q;
        }

        q.x /= q.w;
        q.y /= q.w;
        q.z /= q.w;
        q.w = 1.0f;

        float angleX = 2.0f * Mathf.Rad2Deg * Mathf.Atan(q.x);
        angleX = GetClampedValue(angleX, minX, maxX);
        q.x = Mathf.Tan(0.5f * Mathf.Deg2Rad * angleX);

        float angleY = 2.0f * Mathf.Rad2Deg * Mathf.Atan(q.y);
        angleY = GetClampedValue(angleY, minY, maxY);
        q.y = Mathf.Tan(0.5f * Mathf.Deg2Rad * angleY);

        float angleZ = 2.0f * Mathf.Rad2Deg * Mathf.Atan(q.z);
        angleZ = GetClampedValue(angleZ, minZ, maxZ);
        q.z = Mathf.Tan(0.5f * Mathf.Deg2Rad * angleZ);

        return q.normalized;
    }

    #endregion Clamping

    #region Move Constraints

    public void ConstrainMX(IConstrainable obj, bool isLocked)
    {
        if (obj == null) return;
        obj.Constraints.ConstrainXAxisManipulation(isLocked);
        NotifyConstraintChange(obj);
    }

    public void ConstrainMY(IConstrainable obj, bool isLocked)
    {
        if (obj == null) return;
        obj.Constraints.ConstrainYAxisManipulation(isLocked);
        NotifyConstraintChange(obj);
    }

    public void ConstrainMZ(IConstrainable obj, bool isLocked)
    {
        if (obj == null) return;
        obj.Constraints.ConstrainZAxisManipulation(isLocked);
        NotifyConstraintChange(obj);
    }

    #endregion Move Constraints

    #region Rotation Constraints

    public void ConstrainRX(IConstrainable obj, bool isLocked)
    {
        if (obj == null) return;
        obj.Constraints.ConstrainXAxisRotation(isLocked);
        NotifyConstraintChange(obj);
    }

    public void ConstrainRY(IConstrainable obj, bool isLocked)
    {
        if (obj == null) return;
        obj.Constraints.ConstrainYAxisRotation(isLocked);
        NotifyConstraintChange(obj);
    }

    public void ConstrainRZ(IConstrainable obj, bool isLocked)
    {
        if (obj == null) return;
        obj.Constraints.ConstrainZAxisRotation(isLocked);
        NotifyConstraintChange(obj);
    }

    public void SetRxMin(IConstrainable obj, float value, bool ChangeGlobalVis = false)
    {
        if (obj == null) return;
        obj.Constraints.SetXAxisMinLimit(value);
        AfterLimitChange(obj, Axis.X, ChangeGlobalVis);
    }

    public void SetRxMax(IConstrainable obj, float value, bool ChangeGlobalVis = false)
    {
        if (obj == null) return;
        obj.Constraints.SetXAxisMaxLimit(value);
        AfterLimitChange(obj, Axis.X, ChangeGlobalVis);
    }

    public void SetRyMin(IConstrainable obj, float value, bool ChangeGlobalVis = false)
    {
        if (obj == null) return;
        obj.Constraints.SetYAxisMinLimit(value);
        AfterLimitChange(obj, Axis.Y, ChangeGlobalVis);
    }

    public void SetRyMax(IConstrainable obj, float value, bool ChangeGlobalVis = false)
    {
        if (obj == null) return;
        obj.Constraints.SetYAxisMaxLimit(value);
        AfterLimitChange(obj, Axis.Y, ChangeGlobalVis);
    }

    public void SetRzMin(IConstrainable obj, float value, bool ChangeGlobalVis = false)
    {
        if (obj == null) return;
        obj.Constraints.SetZAxisMinLimit(value);
        AfterLimitChange(obj, Axis.Z, ChangeGlobalVis);
    }

    public void SetRzMax(IConstrainable obj, float value, bool ChangeGlobalVis = false)
    {
        if (obj == null) return;
        obj.Constraints.SetZAxisMaxLimit(value);
        AfterLimitChange(obj, Axis.Z, ChangeGlobalVis);
    }

    /// <summary>
    /// Switches between the centre and the object's own pivot and returns the label of the pivot now
    /// in use.
    /// </summary>
    public string SwapPivot(IConstrainable obj)
    {
        if (obj == null) return CENTRE_PIVOT_TEXT;
        var next = obj.Constraints.PivotType == PivotType.Centre ? PivotType.Pivot : PivotType.Centre;
        SetRotationPivot(obj, next);
        return next == PivotType.Centre ? CENTRE_PIVOT_TEXT : OBJECT_PIVOT_TEXT;
    }

    public void SetRotationPivot(IConstrainable obj, PivotType type)
    {
        if (obj == null) return;
        obj.Constraints.SetPivotType(type);
        NotifyConstraintChange(obj);
    }

    #endregion Rotation Constraints

    #region Visuals

    public void VisualiseXLimits(IConstrainable obj)
    {
        if (obj == null) return;
        DrawLimits(obj, Axis.X);
    }

    public void VisualiseYLimits(IConstrainable obj)
    {
        if (obj == null) return;
        DrawLimits(obj, Axis.Y);
    }

    public void VisualiseZLimits(IConstrainable obj)
    {
        if (obj == null) return;
        DrawLimits(obj, Axis.Z);
    }

    public void ClearVisuals()
    {
        if (_limitVisual != null)
        {
            _limitVisual.positionCount = 0;
            _limitVisual.enabled = false;
        }
    }

    /// <summary>
    /// Draws the allowed range of one axis as an arc round the object, starting from its original
    /// rotation: a line from the centre to the min end, the arc, and back from the max end.
    /// </summary>
    private void DrawLimits(IConstrainable obj, Axis axis)
    {
        var constraints = obj.Constraints;
        float min, max;
        Vector3 localAxis, reference;
        switch (axis)
        {
            case Axis.X:
                min = constraints.LocalMinXRotation;
                max = constraints.LocalMaxXRotation;
                localAxis = Vector3.right;
                reference = Vector3.forward;
                break;
            case Axis.Y:
                min = constraints.LocalMinYRotation;
                max = constraints.LocalMaxYRotation;
                localAxis = Vector3.up;
                reference = Vector3.forward;
                break;
            default:
                min = constraints.LocalMinZRotation;
                max = constraints.LocalMaxZRotation;
                localAxis = Vector3.forward;
                reference = Vector3.up;
                break;
        }

        if (max < min)
        {
            max += 360f;
        }

        var line = GetLimitVisual();
        Vector3 centre = obj.Transform.position;
        Quaternion origin = constraints.OriginalRotation;
        int segments = Mathf.Max(1, _limitVisualSegments);

        var points = new List<Vector3> { centre };
        for (int i = 0; i <= segments; i++)
        {
            float angle = Mathf.Lerp(min, max, (float)i / segments);
            Vector3 direction = origin * (Quaternion.AngleAxis(angle, localAxis) * reference);
            points.Add(centre + direction * _limitVisualRadius);
        }
        points.Add(centre);

        line.useWorldSpace = true;
        line.positionCount = points.Count;
        line.SetPositions(points.ToArray());
        line.startColor = _limitVisualColor;
        line.endColor = _limitVisualColor;
        line.enabled = true;
    }

    private LineRenderer GetLimitVisual()
    {
        if (_limitVisual == null)
        {
            var visual = new GameObject("Rotation Limit Visual");
            visual.transform.SetParent(transform, false);
            _limitVisual = visual.AddComponent<LineRenderer>();
            _limitVisual.startWidth = 0.005f;
            _limitVisual.endWidth = 0.005f;
        }

        return _limitVisual;
    }

    #endregion Visuals

    private void AfterLimitChange(IConstrainable obj, Axis axis, bool changeGlobalVisual)
    {
        NotifyConstraintChange(obj);
        if (changeGlobalVisual)
        {
            DrawLimits(obj, axis);
        }
    }

    /// <summary>
    /// Passes the changed constraints to the manipulation box when it is working on this object, so
    /// its handles reflect them straight away.
    /// </summary>
    private void NotifyConstraintChange(IConstrainable obj)
    {
        if (_manipulationHandler != null && obj is IManipulatable manipulatable && _manipulationHandler.DetermineActiveObject(manipulatable))
        {
            _manipulationHandler.OnConstraintChange(obj.Constraints);
        }
    }

    private void OnDisable()
    {
        ClearVisuals();
    }
}
