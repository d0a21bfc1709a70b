/*
 * Moves _transform toward a point a fixed distance along the main camera's forward direction,
 * slowing as it nears that point. Awake caches the camera, so SetInitialPosition, which snaps
 * straight to the point, works only after Awake has run.
 */
using UnityEngine;

/// <summary>
/// This class provides the BNC arrows to remain in the camera view in the XR user's field of view
/// </summary>
public class CameraViewFollowerBehaviour : MonoBehaviour
{
    [SerializeField] private Transform _transform;

    private Camera _camera;
    private Transform _cameraTransform;

    [Tooltip("Desired distance in front of the Camera in meters"), SerializeField]
    private float _distanceFromCamera = 1.5f;
    [SerializeField] private float _minDistance = 0.5f;
    [SerializeField] private float _maxDistance = 5f;
    [SerializeField] private float _moveSpeedModifier = 7.5f;

    public void SetInitialPosition()
    {
        var startPosition = _cameraTransform.position + _cameraTransform.forward * _distanceFromCamera;
        _transform.position = startPosition;
    }

    private void Awake()
    {
        _camera = Camera.main;
        _cameraTransform = _camera.transform;
    }

    void Update()
    {
        var targetPosition = _cameraTransform.position + _cameraTransform.forward * _distanceFromCamera;
        float distanceFromTarget = Vector3.Distance(_transform.position, targetPosition);

        if (distanceFromTarget > _minDistance)
        {
            // Speed scales linearly from 0 at _minDistance to full at _maxDistance. With the
            // defaults, 2.75 m away gives (2.75 - 0.5) / 4.5 = 0.5, so 3.75 m/s; within
            // _minDistance the object stays put.
            float moveModifierFromDistance = (Mathf.Clamp(distanceFromTarget, _minDistance, _maxDistance) - _minDistance) / (_maxDistance - _minDistance);
            _transform.position = Vector3.MoveTowards(_transform.position, targetPosition, moveModifierFromDistance * _moveSpeedModifier * Time.deltaTime);
        }
    }
}
