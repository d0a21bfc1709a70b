/*
 * Draws a tooltip label joined by a line to a point on a controller, and manages its text,
 * visibility and timed hiding. Callers run Initialise once and attach the origin node with
 * SetOriginNodeParent, then show text through SetMessage; default text can be stored and restored
 * later. Every frame, Update reapplies the label pivot for the current orientation and rebuilds
 * the line from the label node through an elbow point to the origin node. It also applies any
 * pending timed disable. The origin node lives under another parent, so its renderer is switched
 * by hand in OnEnable, OnDisable and the line recalculation, with _lineEnabled holding the wanted
 * line state.
 */
using System.Collections;
using UnityEngine;
using TMPro;
using XR.General;

public class ControllerTooltip : MonoBehaviour
{
    [SerializeField] private LineRenderer _line;
    [SerializeField] private ControllerTooltipOrientation _orientation = ControllerTooltipOrientation.Left;
    [SerializeField] private float _elbowOffset = 0.05f;

    [Header("Custom Elbow Transform")]
    [SerializeField] private Transform _customElbowTransform;

    [Header("Origin Node")]
    [SerializeField] private Transform _originNode;
    [SerializeField] private Renderer _originNodeRenderer;

    [Header("Label Node")]
    [SerializeField] private Transform _labelNode;
    [SerializeField] private Renderer _labelNodeRenderer;
    
    [SerializeField] private RectTransform _labelRectTransform;
    [SerializeField] private TextMeshProUGUI _titleText;
    [SerializeField] private TextMeshProUGUI _bodyText;

    public Transform LabelNode => _labelNode;

    /// <summary>
    /// Text brought back by RestoreDefaultMessage; when both are empty there is no default, and
    /// restoring hides the tooltip instead.
    /// </summary>
    private string
        _defaultTitleText = string.Empty,
        _defaultBodyText = string.Empty;

    /// <summary>
    /// Absolute Time.time at which Update deactivates the tooltip; any value of zero or below means
    /// no timed disable is pending.
    /// </summary>
    private float _timeToDisable = -1f;

    private bool _hasInitialised = false;
    /// <summary>
    /// Gate checked by SetTooltipActive: while false the tooltip can still be hidden but never
    /// shown.
    /// </summary>
    private bool _validTooltip = true;
    /// <summary>
    /// Last value given to SetLineActive, so OnEnable and OnDisable can turn the origin node
    /// renderer on or off to match.
    /// </summary>
    private bool _lineEnabled = false;
    /// <summary>
    /// Set when a layout rebuild was asked for while inactive; OnEnable replays it, because a
    /// coroutine cannot start on an inactive object.
    /// </summary>
    private bool _canvasRebuildRequested = false;

    /// <summary>
    /// One-time setup guarded by _hasInitialised: the line gets three points in this transform's
    /// local space, and the origin renderer stays hidden until the line is turned on. A layout
    /// rebuild is also requested, deferred if the object is inactive.
    /// </summary>
    public void Initialise()
    {
        if (_hasInitialised == false)
        {
            _line.positionCount = 3;
            _line.useWorldSpace = false;
            _originNodeRenderer.enabled = false;
            
            RequestCanvasRebuild();

            _hasInitialised = true;
        }
    }
    
    private void OnEnable()
    {
        if (_lineEnabled)
        {
            _originNodeRenderer.enabled = true;
        }

        if (_canvasRebuildRequested)
        {
            RequestCanvasRebuild();
        }
    }
    
    /// <summary>
    /// SetOriginNodeParent moves the origin node elsewhere, so it does not hide along with this
    /// object and its renderer must be turned off here.
    /// </summary>
    private void OnDisable()
    {
        if (_lineEnabled)
        {
            _originNodeRenderer.enabled = false;
        }
    }

    // Set the ControllerTooltip's Transforms to match the LabelNode of the ControllerTooltip that was passed in.
    // This is used to orient ControllerTooltip's on the Back Buttons
    public void MatchControllerTooltipTransform(ControllerTooltip tooltipToMatch)
    {
        _labelNode.transform.SetPositionAndRotation(tooltipToMatch.LabelNode.position, tooltipToMatch.LabelNode.rotation);
        // Recompute at once so the line follows the moved label without waiting for the next
        // Update.
        RecalculateLineRendererPositions();
    }

    public void SetMessage(ControllerTooltipMessage messageObject, bool isDefaultMessage = false)
    {
        SetMessage(messageObject.Title, messageObject.Body, isDefaultMessage);
    }

    /// <summary>
    /// Showing text always also tries to activate the tooltip, which SetTooltipActive refuses while
    /// the tooltip is marked invalid; the defaults are replaced only when isDefaultMessage is true.
    /// </summary>
    public void SetMessage(string titleText, string bodyText, bool isDefaultMessage = false)
    {
        _titleText.text = titleText;
        _bodyText.text = bodyText;

        SetTooltipActive(true);

        if (isDefaultMessage)
        {
            SetDefault(titleText, bodyText);
        }
    }

    /// <summary>
    /// Moves the origin node under the given controller part and resets it to that part's local
    /// origin before activating it; it is renamed after this tooltip.
    /// </summary>
    public void SetOriginNodeParent(Transform parent)
    {
        _originNode.name = "OriginNode-" + name;
        _originNode.SetParent(parent);
        _originNode.localPosition = Vector3.zero;
        _originNode.gameObject.SetActive(true);
    }

    private void SetDefault(string defaultTitle, string defaultBody)
    {
        _defaultTitleText = defaultTitle;
        _defaultBodyText = defaultBody;
    }

    /// <summary>
    /// With no stored default the tooltip is hidden; otherwise the defaults are shown again,
    /// passing false so they are not stored a second time.
    /// </summary>
    public void RestoreDefaultMessage()
    {
        if (string.IsNullOrEmpty(_defaultTitleText) && string.IsNullOrEmpty(_defaultBodyText))
        {
            SetTooltipActive(false);
            return;
        }

        SetMessage(_defaultTitleText, _defaultBodyText, false);
    }

    public void ClearDefaultMessage()
    {
        _defaultTitleText = string.Empty;
        _defaultBodyText = string.Empty;
    }

    public void SetValidTooltip(bool validTooltip)
    {
        _validTooltip = validTooltip;
    }

    public void SetTooltipActive(bool active)
    {
        // Hiding is always allowed and showing only when _validTooltip is true, so
        // SetValidTooltip(false) followed by SetMessage leaves the tooltip hidden.
        if (!active || _validTooltip)
        {
            gameObject.SetActive(active);
            // After SetActive the object may still be inactive through a parent, so the origin
            // renderer is touched only when the object is really active; when hiding, OnDisable
            // covers the renderer if the line is on.
            if (gameObject.activeInHierarchy)
            {
                _originNodeRenderer.enabled = active;
            }

            RequestCanvasRebuild();
        }
    }

    /// <summary>
    /// Switches the line object and the label node renderer together; the origin renderer follows
    /// only while this object is active in the hierarchy, and otherwise OnEnable applies the stored
    /// flag later.
    /// </summary>
    public void SetLineActive(bool active)
    {
        _line.gameObject.SetActive(active);
        _labelNodeRenderer.enabled = active;

        if (gameObject.activeInHierarchy)
        {
            _originNodeRenderer.enabled = active;
        }

        _lineEnabled = active;
    }

    /// <summary>
    /// The pivot goes on the label edge nearest the node so the label grows away from it: Above
    /// uses bottom-centre (0.5, 0) and extends upward, while Left uses the right edge (1, 0.5) and
    /// extends left. Any other value keeps the centre.
    /// </summary>
    private void SetLabelCanvasOrientation(ControllerTooltipOrientation orientation)
    {
        var pivotAnchorToUse = Vector2.one / 2;
        
        switch (orientation)
        {
            case ControllerTooltipOrientation.Above:
                pivotAnchorToUse = new Vector2(0.5f, 0);
                break;
            case ControllerTooltipOrientation.Below:
                pivotAnchorToUse = new Vector2(0.5f, 1f);
                break;
            case ControllerTooltipOrientation.Left:
                pivotAnchorToUse = new Vector2(1f, 0.5f);
                break;
            case ControllerTooltipOrientation.Right:
                pivotAnchorToUse = new Vector2(0f, 0.5f);
                break;
        }

        _labelRectTransform.pivot = pivotAnchorToUse;
        _orientation = orientation;
    }

    /// <summary>
    /// In mixed-reality mode the line has two points, label to elbow, and the origin node stays
    /// hidden. Otherwise a third point reaches the origin node, converted from world space into
    /// this transform's space because the line uses local coordinates.
    /// </summary>
    private void RecalculateLineRendererPositions()
    {
        var isMRMode = ControllerTooltipsManager.Instance.IsInMixedRealityMode;
        _line.positionCount = isMRMode ? 2 : 3;

        _line.SetPosition(0, _labelNode.localPosition);
        _line.SetPosition(1, GetElbowPosition());
        if (!isMRMode)
        {
            _line.SetPosition(2, transform.InverseTransformPoint(_originNode.position));
        }

        // This runs every frame from Update, so it overrides earlier renderer changes, such as
        // EnsureNodeDisabled, while the tooltip is active.
        _originNodeRenderer.enabled = !isMRMode && _line.gameObject.activeSelf;
    }
    
    private Vector3 NodeRepositioner(Vector3 currentPosition, float xChange, float yChange, float zChange)
    {
        Vector3 newPosition = currentPosition;
        newPosition.x += xChange;
        newPosition.y += yChange;
        newPosition.z += zChange;
        return newPosition;
    }

    /// <summary>
    /// Offsets are added to the current local positions, so each call shifts the nodes again; the
    /// case is picked by the name of the label node's parent, and unmatched names change nothing.
    /// </summary>
    private void InitialiseTooltipsPositionsFocus3()
    {
        if (_line.positionCount != 3)
        {
            _line.positionCount = 3;
        }

        if (_labelNode.parent == null || _labelNode.parent.name == null)
        {
            return;
        }


        switch (_labelNode.parent.name)
        {
            case "ControllerTooltip-Pointer-AdditionalButton":
                _labelNode.localPosition = NodeRepositioner(_labelNode.localPosition, 0f, 0.02f, 0.02f);
                break;
            case "ControllerTooltip-Pointer-DirectionalInput":
                _labelNode.localPosition = NodeRepositioner(_labelNode.localPosition, 0f, 0.02f, 0.04f);
                _originNode.localPosition = NodeRepositioner(_originNode.localPosition, 0f, 0.01f, 0.002f);
                break;
            case "ControllerTooltip-Pointer-Trigger":
                _originNode.localPosition = NodeRepositioner(_originNode.localPosition, 0f, -0.00375f, -0.002f);
                break;
            case "ControllerTooltip-Pointer-MenuButton":
                _labelNode.localPosition = NodeRepositioner(_labelNode.localPosition, 0f, 0.03f, 0f);
                _originNode.localPosition = NodeRepositioner(_originNode.localPosition, 0f, 0f, 0f);
                break;
            case "ControllerTooltip-Pointer-Grip":
                _originNode.localPosition = NodeRepositioner(_originNode.localPosition, 0f, 0.002f, 0f);
                break;
        }
    }
    
    private void InitialiseToolTipsPositionsVive()
    {
        if (_line.positionCount != 3)
        {
            _line.positionCount = 3;
        }
        
        // Limitation to Vive: when facing away from the player, the direction is reversed
        if (_labelNode.parent?.name != null)
        {
            if (_labelNode.parent.name.Equals("ControllerTooltip-Pointer-DirectionalInput"))
            {
                _labelNode.localPosition = NodeRepositioner(_labelNode.localPosition, 0f, 0.03f, 0f);
                _originNode.localPosition = NodeRepositioner(_originNode.localPosition, -0.012f, -0.008f, 0f);
            }
        }
    }

    /// <summary>
    /// Picks per-device offsets from the current platform; other platforms keep the positions as
    /// set up.
    /// </summary>
    private void InitialiseTooltipsPositions()
    {
        var deviceType = BaseDeviceManager.Instance.CurrentDevicePlatform;
        
        switch (deviceType)
        {
            case XRServer.DevicePlatform.Vive:
                InitialiseToolTipsPositionsVive();
                break;
            case XRServer.DevicePlatform.HTCFocus3:
                InitialiseTooltipsPositionsFocus3();
                break;
        }
    }

    private void Update()
    {
        SetLabelCanvasOrientation(_orientation);
        RecalculateLineRendererPositions();

        // Example: DisableAfterElapsedTime(3) at Time.time 10 stores 13, so the first frame after
        // 13 deactivates the object and resets the sentinel to -1.
        if (_timeToDisable > 0 && Time.time > _timeToDisable)
        {
            gameObject.SetActive(false);
            _timeToDisable = -1f;
        }
    }

    /// <summary>
    /// A custom elbow transform's local position is used as is. Otherwise the elbow sits
    /// _elbowOffset away from the label, on the side opposite the orientation; for example, Left
    /// with the label at (-0.1, 0, 0) and an offset of 0.05 gives (-0.05, 0, 0).
    /// </summary>
    private Vector3 GetElbowPosition()
    {
        Vector3 elbowOffset = Vector3.zero;
        if(_customElbowTransform != null)
        {
            
            return _customElbowTransform.localPosition;
        }
        
        switch (_orientation)
        {
            case ControllerTooltipOrientation.Above:
                elbowOffset = Vector3.back * _elbowOffset; // Convert to local coordinate system 
                break;
            case ControllerTooltipOrientation.Below:
                elbowOffset = Vector3.forward * _elbowOffset; // Convert to local coordinate system
                break;
            case ControllerTooltipOrientation.Left:
                elbowOffset = Vector3.right * _elbowOffset; 
                break;
            case ControllerTooltipOrientation.Right:
                elbowOffset = Vector3.left * _elbowOffset;
                break;
        }

        return _labelNode.transform.localPosition + elbowOffset;
    }

    /// <summary>
    /// StartCoroutine cannot run on an inactive GameObject, so the request is parked in
    /// _canvasRebuildRequested for OnEnable.
    /// </summary>
    private void RequestCanvasRebuild()
    {
        if (gameObject.activeInHierarchy)
        {
            StartCoroutine(ForceUpdateCanvas());
        }
        else
        {
            _canvasRebuildRequested = true;
        }
    }

    // quick hack to fix spacing issue between canvas components 
    private IEnumerator ForceUpdateCanvas()
    {
        // Rebuilds now and again one frame later, after the text and layout components have had a
        // frame to settle their sizes.
        UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(_labelRectTransform);
        yield return null;
        UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(_labelRectTransform);
    }

    /// <summary>
    /// Stores an absolute deadline; a result of zero or less, such as from a large negative time,
    /// never triggers.
    /// </summary>
    public void DisableAfterElapsedTime(float time)
    {
        _timeToDisable = Time.time + time;
    }

    /// <summary>
    /// Hides the origin renderer without changing _lineEnabled, so OnEnable or the next line
    /// recalculation can turn it back on.
    /// </summary>
    public void EnsureNodeDisabled()
    {
        _originNodeRenderer.enabled = false;
    }
}
