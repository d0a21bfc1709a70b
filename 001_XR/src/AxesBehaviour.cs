/*
 * Enlarges a gizmo's axis handle while the pointer hovers over it and puts it back afterwards. On
 * press it records the grab and asks the sibling AxesController to manipulate along that axis.
 * Awake reads resting scales from the X handles only, and hover applies them to all three handles
 * of each kind, so the handles of one kind must share a resting scale.
 */
using UnityEngine;

[RequireComponent(typeof(AxesController))]
public class AxesBehaviour : MonoBehaviour
{
    [SerializeField] private GameObject _translateXAxis;
    [SerializeField] private GameObject _translateYAxis;
    [SerializeField] private GameObject _translateZAxis;
    [SerializeField] private GameObject _rotateXAxis;
    [SerializeField] private GameObject _rotateYAxis;
    [SerializeField] private GameObject _rotateZAxis;

    private AxesController _controller;
    /// <summary>
    /// Resting scale of the translate handles. Hover doubles x and z, so (1, 1, 1) becomes (2, 1,
    /// 2).
    /// </summary>
    private Vector3 _startingTranslateScale;
    /// <summary>
    /// Resting scale of the rotate handles. Hover doubles only z, so (1, 1, 1) becomes (1, 1, 2).
    /// </summary>
    private Vector3 _startingRotateScale;

    public bool AxisGrabbed { get; private set; }

    public void OnAxisHover(AxisType axis, bool isHovering)
    {
        GameObject axisToScale;
        switch (axis)
        {
            case AxisType.TranslateX:
                axisToScale = _translateXAxis;
                break;
            case AxisType.TranslateY:
                axisToScale = _translateYAxis;
                break;
            case AxisType.TranslateZ:
                axisToScale = _translateZAxis;
                break;
            case AxisType.RotateX:
                axisToScale = _rotateXAxis;
                break;
            case AxisType.RotateY:
                axisToScale = _rotateYAxis;
                break;
            case AxisType.RotateZ:
                axisToScale = _rotateZAxis;
                break;
            default:
                axisToScale = _translateXAxis;
                break;
        }
        if (axis == AxisType.TranslateX || axis == AxisType.TranslateY || axis == AxisType.TranslateZ)
        {
            axisToScale.transform.localScale = isHovering ? new Vector3(_startingTranslateScale.x * 2, _startingTranslateScale.y, _startingTranslateScale.z * 2) : _startingTranslateScale;
        }
        else
        {
            axisToScale.transform.localScale = isHovering ? new Vector3(_startingRotateScale.x, _startingRotateScale.y, _startingRotateScale.z * 2) : _startingRotateScale;
        }

    }

    public void OnAxisClick(AxisType axis, bool isDown)
    {
        // AxisGrabbed follows both press and release, but only a press starts manipulation; a
        // release just clears the flag.
        AxisGrabbed = isDown;
        if (isDown)
        {
            _controller.Manipulate(axis);
        }
    }

    void Awake()
    {
        _controller = GetComponent<AxesController>();
        _startingTranslateScale = _translateXAxis.transform.localScale;
        _startingRotateScale = _rotateXAxis.transform.localScale;
    }
}
