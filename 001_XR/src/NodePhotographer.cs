/*
 * Renders a thumbnail sprite of an object with a dedicated camera. GetThumbnail starts the
 * GenerateThumbnailForObject coroutine and polls _isPhotographing until the coroutine sets
 * _result. The coroutine computes _bounds, moves the object's hierarchy to the NodePhoto layer and
 * temporarily enables hidden CADModel renderers. It then zeroes the object's rotation, places the
 * camera from the bounds and renders. Last, it copies the render texture into a sprite and
 * restores renderers, rotation and layers. These fields carry state between the calls.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using XR.Assembly;
using XR.ProductionLayout;
using XR.Utility;

public class NodePhotographer : MonoBehaviour
{
    [SerializeField] private Camera _photoCam;

    /// <summary>
    /// Set in Awake, so it is available only after this component has awoken.
    /// </summary>
    public static NodePhotographer Instance { get; private set; }

    private const string PHOTO_LAYER = "NodePhoto";
    
    private bool _isPhotographing;
    /// <summary>
    /// Maps each GameObject moved to the photo layer to the layer it had before, so ResetLayers can
    /// restore it. The ContainsKey checks keep the first recorded layer if an object is visited
    /// twice.
    /// </summary>
    private Dictionary<GameObject, int> _oldLayers = new Dictionary<GameObject, int>();
    private Bounds _bounds;

    Sprite _result;

    void Awake()
    {
        Instance = this;
        _photoCam.gameObject.SetActive(false);
    }

    /// <summary>
    /// Waits by polling the flag every 60 ms instead of awaiting the coroutine. The sprite is read
    /// and _result is cleared, so the next call does not return a stale image.
    /// </summary>
    public async Task<Sprite> GetThumbnail(Transform objectTransform, bool guidesGroup)
    {
        _isPhotographing = true;
        StartCoroutine(GenerateThumbnailForObject(objectTransform, guidesGroup));
        while (_isPhotographing)
            await Task.Delay(60);

        Sprite s = _result;
        _result = null;
        return s;
    }
    
    public IEnumerator GenerateThumbnailForObject(Transform targetTransform, bool guidesGroup)
    {
        Renderer[] renderers = targetTransform.GetComponentsInChildren<Renderer>(true);
        List<Renderer> disabledRenderers = new List<Renderer>();
        int photoLayerNumber = LayerMask.NameToLayer(PHOTO_LAYER);

        // For a group, the bounds enclose the CADModel renderers and every child moves to the
        // photo layer. Otherwise the bounds come from the component's bounding box mesh, and only
        // the node's CADModel children move.
        if (guidesGroup)
        {
            ManuallyCalculateBounds(renderers, out disabledRenderers);
            SetLayer(targetTransform, photoLayerNumber);
        }
        else
        {
            var component = targetTransform.GetComponent<ComponentInstance>();
            CADNode node = AssemblyDictionary.Instance.GetNode(targetTransform);
            Bounds boxBounds = component.BoundingBoxMeshBounds;
            var boundsSize = boxBounds.size;
            // A box whose size magnitude is under 0.001 is scaled up 1000 times around the same
            // center. For example, a size of (0.0005, 0, 0) becomes (0.5, 0, 0), so the camera
            // distance below is not close to zero.
            if (boundsSize.magnitude < 0.001f)
            {
                boundsSize *= 1000;
            }
            var boundsCenter = boxBounds.center;
            _bounds = new Bounds(boundsCenter, boundsSize);

            SetLayer(node, photoLayerNumber);
            // ensure all the CAD renderers are enabled
            foreach (Renderer renderer in renderers)
            {
                // Hidden CADModel renderers are switched on for the render and recorded, so they
                // are switched off again afterwards.
                if (!renderer.enabled && renderer.gameObject.layer == LayerMask.NameToLayer("CADModel"))
                {
                    disabledRenderers.Add(renderer);
                    renderer.enabled = true;
                }
            }
        }

        // The camera is active only for this render. The target's world rotation is zeroed before
        // Render and restored right after, so the view angle does not depend on how the object is
        // currently turned.
        _photoCam.gameObject.SetActive(true);
        // store local rotation
        Vector3 rotation = targetTransform.eulerAngles;

        // set local rotation to forward
        targetTransform.eulerAngles = Vector3.zero;

        // The camera distance is extents magnitude × 0.7 / sin(fov/2). Example: extents magnitude
        // 1 and fov 60° give 0.7 / 0.5 = 1.4. The camera is then offset 1.4 back, up and right,
        // which is about 2.42 from the center.
        const float surroundedLopped = 0.7f;
        // calculate position and look at for camera
        var biggestDistance = _bounds.extents.magnitude * surroundedLopped / Mathf.Sin(Mathf.Deg2Rad * _photoCam.fieldOfView / 2f);
        _photoCam.transform.position =
            _bounds.center + Vector3.back * biggestDistance + Vector3.up * biggestDistance + Vector3.right * biggestDistance;
        _photoCam.transform.LookAt(_bounds.center);

        // render
        _photoCam.Render();
        // reset local rotation
        targetTransform.eulerAngles = rotation;

        // save render texture to a new tex2d
        RenderTexture rTex = _photoCam.targetTexture;

        // The texture takes the render texture's size and graphics format with a single mip, so
        // Graphics.CopyTexture gets a matching destination.
        Texture2D tex = new Texture2D(rTex.width, rTex.height, rTex.graphicsFormat, 1,
            UnityEngine.Experimental.Rendering.TextureCreationFlags.None);
        yield return new WaitForEndOfFrame(); // DONT REMOVE
        RenderTexture.active = rTex;
        Graphics.CopyTexture(rTex, tex);
        tex.Apply();

        // The sprite covers the whole texture, with its pivot at the bottom-left corner.
        _result = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0, 0));

        _photoCam.gameObject.SetActive(false);

        // Cleanup runs before the flag is cleared, so GetThumbnail returns only once renderers and
        // layers are back.
        foreach (Renderer renderer in disabledRenderers)
        {
            renderer.enabled = false;
        }

        ResetLayers();
        _isPhotographing = false;
    }

    /// <summary>
    /// Switches on and records hidden CADModel renderers, replacing the caller's list through the
    /// out parameter. The bounds start from the first renderer, whatever its layer, and grow to
    /// include every CADModel renderer. With no renderers, _bounds keeps the value from the
    /// previous photo.
    /// </summary>
    private void ManuallyCalculateBounds(Renderer[] renderers, out List<Renderer> disabledRenderers)
    {
        disabledRenderers = new List<Renderer>();
        foreach (var renderer in renderers)
        {
            if (!renderer.enabled && renderer.gameObject.layer == LayerMask.NameToLayer("CADModel") && !disabledRenderers.Contains(renderer))
            {
                disabledRenderers.Add(renderer);
                renderer.enabled = true;
            }
        }
        if(renderers.Length != 0)
        {
            _bounds = renderers[0].bounds;
            for(int i=0; i < renderers.Length; i++)
            {
                if (renderers[i].gameObject.layer == LayerMask.NameToLayer("CADModel"))
                {
                    _bounds.Encapsulate(renderers[i].bounds);
                }
            }
        }
    }

    /// <summary>
    /// Node overload: moves only descendants on the CADModel layer, inactive ones included.
    /// </summary>
    private void SetLayer(CADNode node, int layerNumber)
    {
        int cadModelLayer = LayerMask.NameToLayer("CADModel");
        GameObject gameObject;

        foreach (var child in node.Transform.GetComponentsInChildren<Transform>(true))
        {
            gameObject = child.gameObject;
            if (!_oldLayers.ContainsKey(gameObject) && gameObject.layer == cadModelLayer)
            {
                _oldLayers.Add(gameObject, gameObject.layer);
                gameObject.layer = layerNumber;
            }
        }
    }

    /// <summary>
    /// Transform overload: moves every descendant, inactive ones included, whatever its layer.
    /// </summary>
    private void SetLayer(Transform transform, int layerNumber)
    {
        GameObject gameObject;
        
        foreach (var child in transform.GetComponentsInChildren<Transform>(true))
        {
            gameObject = child.gameObject;
            if (!_oldLayers.ContainsKey(gameObject))
            {
                _oldLayers.Add(gameObject, gameObject.layer);
                gameObject.layer = layerNumber; // Set the new layers
            }
        }
    }

    /// <summary>
    /// Entries whose GameObject was destroyed meanwhile compare equal to null and are skipped. The
    /// map is cleared so the next photo starts empty.
    /// </summary>
    private void ResetLayers()
    {
        foreach (var layer in _oldLayers)
        {
            if (layer.Key != null)
            {
                layer.Key.layer = layer.Value;
            }
        }
        _oldLayers.Clear();
    }
}
