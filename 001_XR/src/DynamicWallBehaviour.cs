/*
 * Draws one floor wall that follows the controller pointer each frame, then lets its length and
 * height be typed in. StartDrawing caches the pointer ray and the layer indices, then starts the
 * DrawWall coroutine. DrawWall turns the latest floor hit into an axis-aligned box, snaps to
 * another wall's end when that wall is pointed at, and loops until the manager stops drawing or
 * picks another wall. After that, the typed-value handlers store centimetre input as metres, and
 * the edit-end handlers apply it along the axis chosen while drawing. Trigger callbacks and Update
 * keep a list of overlapping objects, and that list drives the collision colours set by
 * VisibilityStateChanged.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using Solrelia.OpenXR;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Renderer))]
public class DynamicWallBehaviour : MonoBehaviour
{
    #region Fields

    [Header("Wall Colors")]
    [SerializeField] private Color _fullNoCollisionColor = Color.white;
    [SerializeField] private Color _fullWithCollisionColor = Color.red;
    [SerializeField] private Color _ghostWithCollisionColor = Color.cyan;
    [SerializeField] private Color _ghostNoCollisionColor = Color.red;

    [Header("Wall Components")] [Tooltip("Container for wall visual objects (Box and Line Renderer)")] 
    [SerializeField] private Transform _wallObjects;
    [SerializeField] private MeshRenderer _wallRenderer;
    [SerializeField] private MeshRenderer _lineRenderer;
    
    [Header("UI Components")]
    [SerializeField] private Transform _wallLengthDisplay;
    [SerializeField] private Transform _manualWallLengthDisplay;
    [SerializeField] private Transform _wallHeightDisplay;
    [SerializeField] private TMP_Text _wallLengthText;
    [SerializeField] private GameObject _manualWallLengthInput;
    [SerializeField] private TMP_InputField _manualWallLengthInputField;
    [SerializeField] private TMP_InputField _manualWallHeightInputField;
    [SerializeField] private ContentSizeFitter _heightLabelCanvasSizeFitter;
    [SerializeField] private ContentSizeFitter _lengthLabelCanvasSizeFitter;

    [Header("Wall Layer Masks")]
    [SerializeField] private LayerMask _dynamicWallPlacementLayerMask;
    [SerializeField] private LayerMask _dynamicWallLayerMask;
    [SerializeField] private LayerMask _transparentFXLayerMask;
    
    [Header("Collision Layer Mask")]
    [SerializeField] private LayerMask _collisionLayerMask;
    
    /// <summary>
    /// Floor point where the wall starts; the root transform sits at the midpoint between this and
    /// _wallEnd.
    /// </summary>
    private Vector3 _origin = Vector3.zero;
    /// <summary>
    /// Scale for _wallObjects: the signed length on the chosen axis, 0.01 on the other axis, and 1
    /// on y because the height is applied to the box child instead.
    /// </summary>
    private Vector3 _wallScale = Vector3.zero;
    private Vector3 _wallPosition = Vector3.zero;
    private Vector3 _wallEnd = Vector3.zero;

    private GazeRayHandler _pointerRayHandler;
    /// <summary>
    /// Signed length in metres along the chosen axis; its sign records the drawing direction, and a
    /// value of zero on release destroys the wall.
    /// </summary>
    private float _wallLength;
    /// <summary>
    /// Height in metres, applied as the box child's y scale; the manager overwrites it before
    /// drawing starts.
    /// </summary>
    private float _wallHeight = 3;
    /// <summary>
    /// Height typed into the input field, held until OnManualWallHeightEditEnd applies it.
    /// </summary>
    private float _targetWallHeight;
    /// <summary>
    /// Records which world axis DrawWall chose, so OnManualWallLengthEditEnd can reuse it.
    /// </summary>
    private bool _wallAlongX;
    
    private bool _isColliding;
    private bool _isDrawing;
    /// <summary>
    /// Set when drawing ends: true for a wall drawn toward positive x or z, so typed lengths keep
    /// that direction.
    /// </summary>
    private bool _isPositive;

    private Material _wallOpaqueMaterialInstance;
    private Material _wallTransparentMaterialInstance;
    
    private GameObject _originalCollider;

    private Transform _wallObjectTransform;

    /// <summary>
    /// Flips in Update so the stale-collider sweep runs only on every other frame while colliding.
    /// </summary>
    private bool _checkColliders;

    private const string WAYPOINT_TAG = "Waypoint";

    /// <summary>
    /// Last state whose material was applied; it starts at Full, the enum's default value.
    /// </summary>
    private DynamicWallManager.WallVisibilityState _currentVisibilityState;

    /// <summary>
    /// Objects currently overlapping the wall's trigger; the collision ends only when this list is
    /// empty.
    /// </summary>
    private List<GameObject> _intersectingColliders = new List<GameObject>();

    /// <summary>
    /// Layer indices, not masks, derived from the single-layer masks in StartDrawing.
    /// </summary>
    private int _dynamicWallLayerMaskValue;
    private int _transparentFXLayerMaskValue;

    #endregion

    #region Properties

    public Material WallOpaqueMaterialInstance { set => _wallOpaqueMaterialInstance = value; }
    public Material WallTransparentMaterialInstance { set => _wallTransparentMaterialInstance = value; }
    public Vector3 WallEnd => _wallEnd;

    public float WallHeight
    {
        get => _wallHeight;
        set => _wallHeight = value;
    }

    #endregion
    
    #region Methods

    /// <summary>
    /// Returns whichever endpoint is nearer the hit, which lets a new wall snap to an existing one;
    /// a tie returns the origin.
    /// </summary>
    public Vector3 ClosestWallEnd(Vector3 hitPoint)
    {
        var wallEndDistance = Vector3.Distance(hitPoint, _wallEnd);
        var originDistance = Vector3.Distance(hitPoint, _origin);

        return wallEndDistance < originDistance ? _wallEnd : _origin;
    }
    /// <summary>
    /// Re-applies material, colours and layer for the manager's current state and the collision
    /// flag. The material is swapped only when the state differs from the cached one. Colours,
    /// renderer flags and layer are reset on every call, so triggers can call this just to refresh
    /// the collision colour.
    /// </summary>
    public void VisibilityStateChanged()
    {
        var currentState = DynamicWallManager.Instance.CurrentState;
        
        if (_currentVisibilityState != currentState)
        { 
            switch (currentState)
            {
                case DynamicWallManager.WallVisibilityState.Full:
                    _wallRenderer.material = _wallOpaqueMaterialInstance; 
                    break;
                case DynamicWallManager.WallVisibilityState.Ghost:
                    _wallRenderer.material = _wallTransparentMaterialInstance; 
                    break;
                case DynamicWallManager.WallVisibilityState.Line:
                    _wallRenderer.material = _wallTransparentMaterialInstance; 
                    break;
            }
            
            _currentVisibilityState = currentState;
        }

        // Full and Ghost show only the box, on the dynamic-wall layer; the Line case changes these
        // settings below.
        _wallRenderer.enabled = true;
        _lineRenderer.enabled = false;

        _wallRenderer.gameObject.layer = _dynamicWallLayerMaskValue;
        
        switch (_currentVisibilityState)
        {
            case DynamicWallManager.WallVisibilityState.Full:
                _wallRenderer.material.color = _isColliding ? _fullWithCollisionColor : _fullNoCollisionColor;
                return;
            case DynamicWallManager.WallVisibilityState.Ghost:
                _wallRenderer.material.color = _isColliding ? _ghostWithCollisionColor : _ghostNoCollisionColor;
                return;
            case DynamicWallManager.WallVisibilityState.Line:
                // In Line mode the box appears only while colliding and moves to the transparent
                // FX layer, so the line is the visible wall.
                _wallRenderer.enabled = _isColliding;
                
                _lineRenderer.enabled = true;
                _lineRenderer.material.color = _isColliding ? _fullWithCollisionColor : _fullNoCollisionColor;
                _wallRenderer.material.color = _isColliding ? _ghostWithCollisionColor : _ghostNoCollisionColor;
                
                _wallRenderer.gameObject.layer = _transparentFXLayerMaskValue;
                return;
        }
    }
    
    /// <summary>
    /// Must be called after both material instances are set, because the line renderer takes the
    /// opaque copy here. The masks become layer indices through a base-2 log, which assumes each
    /// mask holds exactly one layer: a mask value of 256 gives layer 8.
    /// </summary>
    public void StartDrawing(Vector3 origin)
    {
        _pointerRayHandler = GazeManager.Instance.PointerRay;
        _dynamicWallLayerMaskValue = (int) Mathf.Log(_dynamicWallLayerMask.value, 2);
        _transparentFXLayerMaskValue = (int) Mathf.Log(_transparentFXLayerMask.value, 2);
        
        _lineRenderer.material = _wallOpaqueMaterialInstance;
        _wallLengthDisplay.gameObject.SetActive(true);

        _isDrawing = true;
        _origin = origin;
        StartCoroutine(DrawWall());
    }

    /// <summary>
    /// Input-field handler for a typed length. It is ignored while drawing, because DrawWall
    /// overwrites the length each frame. Centimetres become metres and take the drawing direction:
    /// 150 typed on a wall drawn toward negative x gives -1.5. A string that fails to parse yields
    /// 0. Nothing moves until OnManualWallLengthEditEnd runs.
    /// </summary>
    public void PreciseWallLengthInput(string stringWallLength)
    {
        if(_isDrawing) return;
        
        float.TryParse(stringWallLength, out var lengthAsFloat);
        lengthAsFloat /= 100f;

        _wallLength = _isPositive ? lengthAsFloat : -lengthAsFloat;

        FixLabelCanvas(_lengthLabelCanvasSizeFitter);
    }

    /// <summary>
    /// Stores typed centimetres as metres in _targetWallHeight, so 250 gives 2.5. An unparsable
    /// string yields 0. OnManualWallHeightEditEnd applies the value.
    /// </summary>
    public void ManualWallHeightChanged(string stringWallHeight)
    {
        if(_isDrawing) return;
        
        float.TryParse(stringWallHeight, out var heightAsFloat);
        heightAsFloat /= 100f;

        _targetWallHeight = heightAsFloat;

        FixLabelCanvas(_heightLabelCanvasSizeFitter);
    }

    /// <summary>
    /// Applies _wallLength on the axis chosen while drawing, keeps the other scale axes, and moves
    /// the root to the midpoint. Example: with the origin at x = 2 and a length of -1.5 along x,
    /// scale x becomes -1.5, the root sits at x = 1.25 and the end at x = 0.5.
    /// </summary>
    public void OnManualWallLengthEditEnd()
    {
        if (_wallAlongX)
        {
            _wallObjects.localScale = new Vector3(_wallLength, _wallObjects.localScale.y, _wallObjects.localScale.z);
            transform.localPosition = _origin + new Vector3(_wallLength / 2, 0, 0);
            _wallEnd = _origin + new Vector3(_wallLength, 0, 0);
        }
        else
        {
            _wallObjects.localScale = new Vector3(_wallObjects.localScale.x, _wallObjects.localScale.y, _wallLength);
            transform.localPosition = _origin + new Vector3(0, 0, _wallLength / 2);
            _wallEnd = _origin + new Vector3(0, 0, _wallLength);
        }

        _wallHeightDisplay.position = _wallEnd + new Vector3(0, _wallHeight / 2, 0);
    }

    /// <summary>
    /// Applies the stored typed height. The box child is scaled to the height and raised by half of
    /// it, so its base stays on the floor: 2.5 gives a y scale of 2.5 centred at 1.25. Both labels
    /// move to half height.
    /// </summary>
    public void OnManualWallHeightEditEnd()
    {
        _wallHeight = _targetWallHeight;
        _wallObjectTransform = _wallRenderer.transform;

        _wallObjectTransform.localScale = new Vector3(1, _wallHeight, 1);
        _wallObjectTransform.localPosition = new Vector3(0, _wallHeight / 2, 0);

        _wallHeightDisplay.position = _wallEnd + new Vector3(0, _wallHeight / 2, 0);
        _manualWallLengthDisplay.localPosition = new Vector3(0, _wallHeight / 2, 0);
    }

    public void ShowInputLabels()
    {
        _wallHeightDisplay.gameObject.SetActive(true);
        _manualWallLengthInput.SetActive(true);
    }

    public void HideManualLengthLabel()
    {
        
    }

    /// <summary>
    /// Forces a canvas update, then toggles the fitter off and on so it recomputes its size for the
    /// new label text.
    /// </summary>
    private void FixLabelCanvas(ContentSizeFitter contentSizeFitter)
    {
        Canvas.ForceUpdateCanvases();

        contentSizeFitter.enabled = false;
        contentSizeFitter.enabled = true;
    }

    /// <summary>
    /// Coroutine started by StartDrawing. Each pass reads the pointer ray, rebuilds the wall from
    /// the latest usable hit, then yields one frame.
    /// </summary>
    private IEnumerator DrawWall()
    {
        // Starts at the origin, so a ray that hits nothing or hits another layer leaves a
        // zero-length wall until a floor or wall is pointed at.
        Vector3 mostRecentFloorHit = _origin;
        
        VisibilityStateChanged();
        _targetWallHeight = _wallHeight;

        _wallObjectTransform = _wallRenderer.transform;
        _wallObjectTransform.localScale = new Vector3(1, _wallHeight, 1);
        _wallObjectTransform.localPosition = new Vector3(0, _wallHeight / 2, 0);

        do
        {
            // Set every frame because VisibilityStateChanged, which triggers can call at any time,
            // puts the box back on the dynamic-wall layer.
            _wallRenderer.gameObject.layer = _transparentFXLayerMaskValue;
            
            if (_pointerRayHandler.IsHit)
            {
                if ((_dynamicWallPlacementLayerMask & 1 << _pointerRayHandler.Hit.collider.gameObject.layer) != 0)
                {
                    mostRecentFloorHit = _pointerRayHandler.Hit.point;
                }
                else if ((_dynamicWallLayerMask & 1 << _pointerRayHandler.Hit.collider.gameObject.layer) != 0)
                {
                    // Pointing at another wall snaps this wall's end to that wall's nearer
                    // endpoint.
                    var otherWall = _pointerRayHandler.Hit.collider.gameObject.GetComponentInParent<DynamicWallBehaviour>();
                    mostRecentFloorHit = otherWall.ClosestWallEnd(_pointerRayHandler.Hit.point);
                }
            }

            Vector3 hit = mostRecentFloorHit - _origin;

            _wallScale.y = 1;

            // The wall follows whichever horizontal offset is larger, and a tie goes to x.
            // Example: an offset of (1.234, 0, -0.5) gives an x wall with scale 1.23, a label of
            // 123cm, and _wallLength 1.234, left unrounded.
            if (Mathf.Abs(hit.x) > Mathf.Abs(hit.z) || hit.x == hit.z)  
            {
                _wallScale.x = (float)System.Math.Round((double)hit.x, 2);
                _wallLength = hit.x;
                _wallScale.z = 0.01f;

                // Only reachable when both offsets are 0. It keeps the end off the origin, while
                // _wallLength stays 0 so that release destroys the wall.
                if (hit.x == 0) hit.x = 0.01f;

                _wallPosition = _origin + new Vector3(hit.x / 2, 0, 0);
                _wallEnd = _origin + new Vector3(hit.x, 0, 0);
                
                // The label shows the rounded scale in centimetres, without a sign.
                var wallLengthAbsoluteCM = Mathf.Abs(_wallScale.x * 100f);
                _wallLengthText.text = $"{wallLengthAbsoluteCM}cm";
                _manualWallLengthInputField.text = wallLengthAbsoluteCM.ToString();

                _wallAlongX = true;
            }
            else
            {
                _wallScale.z = (float)System.Math.Round((double)hit.z, 2);
                _wallLength = hit.z;
                _wallScale.x = 0.01f;
                _wallPosition = _origin + new Vector3(0, 0, hit.z / 2);
                _wallEnd = _origin + new Vector3(0, 0, hit.z);
                
                var wallLengthAbsoluteCM = Mathf.Abs(_wallScale.z * 100f);
                _wallLengthText.text = $"{wallLengthAbsoluteCM}cm";
                _manualWallLengthInputField.text = wallLengthAbsoluteCM.ToString();

                _wallAlongX = false;
            }

            // The labels sit at the wall end, halfway up the wall.
            var heightDisplayOffset = new Vector3(0, _wallHeight / 2, 0);
            _wallLengthDisplay.position = _wallEnd + heightDisplayOffset;
            _wallHeightDisplay.position = _wallEnd + heightDisplayOffset;
            _manualWallLengthDisplay.localPosition = heightDisplayOffset;

            _manualWallHeightInputField.text = Mathf.Abs(_wallHeight * 100).ToString();
            _wallObjects.localScale = _wallScale;
            
            transform.localPosition = _wallPosition;

            // The loop runs at least once. It stops when the manager's drawing flag clears or
            // another wall becomes current.
            yield return null;
        } while (DynamicWallManager.Instance.IsDrawing && DynamicWallManager.Instance.CurrentWall == this);
        
        // After release, the box returns to the dynamic-wall layer, the live length label gives
        // way to the input labels, and the sign of the length is kept for typed edits.
        _wallRenderer.gameObject.layer = _dynamicWallLayerMaskValue;
        
        _wallLengthDisplay.gameObject.SetActive(false);
        ShowInputLabels();
        
        _isDrawing = false;

        _isPositive = _wallLength > 0;

        // A wall that never left its origin is removed through the manager, which also drops it
        // from the wall list.
        if (_wallLength == 0) DynamicWallManager.Instance.WallSelfDestruct(this);
    }

    /// <summary>
    /// Counts an overlap only for objects on the collision mask that carry neither ignored tag; an
    /// object already in the list is not added twice.
    /// </summary>
    private void OnTriggerEnter(Collider other)
    {
        if ((_collisionLayerMask & 1 << other.gameObject.layer) == 0) return;

        var tag = other.gameObject.tag;
        
        if (tag == "CenterOfVision" || tag == WAYPOINT_TAG) return;

        if (!_intersectingColliders.Contains(other.gameObject))
        {
            _intersectingColliders.Add(other.gameObject);
        }

        _isColliding = true;
        VisibilityStateChanged();
    }

    /// <summary>
    /// Removes the object from the list and clears the collision only when no other overlap
    /// remains, so two overlaps need two exits.
    /// </summary>
    private void OnTriggerExit(Collider other)
    {
        if ((_collisionLayerMask & 1 << other.gameObject.layer) == 0) return;

        if (_intersectingColliders.Contains(other.gameObject)) _intersectingColliders.Remove(other.gameObject);
        
        if(_intersectingColliders.Count > 0) return;
        
        _isColliding = false;
        VisibilityStateChanged();
    }
    
    /// <summary>
    /// While colliding, on every other frame, drops list entries whose objects compare equal to
    /// null after being destroyed. If no entries remain, it clears the collision.
    /// </summary>
    private void Update()
    {
        // for some reason, triggers were being blocked by colliders once init. I couldn't determine why.

        if (_checkColliders && _isColliding)
        {
            if (_intersectingColliders.Count > 0)
            {
                for (int i = _intersectingColliders.Count - 1; i >= 0; i--)
                {
                    if (_intersectingColliders[i] == null)
                    {
                        _intersectingColliders.RemoveAt(i);
                    }
                }

                if (_intersectingColliders.Count == 0)
                {
                    _isColliding = false;
                    VisibilityStateChanged();
                }
            }
            
            _checkColliders = false;
        }
        else _checkColliders = true;
    }

    #endregion
}
