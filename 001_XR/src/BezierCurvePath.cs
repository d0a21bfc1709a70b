using Solrelia.OpenXR;
using UnityEngine;

/// <summary>
/// Draws a controller pointer as a cubic Bezier curve: it leaves the controller along its forward
/// direction and bends onto the ray's end point, so a smoothed pointer still lands exactly on what
/// is pointed at. The line is created once by InstantiatePath and then recalculated every frame by
/// SmoothPointerHandler while the pointer is active.
/// </summary>
public class BezierCurvePath : MonoBehaviour
{
    [SerializeField] private LineRenderer _pathPrefab = null;
    [SerializeField, Range(2, 100)] private int _segmentCount = 20;
    [Tooltip("How far along the controller's forward the first control point sits, as a fraction of the distance to the end point")]
    [SerializeField, Range(0f, 1f)] private float _controlPointFraction = 0.5f;
    [SerializeField] private Material _pointerMaterial = null;
    [SerializeField] private Material _transparentMaterial = null;

    private readonly BezierCurveData _curve = new BezierCurveData { points = new Vector3[4] };
    private LineRenderer _path;
    private Vector3[] _positions;
    private bool _useTransparentMaterial;
    private bool _isVisible;

    /// <summary>
    /// Which controller the pointer belongs to; set before InstantiatePath, which names the line
    /// after it.
    /// </summary>
    public ControllerPriority AttachedControllerPriority { get; set; }

    /// <summary>
    /// Creates the line, from the prefab when one is given. Calling it again keeps the line made
    /// first.
    /// </summary>
    public void InstantiatePath()
    {
        if (_path != null)
        {
            return;
        }

        _path = _pathPrefab != null ? Instantiate(_pathPrefab, transform) : new GameObject().AddComponent<LineRenderer>();
        _path.name = "BezierCurvePath-" + AttachedControllerPriority;
        if (_pathPrefab == null)
        {
            _path.transform.SetParent(transform, false);
        }

        _path.useWorldSpace = true;
        _positions = new Vector3[_segmentCount + 1];
        _path.positionCount = _positions.Length;

        if (_pointerMaterial == null)
        {
            _pointerMaterial = _path.sharedMaterial;
        }

        ApplyMaterial();
        _path.enabled = _isVisible;
    }

    /// <summary>
    /// Rebuilds the curve from the ray start, the controller's forward and the end point.
    /// </summary>
    public void RecalculateCurve(Vector3 startPosition, Vector3 startForward, Vector3 endPosition)
    {
        if (_path == null)
        {
            return;
        }

        float distance = Vector3.Distance(startPosition, endPosition);
        Vector3 firstControl = startPosition + startForward.normalized * (distance * _controlPointFraction);

        _curve.points[0] = startPosition;
        _curve.points[1] = firstControl;
        // The second control point sits halfway between the first and the end, so the curve
        // settles onto the end point without overshooting it.
        _curve.points[2] = Vector3.Lerp(firstControl, endPosition, 0.5f);
        _curve.points[3] = endPosition;

        for (int i = 0; i < _positions.Length; i++)
        {
            _positions[i] = _curve.GetPoint((float)i / _segmentCount);
        }

        _path.SetPositions(_positions);
    }

    public void SetPointerMat(Material mat)
    {
        _pointerMaterial = mat;
        ApplyMaterial();
    }

    /// <summary>
    /// A pointer that is "not visible" is still drawn, with the transparent material, so its
    /// raycasts and end point keep working.
    /// </summary>
    public void SetUseTransparentMaterial(bool useTransparentMaterial)
    {
        _useTransparentMaterial = useTransparentMaterial;
        ApplyMaterial();
    }

    public void SetPointerVisibility(bool visible)
    {
        _isVisible = visible;
        if (_path != null)
        {
            _path.enabled = visible;
        }
    }

    private void ApplyMaterial()
    {
        if (_path == null)
        {
            return;
        }

        Material material = _useTransparentMaterial && _transparentMaterial != null ? _transparentMaterial : _pointerMaterial;
        if (material != null)
        {
            _path.sharedMaterial = material;
        }
    }
}
