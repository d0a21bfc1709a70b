/*
 * Keeps a model floating in front of the main camera while a hidden cube, sized from the model's
 * child mesh bounds, outlines it. On enable it subscribes to the primary controller's trigger and
 * touchpad and starts `ResizeBoundingBox`. That coroutine sets the follow distance, and `Update`
 * then moves the object each frame. The trigger fixes the model where it is. The touchpad first
 * starts `DropToFloor`, which settles the model on the floor. Both handlers disable the component,
 * which stops following, and then refresh navigation meshes, quad trees in transition mode and the
 * minimap.
 */
using System.Collections;
using Solrelia.Minimap;
using Solrelia.OpenXR;
using UnityEngine;

public class PositionModelBehaviour : MonoBehaviour
{
    [SerializeField]
    private Material boxMaterial;

    /// <summary>
    /// Extra size added to each axis of the box so that it sits slightly outside the mesh;
    /// `DropToFloor` subtracts it again.
    /// </summary>
    private const float PADDING = 0.01f;

    private GameObject _box;
    private Transform _cameraTrans;
    
    /// <summary>
    /// Stays 0 until `ResizeBoundingBox` has measured the mesh, so `Update` does not move the
    /// object before that.
    /// </summary>
    private float _distance;

    public void SetBoxParent(Transform parent)
    {
        // Grows the local scale so the padding keeps its world size under a scaled parent. For
        // example, with a parent lossy scale of 0.5, 0.01/0.5 − 0.01 = 0.01 is added to each axis.
        // Only the parent's x scale is read.
        if (parent.lossyScale.x != 1.0f)
        {
            var invScale = PADDING / parent.lossyScale.x - PADDING;
            var bigger = _box.transform.localScale;
            bigger.x += invScale;
            bigger.y += invScale;
            bigger.z += invScale;
            _box.transform.localScale = bigger;
        }

        // Passing false keeps the local scale just computed instead of preserving the world
        // transform.
        _box.transform.SetParent(parent, false);
        _box.transform.localRotation = Quaternion.identity;
    }

    public void SetMaterial(Material boundingboxMaterial) 
    {
        boxMaterial = boundingboxMaterial;
        _box.GetComponent<MeshRenderer>().material = boxMaterial;
    }

    /// <summary>
    /// Needs `_cameraTrans`, which is set in `Start`, and a `_distance` from the resize. With
    /// `_distance` still 0 it moves the object onto the camera position.
    /// </summary>
    public void ResetPositionOnly()
    {
        var pos = _cameraTrans.position + _cameraTrans.forward * _distance;
        transform.position = pos;
    }

    private IEnumerator DropToFloor()
    {
        var velocity = Vector3.zero;
        var target = transform.position;
        // Half the box height, so the box's bottom face lands at y = 0. For example, a local scale
        // y of 0.31 under identity rotation gives (0.31 − 0.01)/2 = 0.15. This is then scaled by
        // the ratio of lossy to local x scale, to account for a scaled parent.
        target.y = (Mathf.Abs((_box.transform.rotation * _box.transform.localScale).y) - PADDING) / 2.0f;
        target.y *= _box.transform.lossyScale.x / _box.transform.localScale.x;
        // SmoothDamp only approaches the target, so the loop stops within 2 mm and then snaps
        // exactly.
        while (Mathf.Abs(transform.position.y - target.y) > 0.002f)
        {
            transform.position = Vector3.SmoothDamp(transform.position, target, ref velocity, 0.4f);
            yield return null;
        }
        transform.position = target;
        if (NavigationManager.Instance != null)
        {
            NavigationManager.Instance.RefreshMeshes();
        }
        if (ApplicationManager.Instance.IsTransitionMode)
        {
            var go = GameObject.Find("ApplicationManagers");
            go.GetComponent<XR.RoomTransition.TransitionManager>().ActivateQuadTrees();
        }
        MinimapManager.Instance.UpdateMapRender();
    }

    private IEnumerator ResizeBoundingBox()
    {
        XR.Assembly.MeshNodeViewModel nodeVM = null;
        do
        {
            nodeVM = GetComponentInChildren<XR.Assembly.MeshNodeViewModel>();
            if (nodeVM == null)
            {
                yield return null;
            }
        } while (nodeVM == null);

        Transform trans = nodeVM.transform;

        // Bounds size is multiplied by the uniform x lossy scale only. For example, bounds (2,
        // 0.5, 0.3) at scale 1 become (2.01, 0.51, 0.31) after padding, giving a `_distance` of
        // 2.01.
        Vector3 scale = nodeVM.RendererBounds.size * trans.lossyScale.x;
        var pad = new Vector3(PADDING, PADDING, PADDING);
        scale += pad;
        // Keeps the model at least 1 unit from the camera, and farther when its largest side is
        // longer.
        _distance = Mathf.Max(1 /*min dist*/, scale.x, scale.y, scale.z);

        _box.transform.localScale = scale;
        _box.transform.rotation = trans.rotation;
        // The box is only shown if the component is still enabled when the mesh finally appears.
        _box.SetActive(enabled);
    }
    
    private void TouchpadHandler() 
    {
        // The coroutine is started before disabling because disabling the component does not stop
        // coroutines already running on it.
        StartCoroutine(DropToFloor());
        enabled = false;
    }

    private void TriggerHandler()
    {
        enabled = false;
        if (NavigationManager.Instance != null)
        {
            NavigationManager.Instance.RefreshMeshes();
           
        }

        if (ApplicationManager.Instance.IsTransitionMode)
        {
            var go = GameObject.Find("ApplicationManagers");
            if (go != null)
            {
                var tm = go.GetComponent<XR.RoomTransition.TransitionManager>();
                if (tm != null)
                {
                    tm.ActivateQuadTrees();
                }
            }
        }
        MinimapManager.Instance.UpdateMapRender();
    }
	
    private void Awake()
    {
        _box = GameObject.CreatePrimitive(PrimitiveType.Cube);
        _box.name = "BoundingBox";
        // Removing the collider keeps the outline box out of physics and raycasts.
        var boxCollider = _box.GetComponent<BoxCollider>();
        if (boxCollider)
        {
            Destroy(boxCollider);
        }
        _box.SetActive(false);
        // Uses whatever material was assigned in the inspector at Awake; `SetMaterial` replaces it
        // later.
        _box.GetComponent<MeshRenderer>().material = boxMaterial;
        _box.transform.localPosition = Vector3.zero;
        _box.transform.SetParent(transform, false);
    }
    private void OnDestroy()
    {
        Destroy(_box);
    }
    
    private void OnDisable()
    {
        GestureManager.Instance.PrimaryControllerGestureHandler.TriggerPressed -= TriggerHandler;
        GestureManager.Instance.PrimaryControllerGestureHandler.TouchPressed -= TouchpadHandler;
        _box.SetActive(false);
        // Brings the box back under this object in case `SetBoxParent` moved it elsewhere.
        _box.transform.parent = transform;
    }
    private void OnEnable()
    {
        GestureManager.Instance.PrimaryControllerGestureHandler.TriggerPressed += TriggerHandler;
        GestureManager.Instance.PrimaryControllerGestureHandler.TouchPressed += TouchpadHandler;
        StartCoroutine(ResizeBoundingBox());
    }
    private void Start()
    {
        _cameraTrans = Camera.main.transform;
    }
	
    private void Update()
    {
        // Following only runs while enabled and after the first resize has set `_distance`.
        if (_distance > 0)
        {
            var pos = _cameraTrans.position + _cameraTrans.forward * _distance;
            transform.position = pos;
        }
    }
}
