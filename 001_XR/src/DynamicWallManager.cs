/*
 * Creates, tracks and removes walls, driven by the primary controller once IsInDrawingMode(true)
 * subscribes to it. A trigger press on a placement surface instantiates the wall prefab at the
 * hit, projected to y = 0. The new wall gets its own material copies and the current height,
 * becomes CurrentWall, and starts drawing. Its coroutine runs while IsDrawing stays true and it
 * remains CurrentWall, so releasing the trigger ends it. Grip deletes the pointed-at wall, and
 * ChangeWallVisibility cycles the shared state and pushes it to every tracked wall.
 */
using System.Collections.Generic;
using Solrelia.OpenXR;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class DynamicWallManager : MonoBehaviour
{
    #region Fields

    /// <summary>
    /// Set in Awake; walls and the height slider read it.
    /// </summary>
    public static DynamicWallManager Instance;

    [Header("Prefab Elements")]
    [SerializeField] private GameObject _dynamicWallPrefab;

    [Header("UI elements")]
    [SerializeField] private Image _toggleVisibilityIcon;
    [SerializeField] private Sprite _fullWallSprite;
    [SerializeField] private Sprite _ghostWallSprite;
    [SerializeField] private Sprite _lineWallSprite;
    [SerializeField] private TMP_Text _visibilityText;

    [Header("Misc")]
    [SerializeField] private Material _wallOpaqueMaterial;
    [SerializeField] private Material _wallTransparentMaterial;
    /// <summary>
    /// Read by each wall in VisibilityStateChanged; changed here only by cycling.
    /// </summary>
    public WallVisibilityState CurrentState;

    [Header("Layer Masks")]
    [SerializeField] private LayerMask _dynamicWallPlacementLayerMask;

    private List<DynamicWallBehaviour> _walls = new();
    
    private GestureManager _gestureManager;
    private GazeRayHandler _pointerRayHandler;
    /// <summary>
    /// Default height in metres, copied into each new wall; the slider writes it through
    /// WallHeight.
    /// </summary>
    private float _wallHeight = 3;
    private bool _isDrawing;
    /// <summary>
    /// Lets OnDestroy unsubscribe only when the handlers are attached.
    /// </summary>
    private bool _actionsSubscribed;
    private int _dynamicWallLayer;
    
    #endregion

    #region Properties

    public bool IsDrawing => _isDrawing;
    public DynamicWallBehaviour CurrentWall { get; private set; }

    public float WallHeight
    {
        get => _wallHeight;
        set => _wallHeight = value;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Attaches or detaches the three controller handlers. Each true call adds the handlers once
    /// more, and each false call removes one set.
    /// </summary>
    public void IsInDrawingMode(bool drawing)
    {
        if (drawing)
        {
            _gestureManager.PrimaryControllerGestureHandler.TriggerPressed += StartDrawing;
            _gestureManager.PrimaryControllerGestureHandler.TriggerReleased += StopDrawing;
            _gestureManager.PrimaryControllerGestureHandler.GripPressed += DestroyWall;
            _actionsSubscribed = true;
            return;
        }
        
        _gestureManager.PrimaryControllerGestureHandler.TriggerPressed -= StartDrawing;
        _gestureManager.PrimaryControllerGestureHandler.TriggerReleased -= StopDrawing;
        _gestureManager.PrimaryControllerGestureHandler.GripPressed -= DestroyWall;
        _actionsSubscribed = false;
    }

    /// <summary>
    /// Cycles Full, Ghost, Line and back to Full, updates the toggle icon and label, then refreshes
    /// every tracked wall.
    /// </summary>
    public void ChangeWallVisibility()
    {
        if (CurrentState == WallVisibilityState.Line) CurrentState = WallVisibilityState.Full;
        else CurrentState++;
        
        switch (CurrentState)
        {
            case WallVisibilityState.Full:
                _toggleVisibilityIcon.sprite = _fullWallSprite;
                _visibilityText.text = "Full Wall";
                break;
            case WallVisibilityState.Ghost:
                _toggleVisibilityIcon.sprite = _ghostWallSprite;
                _visibilityText.text = "Ghost Wall";
                break;
            case WallVisibilityState.Line:
                _toggleVisibilityIcon.sprite = _lineWallSprite;
                _visibilityText.text = "Line";
                break;
        }
        
        foreach (var wall in _walls)
        {
            wall.VisibilityStateChanged();
        }
    }

    public void WallSelfDestruct(DynamicWallBehaviour wallToDestroy)
    {
        if (wallToDestroy != null)
        {
            _walls.Remove(wallToDestroy);
            Destroy(wallToDestroy.gameObject);
        }
    }
    
    /// <summary>
    /// Acts only on a hit that is not on UI and lies on the placement mask. A press while already
    /// drawing clears the flag instead, which ends the current wall.
    /// </summary>
    private void StartDrawing()
    {
        if (_pointerRayHandler.IsHit && !_pointerRayHandler.IsOnUI)
        {
            if ((_dynamicWallPlacementLayerMask & 1 << _pointerRayHandler.Hit.collider.gameObject.layer) != 0)
            {
                if (_isDrawing == false)
                {
                    _isDrawing = true;
                    var newWallGO = Instantiate(_dynamicWallPrefab);
                    newWallGO.transform.parent = transform;

                    // The wall starts on the floor plane, whatever the height of the hit.
                    var origin = new Vector3(_pointerRayHandler.Hit.point.x, 0, _pointerRayHandler.Hit.point.z);
                    newWallGO.transform.position = origin;

                    var newWall = newWallGO.GetComponent<DynamicWallBehaviour>();
                    // Each wall gets its own material copies, so colouring one wall changes
                    // neither the shared assets nor the other walls.
                    newWall.WallOpaqueMaterialInstance = new Material(_wallOpaqueMaterial);
                    newWall.WallTransparentMaterialInstance = new Material(_wallTransparentMaterial);
                    newWall.VisibilityStateChanged();
                    newWall.WallHeight = _wallHeight;
                    
                    CurrentWall = newWall;
                    
                    _walls.Add(newWall);
                    
                    // This branch applies only when the placement mask includes the DynamicWalls
                    // layer. The new wall then takes the pointed-at wall's height and starts from
                    // its nearer endpoint.
                    if (_pointerRayHandler.Hit.collider.gameObject.layer == _dynamicWallLayer)
                    {
                        var otherWall = _pointerRayHandler.Hit.collider.gameObject.GetComponentInParent<DynamicWallBehaviour>();
                        newWall.WallHeight = otherWall.WallHeight;
                        newWall.StartDrawing(otherWall.ClosestWallEnd(origin));
                    }
                    else
                    {
                        newWall.StartDrawing(origin);
                    }
                }
                else
                {
                    _isDrawing = false;
                }
            }
        }
    }

    private void StopDrawing()
    {
        _isDrawing = false;
    }

    /// <summary>
    /// Removes the pointed-at wall from the list and destroys it. The lookup starts from the
    /// collider's parent because the collider sits on a child of the wall.
    /// </summary>
    private void DestroyWall()
    {
        if (_pointerRayHandler.IsHit)
        {
            if (_pointerRayHandler.Hit.collider.gameObject.layer == _dynamicWallLayer)
            {
                var otherWall = _pointerRayHandler.Hit.collider.transform.parent.GetComponentInParent<DynamicWallBehaviour>();
                
                _walls.Remove(otherWall);
                Destroy(otherWall.gameObject);
            }
        }
    }

    /// <summary>
    /// GestureManager and GazeManager instances must exist before this runs. NameToLayer returns -1
    /// if the DynamicWalls layer is not defined.
    /// </summary>
    private void Awake()
    {
        Instance = this;

        _gestureManager = GestureManager.Instance;
        _pointerRayHandler = GazeManager.Instance.PointerRay;

        _dynamicWallLayer = LayerMask.NameToLayer("DynamicWalls");
    }

    private void OnDestroy()
    {
        if (_actionsSubscribed)
        {
            _gestureManager.PrimaryControllerGestureHandler.TriggerPressed -= StartDrawing;
            _gestureManager.PrimaryControllerGestureHandler.TriggerReleased -= StopDrawing;
            _gestureManager.PrimaryControllerGestureHandler.GripPressed -= DestroyWall;
        }
    }

    /// <summary>
    /// Full, Ghost and Line are cycled in order by their values 0 to 2; None, at 99, is never
    /// reached by the cycle.
    /// </summary>
    public enum WallVisibilityState
    {
        Full,
        Ghost,
        Line,
        None = 99
    }
        
    #endregion
}
