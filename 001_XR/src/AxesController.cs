using System.Collections;
using Solrelia.OpenXR;
using UnityEngine;
using XR.UndoRedo;

/// <summary>
/// Moves the target along, or turns it about, the axis whose handle is grabbed on the
/// AxesBehaviour beside it. The axes are this object's own right (X), up (Y) and forward (Z).
/// While the handle is held, the target follows the primary controller: a translate handle moves
/// it by the hand's movement along the axis, a rotate handle turns it by the angle the pointing
/// direction sweeps about the axis. The finished move of the model is one undo step.
/// </summary>
public class AxesController : MonoBehaviour
{
    /// <summary>
    /// The transform the handles move. When empty, the loaded model is moved.
    /// </summary>
    [SerializeField] private Transform _target;

    private AxesBehaviour _axesBehaviour;
    private Coroutine _manipulation;

    public bool IsManipulating => _manipulation != null;
    public AxisType CurrentAxis { get; private set; }

    private Transform Target
    {
        get
        {
            if (_target != null)
            {
                return _target;
            }

            return XR.Assembly.AssemblyManager.Instance != null && XR.Assembly.AssemblyManager.Instance.RootTransform != null
                ? UndoHelper.ModelTransform
                : null;
        }
    }

    /// <summary>
    /// Starts following the controller for the grabbed axis until the handle is released.
    /// </summary>
    public void Manipulate(AxisType axis)
    {
        Transform target = Target;
        Transform controller = GetControllerTransform();
        if (target == null || controller == null)
        {
            return;
        }

        if (_manipulation != null)
        {
            StopCoroutine(_manipulation);
            _manipulation = null;
        }

        CurrentAxis = axis;
        _manipulation = StartCoroutine(FollowController(axis, target, controller));
    }

    /// <summary>
    /// The world direction of the given handle's axis.
    /// </summary>
    public Vector3 GetAxisDirection(AxisType axis)
    {
        switch (axis)
        {
            case AxisType.TranslateX:
            case AxisType.RotateX:
                return transform.right;
            case AxisType.TranslateY:
            case AxisType.RotateY:
                return transform.up;
            default:
                return transform.forward;
        }
    }

    public static bool IsTranslation(AxisType axis)
    {
        return axis == AxisType.TranslateX || axis == AxisType.TranslateY || axis == AxisType.TranslateZ;
    }

    /// <summary>
    /// The position reached by moving startPosition by the part of the hand's movement that lies
    /// along the axis.
    /// </summary>
    public static Vector3 GetTranslatedPosition(Vector3 startPosition, Vector3 axisDirection, Vector3 handStart, Vector3 handNow)
    {
        Vector3 direction = axisDirection.normalized;
        return startPosition + direction * Vector3.Dot(handNow - handStart, direction);
    }

    /// <summary>
    /// The signed angle, in degrees, that the pointing direction has turned about the axis.
    /// </summary>
    public static float GetRotationAngle(Vector3 axisDirection, Vector3 pointingStart, Vector3 pointingNow)
    {
        Vector3 from = Vector3.ProjectOnPlane(pointingStart, axisDirection);
        Vector3 to = Vector3.ProjectOnPlane(pointingNow, axisDirection);
        if (from.sqrMagnitude < 1e-6f || to.sqrMagnitude < 1e-6f)
        {
            return 0f;
        }

        return Vector3.SignedAngle(from, to, axisDirection);
    }

    private IEnumerator FollowController(AxisType axis, Transform target, Transform controller)
    {
        Vector3 axisDirection = GetAxisDirection(axis);
        Vector3 pivot = transform.position;
        Vector3 startPosition = target.position;
        Quaternion startRotation = target.rotation;
        Vector3 handStart = controller.position;
        Vector3 pointingStart = controller.forward;

        bool isModel = _target == null;
        Vector3 startLocalPosition = target.localPosition;
        Quaternion startLocalRotation = target.localRotation;

        while (_axesBehaviour != null && _axesBehaviour.AxisGrabbed && target != null && controller != null)
        {
            if (IsTranslation(axis))
            {
                target.position = GetTranslatedPosition(startPosition, axisDirection, handStart, controller.position);
            }
            else
            {
                Quaternion turn = Quaternion.AngleAxis(GetRotationAngle(axisDirection, pointingStart, controller.forward), axisDirection);
                target.SetPositionAndRotation(pivot + turn * (startPosition - pivot), turn * startRotation);
            }

            yield return null;
        }

        _manipulation = null;

        if (isModel && target != null && UndoManager.Instance != null
            && (target.localPosition != startLocalPosition || target.localRotation != startLocalRotation))
        {
            RecordUndo(axis, target, startLocalPosition, startLocalRotation);
        }
    }

    private static void RecordUndo(AxisType axis, Transform model, Vector3 startLocalPosition, Quaternion startLocalRotation)
    {
        XR_General.EAxis undoAxis = axis == AxisType.TranslateX || axis == AxisType.RotateX ? XR_General.EAxis.X
            : axis == AxisType.TranslateY || axis == AxisType.RotateY ? XR_General.EAxis.Y
            : XR_General.EAxis.Z;

        if (IsTranslation(axis))
        {
            var action = new VisualisationTranslateAction(startLocalPosition, model.localPosition, undoAxis);
            UndoManager.Instance.Add(action);
            UndoManager.Instance.SetState(true);
            if (ApplicationManager.Instance.UndoActionListener != null)
            {
                action.NetworkUndoAction(ApplicationManager.Instance.UndoActionListener);
            }
        }
        else
        {
            var action = new VisualisationRevolveAction(startLocalPosition, startLocalRotation, model.localPosition, model.localRotation, undoAxis);
            UndoManager.Instance.Add(action);
            UndoManager.Instance.SetState(true);
            if (ApplicationManager.Instance.UndoActionListener != null)
            {
                action.NetworkUndoAction(ApplicationManager.Instance.UndoActionListener);
            }
        }
    }

    private static Transform GetControllerTransform()
    {
        GestureManager gestureManager = GestureManager.Instance;
        return gestureManager != null && gestureManager.PrimaryControllerGestureHandler != null
            ? gestureManager.PrimaryControllerGestureHandler.transform
            : null;
    }

    private void Awake()
    {
        _axesBehaviour = GetComponent<AxesBehaviour>();
    }

    private void OnDisable()
    {
        if (_manipulation != null)
        {
            StopCoroutine(_manipulation);
            _manipulation = null;
        }
    }
}
