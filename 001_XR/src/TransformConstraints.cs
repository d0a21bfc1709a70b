/*
 * Stores the move and rotation constraints of one object: per-axis move locks, per-axis rotation
 * locks, a per-axis rotation range in degrees, a pivot type and scale and section flags, along
 * with the global and local pose captured at construction. An axis counts as limited when its
 * range differs from the default 0 to 360. The setters allow at most one limited axis at a time,
 * because a limit setter that leaves its own axis limited resets the other two axes to 0..360.
 * Locking or unlocking a rotation axis also resets that axis's range. Global limit getters offset
 * the stored range by the original Euler angle.
 */
using UnityEngine;
using UnityEngine.UI;

public class TransformConstraints
{
    public bool UseLocalOriginalPositions;

    /// <summary>
    /// Indices 0, 1 and 2 are X, Y and Z. The same order is used by _rotationLocks and the rows of
    /// _rotationLimits.
    /// </summary>
    private bool[] _manipulationLocks = new bool[3] { false, false, false };
    private bool[] _rotationLocks = new bool[3] { false, false, false };

    /// <summary>
    /// Each row is an axis (X, Y, Z). Column 0 is the minimum and column 1 the maximum, in degrees.
    /// The pair {0, 360} means "not limited" to every LimitRotationIn* getter.
    /// </summary>
    private float[,] _rotationLimits = new float[,]
    {
        { 0, 360 },
        { 0, 360 },
        { 0, 360 }
    };

    private bool _canScale = true;
    private bool _canSection = true;

    /// <summary>
    /// Both poses are kept so that callers can restore either world-space or parent-relative
    /// placement. Every lock starts off, every range starts at 0..360, and the pivot starts at
    /// Centre.
    /// </summary>
    public TransformConstraints(Vector3 globalStartingPos, Quaternion globalStartingRot,
                                    Transform parent,
                                    Vector3 localStartingPos, Quaternion localStartingRot)
    {
        Parent = parent;

        OriginalPosition = globalStartingPos;
        OriginalRotation = globalStartingRot;

        LocalOriginalPosition = localStartingPos;
        LocalOriginalRotation = localStartingRot;

        PivotType = TransformConstraintHandler.PivotType.Centre;
    }

    public Transform Parent { get; private set; }

    public Vector3 OriginalPosition { get; }
    public Quaternion OriginalRotation { get; }
    /// <summary>
    /// The rotation is normalized before conversion. Unity's eulerAngles yields each component in
    /// 0..360.
    /// </summary>
    public Vector3 OriginalRotationEuler => OriginalRotation.normalized.eulerAngles;
    public Vector3 LocalOriginalPosition { get; }
    public Quaternion LocalOriginalRotation { get; }
    /// <summary>
    /// Recomputed from the current Parent on every read, so after SetParent it places the stored
    /// local pose under the new parent. Parent must be non-null here.
    /// </summary>
    public Vector3 LocalOriginalPosInGlobal => Parent.TransformPoint(LocalOriginalPosition);
    public Quaternion LocalOriginalRotInGlobal => Parent.rotation * LocalOriginalRotation;

    // Constrained Values
    public bool HasConstraint => HasMConstraint || HasRConstraint || HasRotationalLimits;
    public bool HasMConstraint => LockManipulationInX || LockManipulationInY || LockManipulationInZ;
    /// <summary>
    /// A non-Centre pivot on its own is enough to make this true, even with no locks or limits.
    /// </summary>
    public bool HasRConstraint => HasRotationalLimits || HasRotationalLock || PivotType != TransformConstraintHandler.PivotType.Centre;
    public bool HasRotationalLock => LockRotationInX || LockRotationInY || LockRotationInZ;
    public bool HasRotationalLimits => LimitRotationInX || LimitRotationInY || LimitRotationInZ;
    public TransformConstraintHandler.PivotType PivotType { get; private set; }
    public bool LockRotationInX => _rotationLocks[0];
    public bool LockRotationInY => _rotationLocks[1];
    public bool LockRotationInZ => _rotationLocks[2];
    /// <summary>
    /// For example, 0..360 gives false, 10..360 gives true, and 0..0 also gives true because the
    /// maximum differs from 360.
    /// </summary>
    public bool LimitRotationInX => _rotationLimits[0, 0] != 0 || _rotationLimits[0, 1] != 360;
    public bool LimitRotationInY => _rotationLimits[1, 0] != 0 || _rotationLimits[1, 1] != 360;
    public bool LimitRotationInZ => _rotationLimits[2, 0] != 0 || _rotationLimits[2, 1] != 360;
    public bool LockManipulationInX => _manipulationLocks[0];
    public bool LockManipulationInY => _manipulationLocks[1];
    public bool LockManipulationInZ => _manipulationLocks[2];
    public bool CanScale => _canScale;
    public bool CanSection => _canSection;

    /// <summary>
    /// The stored offset is added to the original angle, so with an original X of 30 and limits
    /// 10..90 this gives 40, and the maximum gives 120. Results are not wrapped, so defaults give
    /// 30..390.
    /// </summary>
    public float GlobalMinXRotation => OriginalRotation.eulerAngles.x + _rotationLimits[0, 0];
    public float GlobalMaxXRotation => OriginalRotation.eulerAngles.x + _rotationLimits[0, 1];
    public float GlobalMinYRotation => OriginalRotation.eulerAngles.y + _rotationLimits[1, 0];
    public float GlobalMaxYRotation => OriginalRotation.eulerAngles.y + _rotationLimits[1, 1];
    public float GlobalMinZRotation => OriginalRotation.eulerAngles.z + _rotationLimits[2, 0];
    public float GlobalMaxZRotation => OriginalRotation.eulerAngles.z + _rotationLimits[2, 1];

    public float LocalMinXRotation => _rotationLimits[0, 0];
    public float LocalMaxXRotation => _rotationLimits[0, 1];
    public float LocalMinYRotation => _rotationLimits[1, 0];
    public float LocalMaxYRotation => _rotationLimits[1, 1];
    public float LocalMinZRotation => _rotationLimits[2, 0];
    public float LocalMaxZRotation => _rotationLimits[2, 1];

    /// <summary>
    /// Resets all constraints back to default
    /// </summary>
    public void ResetConstraints()
    {
        // Scale and section flags are left as they are; only pivot, locks and ranges are reset.
        SetPivotType(TransformConstraintHandler.PivotType.Centre);

        LockManipulation(false, false, false);
        LockRotation(false, false, false);

        // Each pair sets the minimum first. If that axis's maximum is still non-default, the
        // minimum setter briefly sees the axis as limited and resets the other axes. By the last
        // call, every range is 0..360.
        SetXAxisMinLimit(0);
        SetXAxisMaxLimit(360);
        SetYAxisMinLimit(0);
        SetYAxisMaxLimit(360);
        SetZAxisMinLimit(0);
        SetZAxisMaxLimit(360);
    }

    public void SetParent(Transform parent)
    {
        Parent = parent;
    }


    #region Move Change Constrainers
    public void LockManipulation(bool xAxis, bool yAxis, bool zAxis)
    {
        // This replaces the array rather than writing into it, so all three axes change together.
        _manipulationLocks = new bool[3] { xAxis, yAxis, zAxis };
    }

    public void ConstrainXAxisManipulation(bool isLocked)
    {
        _manipulationLocks[0] = isLocked;
    }

    public void ConstrainYAxisManipulation(bool isLocked)
    {
        _manipulationLocks[1] = isLocked;
    }

    public void ConstrainZAxisManipulation(bool isLocked)
    {
        _manipulationLocks[2] = isLocked;
    }
    #endregion

    #region Rotational Constrainers
    public void LockRotation(bool xAxis, bool yAxis, bool zAxis)
    {
        _rotationLocks = new bool[3] { xAxis, yAxis, zAxis };
    }

    /// <summary>
    /// Both locking and unlocking discard this axis's range. For example, with X at 10..90,
    /// ConstrainXAxisRotation(true) leaves X locked at 0..360.
    /// </summary>
    public void ConstrainXAxisRotation(bool isLocked)
    {
        _rotationLocks[0] = isLocked;
        SetXAxisMinLimit(0);
        SetXAxisMaxLimit(360);
    }

    public void ConstrainYAxisRotation(bool isLocked)
    {
        _rotationLocks[1] = isLocked;
        SetYAxisMinLimit(0);
        SetYAxisMaxLimit(360);
    }

    public void ConstrainZAxisRotation(bool isLocked)
    {
        _rotationLocks[2] = isLocked;
        SetZAxisMinLimit(0);
        SetZAxisMaxLimit(360);
    }

    /// <summary>
    /// No range check is made, and a minimum above the maximum is stored as given. For example,
    /// with Y at 20..200, SetXAxisMinLimit(45) leaves X at 45..360 and puts Y back to 0..360.
    /// </summary>
    public void SetXAxisMinLimit(float min)
    {
        _rotationLimits[0, 0] = min;
        if (LimitRotationInX) DisallowOtherAxisLimits(TransformConstraintHandler.Axis.X);
    }

    public void SetXAxisMaxLimit(float max)
    {
        _rotationLimits[0, 1] = max;
        if (LimitRotationInX) DisallowOtherAxisLimits(TransformConstraintHandler.Axis.X);
    }

    public void SetYAxisMinLimit(float min)
    {
        _rotationLimits[1, 0] = min;
        if (LimitRotationInY) DisallowOtherAxisLimits(TransformConstraintHandler.Axis.Y);
    }

    public void SetYAxisMaxLimit(float max)
    {
        _rotationLimits[1, 1] = max;
        if (LimitRotationInY) DisallowOtherAxisLimits(TransformConstraintHandler.Axis.Y);
    }

    public void SetZAxisMinLimit(float min)
    {
        _rotationLimits[2, 0] = min;
        if (LimitRotationInZ) DisallowOtherAxisLimits(TransformConstraintHandler.Axis.Z);
    }

    public void SetZAxisMaxLimit(float max)
    {
        _rotationLimits[2, 1] = max;
        if (LimitRotationInZ) DisallowOtherAxisLimits(TransformConstraintHandler.Axis.Z);
    }
    #endregion

    #region Miscellaneous Constrainers
    /// <summary>
    /// Only stored here; the flags are read back through CanScale and CanSection.
    /// </summary>
    public void SetScalingAllowed(bool isAllowed)
    {
        _canScale = isAllowed;
    }

    public void SetSectioningAllowed(bool isAllowed)
    {
        _canSection = isAllowed;
    }

    public void SetPivotType(TransformConstraintHandler.PivotType type)
    {
        PivotType = type;
    }
    #endregion

    /// <summary>
    /// Resets every axis except the given one to 0..360. This enforces the single-limited-axis
    /// rule, which TransformConstraintsPanel relies on when it decides which limit controls stay
    /// enabled.
    /// </summary>
    private void DisallowOtherAxisLimits(TransformConstraintHandler.Axis axis)
    {
        switch (axis)
        {
            case TransformConstraintHandler.Axis.X:
                _rotationLimits[1, 0] = 0;
                _rotationLimits[1, 1] = 360;
                _rotationLimits[2, 0] = 0;
                _rotationLimits[2, 1] = 360;
                return;
            case TransformConstraintHandler.Axis.Y:
                _rotationLimits[0, 0] = 0;
                _rotationLimits[0, 1] = 360;
                _rotationLimits[2, 0] = 0;
                _rotationLimits[2, 1] = 360;
                return;
            case TransformConstraintHandler.Axis.Z:
                _rotationLimits[0, 0] = 0;
                _rotationLimits[0, 1] = 360;
                _rotationLimits[1, 0] = 0;
                _rotationLimits[1, 1] = 360;
                return;
        }
    }
}
