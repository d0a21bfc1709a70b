/*
 * Tracks what an XR controller ray, or the grab controller's proximity check, is focused on each
 * frame, and raises gaze enter/exit or pointer enter/exit events on the focused objects. Update
 * reads the current raycast from the ray interactor and passes it to OnUpdatePointerFocus. Only
 * while proximity is the current source, it then passes the proximity handler's result to
 * OnUpdateProximityFocus, and finally places the pointer's visual end point. Focus data for each
 * source is kept in a dictionary keyed by focus source, and the public focus properties read the
 * entry of whichever source is current. ChangeGazeFocusSource switches that source and toggles
 * proximity checking and pointer visibility; both update methods share the same gaze and exit
 * handler fields, so an exit raised by one may reach a handler picked up by the other.
 */
using System.Collections.Generic;
using Solrelia.OpenXR;
using UnityEngine;
using UnityEngine.EventSystems;
using XR.General;

/// <inheritdoc />
public class GazeRayHandler : MonoBehaviour, IGazeRay
{
    [SerializeField]
    private GazeManager _gazeManager;
    
    /// <summary>
    /// Ray to be used for XR Controller inputs.
    /// </summary>
    [SerializeField]
    private DaltaRiaRayInteractor _rayInteractor;

    [SerializeField] 
    private GrabControllerProximityHandler _grabControllerProximityHandler;
    
    /// <summary>
    /// Enter/exit handler found on the focused object or one of its parents; both the laser and
    /// proximity paths set it, and it is cleared when focus moves to nothing.
    /// </summary>
    private IGazeEnterExitHandler  _gazeHandler;
    /// <summary>
    /// Pointer-exit handler stored only by the proximity path when the focused object has no gaze
    /// handler; it is released once OnPointerExit has been sent.
    /// </summary>
    private IPointerExitHandler    _exitHandler;
    private Vector3                _direction;
    private RaycastHit _hitInfo;
    private bool       _isHit;
    private bool       _isOnUI;
    private Vector3    _origin;
    /// <summary>
    /// Refreshed from the smooth pointer's ray origin in each Update while the interactor has a ray
    /// origin transform; otherwise it keeps its last value, which starts at zero.
    /// </summary>
    private Vector3    _rayOriginPosition = Vector3.zero;
    private Vector3    _rayOriginForward  = Vector3.zero;
    private Vector3    _gazeOrientation;
    /// <summary>
    /// Fallback focus distance used when nothing is focused; set once in Awake.
    /// </summary>
    private float _halfFocusDistance;

    private GazeManager.FocusedObjectSource _currentFocusedObjectSource = GazeManager.FocusedObjectSource.LaserSourced;
    /// <summary>
    /// One entry per focus source, both added in Awake; every focus property below indexes it by
    /// the current source, so reading them before Awake throws KeyNotFoundException.
    /// </summary>
    private Dictionary<GazeManager.FocusedObjectSource, FocusedSourceDataStruct> _focusedObjectSourceData = new Dictionary<GazeManager.FocusedObjectSource, FocusedSourceDataStruct>();
    
    #region IGazeRay Implementation

    public Vector3 GazeOrientation => _gazeOrientation;

    public RaycastHit Hit => _hitInfo;

    /// <summary>
    /// A default RaycastHit left by a miss has no transform, so this is false then.
    /// </summary>
    public bool IsHit => _hitInfo.transform != null;

    /// <summary>
    /// -1 stands for no collider hit.
    /// </summary>
    public int HitLayer => _hitInfo.collider != null ? _hitInfo.collider.gameObject.layer : -1;

    public bool IsHoveredOverInactiveGestureUIOverride { get; set; }
    
    public Vector3 RayOriginPosition => _rayOriginPosition;
    public Vector3 RayOriginForward => _rayOriginForward;

    public bool IsOnUI     => _isOnUI;

    public bool    IsOnHologram     => _focusedObjectSourceData[_currentFocusedObjectSource].IsOnHologram;
    public Vector3 Position         => _focusedObjectSourceData[_currentFocusedObjectSource].Position;
    public Vector3 Normal           => _focusedObjectSourceData[_currentFocusedObjectSource].Normal;
    public GameObject FocusedObject => _focusedObjectSourceData[_currentFocusedObjectSource].CurrentFocusedObject;
    public Vector3 Origin           => _focusedObjectSourceData[_currentFocusedObjectSource].Origin;
    public Vector3 GazeDirection    => _focusedObjectSourceData[_currentFocusedObjectSource].Direction;
    public float   Distance         => _focusedObjectSourceData[_currentFocusedObjectSource].Distance;
    
    public GazeManager.FocusedObjectSource CurrentFocusedSourceType => _currentFocusedObjectSource;

    public GrabControllerProximityHandler ProximityHandler => _grabControllerProximityHandler;

    public DaltaRiaRayInteractor RayInteractor => _rayInteractor;
    
    public void SetPointerMat(Material mat)
    {
        _rayInteractor.SmoothPointerHandler.SetPointerMat(mat);
    }

    public void SetPointerLength(float length)
    {
        // A length of zero means use the gaze manager's maximum ray distance instead.
        if(length == 0)
        {
            length = _gazeManager.MaxRayDistance;
        }
        _rayInteractor.SetMaxRayDistance(length);
    }

    public void SetPointerVisible(bool isVisible)
    {
        _rayInteractor.SmoothPointerHandler.SetPointerVisible(isVisible);
    }

    private void Awake()
    {
        // For example, a MaxFocusDistance of 10 gives 5.
        _halfFocusDistance = _gazeManager.MaxFocusDistance / 2;
        
        _focusedObjectSourceData.Add(GazeManager.FocusedObjectSource.LaserSourced, new FocusedSourceDataStruct());
        _focusedObjectSourceData.Add(GazeManager.FocusedObjectSource.ProximitySourced, new FocusedSourceDataStruct());
    }

    private void Update()
    {
        // Nothing is updated while the pointer is inactive, so focus data and events keep their
        // last state.
        if (!_rayInteractor.SmoothPointerHandler.PointerActive)
        {
            return;
        }
        
        bool hit                     = false;
        Vector3 endPoint             = Vector3.zero;
        RaycastHit laserHitInfo      = new RaycastHit();
        RaycastResult? rayCastResult = new RaycastResult?();
        bool overUI                  = false;
        var playerCamera             = _gazeManager.PlayerCamera;
        var rayInteractor            = _rayInteractor.XRRayInteractor;
        
        if(_rayInteractor.SmoothPointerHandler.PointerActive)
        {
            // One call fills the UI raycast result, the physics hit and the over-UI flag; the
            // returned flag drives both focus and the pointer end point.
            hit                   = _rayInteractor.GetCurrentRaycast(out rayCastResult, out laserHitInfo, out overUI);
            _isHit                = hit;
            _gazeOrientation      = rayInteractor.rayOriginTransform.eulerAngles;
            _origin               = rayInteractor.rayOriginTransform.position;
            _direction            = rayInteractor.rayOriginTransform.forward;
            endPoint              = laserHitInfo.point;
        }
        else
        {
            _gazeOrientation = playerCamera.transform.eulerAngles;
            _origin          = playerCamera.ViewportToWorldPoint(_gazeManager.ViewportCentre);
            _direction       = playerCamera.transform.forward;
            _isHit           = false;
        }

        // Stored even on a miss, so Hit, IsHit and HitLayer reflect this frame.
        _hitInfo = laserHitInfo;
        // Laser focus is updated first and on every active frame, so its entry stays current even
        // while proximity is the active source.
        OnUpdatePointerFocus(_origin, _direction, _isHit, rayCastResult, overUI);

        // Proximity focus is refreshed only while it is the current source, so its entry keeps old
        // values after switching back to the laser.
        if (_currentFocusedObjectSource == GazeManager.FocusedObjectSource.ProximitySourced)
        {
            Vector3 grabControllerOrigin   = _grabControllerProximityHandler.Origin;
            bool grabControllerIsHit       = _grabControllerProximityHandler.IsHit;
            Transform grabControllerTransform = _grabControllerProximityHandler.HitTransform;
            Vector3 grabControllerHitPosition = _grabControllerProximityHandler.HitPosition;
            float grabControllerDistance   = _grabControllerProximityHandler.Distance;
            OnUpdateProximityFocus(grabControllerOrigin, grabControllerIsHit, grabControllerTransform, grabControllerHitPosition, grabControllerDistance);
        }
        
        var rayOrigin             = rayInteractor.rayOriginTransform;
        SmoothPointerHandler spHandler = _rayInteractor.SmoothPointerHandler;
        
        if (rayOrigin != null)
        {
            _rayOriginPosition = spHandler.RayOrigin.position;
            _rayOriginForward  = spHandler.RayOrigin.forward;
        }

        // Update pointer visual end position
        if (hit)
        {
            spHandler.RayEndPosition = endPoint;
        }
        else
        {
            // On a miss the visual ray is drawn 10 units along the origin's forward; for example,
            // origin (0,1,0) facing (0,0,1) ends at (0,1,10).
            spHandler.RayEndPosition = _rayOriginPosition + (_rayOriginForward * 10f);
        }
    }
    
    public void OnUpdatePointerFocus(Vector3 origin, Vector3 direction, bool isHit, RaycastResult? raycastResult, bool isOnUI)
    {
        const GazeManager.FocusedObjectSource focusSource = GazeManager.FocusedObjectSource.LaserSourced;
        var focusedSourceData = _focusedObjectSourceData[focusSource];
        // Remembering the previous object before overwriting it is what lets the comparison below
        // detect a focus change.
        focusedSourceData.PreviousFocusedObject = focusedSourceData.CurrentFocusedObject;
        focusedSourceData.Origin = origin;
        focusedSourceData.Direction = direction;

        // Counts as focused only when the ray hit and the UI raycast result carries a game object;
        // a physics hit without such a result leaves focus empty.
        focusedSourceData.IsOnHologram = isHit && (raycastResult != null) && (raycastResult.Value.gameObject != null);
        if (focusedSourceData.IsOnHologram)
        {
            var raycast = raycastResult.Value;
            focusedSourceData.Position = raycast.worldPosition;
            focusedSourceData.Normal = raycast.worldNormal;
            focusedSourceData.Distance = raycast.distance;
            focusedSourceData.CurrentFocusedObject = raycast.gameObject;
        }
        else
        {
            // With no target, focus sits half the maximum focus distance ahead; for example,
            // origin (0,0,0), direction (0,0,1) and a half distance of 5 give (0,0,5), with the
            // normal pointing along the ray.
            focusedSourceData.Position = focusedSourceData.Origin + focusedSourceData.Direction * _halfFocusDistance;
            focusedSourceData.Normal = focusedSourceData.Direction;
            focusedSourceData.Distance = _halfFocusDistance;
            focusedSourceData.CurrentFocusedObject = null;
        }

        _isOnUI = isOnUI;

        // The laser sends gaze enter and exit events only while it is the current source.
        if (_currentFocusedObjectSource == GazeManager.FocusedObjectSource.LaserSourced)
        {
            if (focusedSourceData.CurrentFocusedObject != focusedSourceData.PreviousFocusedObject)
            {
                if (focusedSourceData.PreviousFocusedObject != null)
                {
                    //If our previous focus object was a hologram, but not a new hologram, call on gaze exit
                    if (_gazeHandler != null)
                    {
                        // A held gaze handler takes priority; the pointer-exit handler is used
                        // only when no gaze handler is held.
                        _gazeHandler.OnGazeExit(this);
                    }
                    //If we are on UI, just send the event
                    else if (_exitHandler != null)
                    {
                        _exitHandler.OnPointerExit(null);
                        _exitHandler = null;
                    }
                }

                if (focusedSourceData.CurrentFocusedObject != null)
                {
                    // Looks on the object first, then its parents, so a child collider can report
                    // to a handler higher up.
                    _gazeHandler = focusedSourceData.CurrentFocusedObject.GetComponent<IGazeEnterExitHandler>();
                    if (_gazeHandler == null)
                    {
                        _gazeHandler = focusedSourceData.CurrentFocusedObject.GetComponentInParent<IGazeEnterExitHandler>();
                    }

                    if (_gazeHandler != null)
                    {
                        _gazeHandler.OnGazeEnter(this);
                    }
                }
                else
                {
                    _gazeHandler = null;
                }
            }
        }
        else
        {
            // While another source is current, laser focus changes over UI only release a pending
            // pointer-exit handler; no enter events are sent.
            if (_isOnUI)
            {
                if (focusedSourceData.CurrentFocusedObject != focusedSourceData.PreviousFocusedObject)
                {
                    if (focusedSourceData.PreviousFocusedObject != null)
                    {
                        //If we are on UI, just send the event
                        if (_exitHandler != null)
                        {
                            _exitHandler.OnPointerExit(null);
                            _exitHandler = null;
                        }
                    }
                }
            }
        }
    }
    
    public void OnUpdateProximityFocus(Vector3 origin, bool isHit, Transform hitTransform, Vector3 hitPosition, float hitDistance)
    {
        const GazeManager.FocusedObjectSource focusSource = GazeManager.FocusedObjectSource.ProximitySourced;
        var proximitySourceData = _focusedObjectSourceData[focusSource];
        proximitySourceData.PreviousFocusedObject = proximitySourceData.CurrentFocusedObject;
        proximitySourceData.Origin = origin;
        // Proximity has no direction, so the fallback position below equals the origin, and Normal
        // is never set for this source.
        proximitySourceData.Direction = Vector3.zero;
    
        // Focused only when the proximity check hit and reported a transform.
        proximitySourceData.IsOnHologram = isHit && hitTransform != null;
        if (proximitySourceData.IsOnHologram)
        {
            proximitySourceData.Position = hitPosition;
            proximitySourceData.Distance = hitDistance;
            proximitySourceData.CurrentFocusedObject = hitTransform.gameObject;
        }
        else
        {
            proximitySourceData.Position = proximitySourceData.Origin + proximitySourceData.Direction * _halfFocusDistance;
            proximitySourceData.Distance = _halfFocusDistance;
            proximitySourceData.CurrentFocusedObject = null;
        }
          
        if (proximitySourceData.CurrentFocusedObject != proximitySourceData.PreviousFocusedObject)
        {
            if (proximitySourceData.PreviousFocusedObject != null)
            {
                //If our previous focus object was a hologram, but not a new hologram, call on gaze exit
                if (_gazeHandler != null)
                {
                    _gazeHandler.OnGazeExit(this);
                }
                //If we are on UI, just send the event
                else if (_exitHandler != null)
                {
                    _exitHandler.OnPointerExit(null);
                    _exitHandler = null;
                }
            }
          
            if (proximitySourceData.CurrentFocusedObject != null)
            {
                _gazeHandler = proximitySourceData.CurrentFocusedObject.GetComponent<IGazeEnterExitHandler>();
                if (_gazeHandler == null)
                {
                    _gazeHandler = proximitySourceData.CurrentFocusedObject.GetComponentInParent<IGazeEnterExitHandler>();
                }
          
                if (_gazeHandler != null)
                {
                    _gazeHandler.OnGazeEnter(this);
                }
                else
                {
                    // Objects with no gaze handler get event-system pointer callbacks instead,
                    // called with null event data, so those handlers must accept null.
                    var pointerEnter = proximitySourceData.CurrentFocusedObject.GetComponent<IPointerEnterHandler>();
                    if (pointerEnter != null)
                    {
                        pointerEnter.OnPointerEnter(null);    
                    }
                    
                    // Kept so the next focus change can send the matching exit.
                    _exitHandler = proximitySourceData.CurrentFocusedObject.GetComponent<IPointerExitHandler>();
                }
            }
            else
            {
                _gazeHandler = null;
            }
        }
    }

    public Transform GetRaycasterTransform()
    {
        return _rayInteractor.SmoothPointerHandler.RayOrigin;
    }

    #endregion IGazeRay Implementation

    public void ChangeGazeFocusSource(GazeManager.FocusedObjectSource newFocusedObjectSource)
    {
        // Requesting proximity with an active pointer turns the proximity check on even when
        // proximity is already current.
        if (newFocusedObjectSource == GazeManager.FocusedObjectSource.ProximitySourced)
        {
            if (_rayInteractor.SmoothPointerHandler.PointerActive)
                _grabControllerProximityHandler.SetProximityCheckState(true);
        }

        // The controller canvas is repositioned on every call, before the early return for an
        // unchanged source.
        ControllerCanvasManager.Instance.PositionControllerCanvas();

        if (_currentFocusedObjectSource == newFocusedObjectSource)
            return;

        // Leaving proximity stops its check before the new source is set up.
        if (_currentFocusedObjectSource == GazeManager.FocusedObjectSource.ProximitySourced)
        {
            _grabControllerProximityHandler.SetProximityCheckState(false);
        }

        if (newFocusedObjectSource == GazeManager.FocusedObjectSource.LaserSourced)
        {
            _rayInteractor.SmoothPointerHandler.SetPointerVisible(true);
        }
        else if(newFocusedObjectSource == GazeManager.FocusedObjectSource.ProximitySourced)
        {
            if (_rayInteractor.SmoothPointerHandler.PointerActive)
                _grabControllerProximityHandler.SetProximityCheckState(true);
            // Proximity hides the laser visual; switching back to the laser shows it again.
            _rayInteractor.SmoothPointerHandler.SetPointerVisible(false);
        }
        
        // Assigned last, so the checks above compare against the old source.
        _currentFocusedObjectSource = newFocusedObjectSource;
    }
    
    public void SetGazeVisualsState(bool isOn)
    {
        // Has no effect in laser mode; only the proximity grab visuals are toggled.
        if (_currentFocusedObjectSource == GazeManager.FocusedObjectSource.ProximitySourced)
        {
            _grabControllerProximityHandler.SetProximityGrabVisibilityState(isOn);
        }
    }
}
