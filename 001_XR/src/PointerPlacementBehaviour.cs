/*
 * Lets the local user place and remove pins on CAD geometry with the primary trigger. It mirrors
 * each creation and deletion to the server through RPCs and tracks its own pins by a locally
 * increasing index. Initialize hooks SetActive to the multi-user pointer action, and SetActive
 * adds or removes the trigger handler. Start must already have run so that the gesture manager is
 * set, and the network behaviour must be supplied before any pin is placed or cleared.
 */
using Solrelia.OpenXR;
using System.Collections.Generic;
using UnityEngine;
using XR.Assembly;
using XR.ProductionLayout;
using XR.CharactersPosed;
using XR.Measurement;

/// <summary>
/// Primary handling logic for placing the CAD pointer pins and their router messages.
/// </summary>
public class PointerPlacementBehaviour : MonoBehaviour
{
    [SerializeField]
    private ControllerTooltipMessage _pointerPinPlacementTooltipMessage = null;

    private GestureManager _gestureManager = null;
    private GazeRayHandler _pointerRayHandler = null;
    private XRServer.UserNetworkBehaviour _userNetworkBehaviour = null;
    /// <summary>
    /// Holds only pins this user placed, keyed by the same index that is sent to the server.
    /// </summary>
    private Dictionary<int, GameObject> _pointerPinDictionary = new Dictionary<int, GameObject>();
    private int _cadModelLayer;
    private int _pointerPinLayer;
    /// <summary>
    /// Never reused, so a deleted pin's index cannot collide with a new pin's index.
    /// </summary>
    private int _nextPointerPinIndex = 0;

    public static PointerPlacementBehaviour Instance { get; private set; }
    /// <summary>
    /// Also read by each pin when deciding whether gaze should show its name.
    /// </summary>
    public bool Active { get; private set; } = false;

    public void Initialize(XRServer.UserNetworkBehaviour userNetworkBehaviour)
    {
        _userNetworkBehaviour = userNetworkBehaviour;
        // Each call adds another subscription, so this is meant to be called once.
        MultiUserManager.Instance.TransmittingPointerAction += SetActive;
    }

    public void SetActive(bool active)
    {
        Active = active;

        if (Active)
        {
            _gestureManager.PrimaryControllerGestureHandler.TriggerPressed += PointerPinPlacement;
        }
        else
        {
            _gestureManager.PrimaryControllerGestureHandler.TriggerPressed -= PointerPinPlacement;
        }
    }

    public void ClearPointerPins()
    {
        // Returns early when there are no pins, so no RPCs are sent.
        if (_pointerPinDictionary.Count == 0)
        {
            return;
        }

        // The dictionary is emptied only after the loop, so it is not modified while its keys are
        // enumerated.
        foreach (int key in _pointerPinDictionary.Keys)
        {
            _userNetworkBehaviour.DeleteClientPointerPinServerRpc(key);
            Destroy(_pointerPinDictionary[key]);
        }

        _pointerPinDictionary.Clear();
    }

    private void PointerPinPlacement()
    {
        // Because && binds tighter than ||, this returns when layout interaction is active or when
        // measurement creation is active.
        if (LayoutBehaviour.Instance != null && LayoutBehaviour.Instance.InteractionActive || BaseMeasurementBehaviour.Instance.MeasurementCreationActive)
        {
            return;
        }

        // Presses aimed at posed characters are ignored entirely.
        if (_pointerRayHandler.FocusedObject != null && _pointerRayHandler.FocusedObject.GetComponentInParent<PoseController>())
        {
            return;
        }

        // The ray hits a child collider, so the pin root is its parent. That root is what the
        // dictionary stores, and pins not placed by this user are ignored when deleting.
        if (_pointerRayHandler.FocusedObject != null && _pointerRayHandler.FocusedObject.layer == _pointerPinLayer)
        {
            DeletePointerPin(_pointerRayHandler.FocusedObject.transform.parent.gameObject);
        }
        else
        {
            GameObject itemObject = null;
            Vector3 position = Vector3.zero;
            Vector3 rotation = Vector3.zero;
            // A pin is placed only on the CAD model layer and never while the ray is over UI. The
            // hit point and surface normal become the pin's pose.
            if (!itemObject && !_pointerRayHandler.IsOnUI && _pointerRayHandler.FocusedObject != null && _pointerRayHandler.FocusedObject.layer == _cadModelLayer)
            {
                itemObject = _pointerRayHandler.FocusedObject;
                position = _pointerRayHandler.Position;
                rotation = _pointerRayHandler.Normal;
            }

            if (itemObject != null)
            {
                // The post-increment gives the first pin index 0 and the next pin 1, and the
                // counter advances only when a pin is actually created.
                CreatePointerPin(itemObject, itemObject.name, _nextPointerPinIndex++, position, rotation);
            }
        }
    }

    private void CreatePointerPin(GameObject selectedItem, string meshName, int index, Vector3 position, Vector3 rotation)
    {
        // Stays -1 when no ComponentInstance ancestor exists.
        int instanceIndex = -1;

        ComponentInstance ci = selectedItem.GetComponentInParent<ComponentInstance>();
        if (ci)
        {
            instanceIndex = ci.InstanceId;
        }

        GameObject pointerPin = Instantiate(MultiUserManager.Instance.GetPointerPin());
        pointerPin.transform.position = position;
        // Points the pin's up axis along the surface normal.
        pointerPin.transform.up = rotation;

        // Copies the material so that recolouring does not change the shared asset.
        Material pin = Instantiate(MultiUserManager.Instance.GetPointerPinMaterial());
        pin.color = MultiUserGlobalData.AvatarData.colour;
        PointerPinBehaviour pointerPinBehviour = pointerPin.GetComponent<PointerPinBehaviour>();
        pointerPinBehviour.SetMaterial(pin);
        pointerPinBehviour.SetAsLocalPin();

        // The pin is parented under the hit object, and its local scale is then multiplied by the
        // root's x scale. For example, a root scale of 2 doubles it.
        pointerPin.transform.parent = selectedItem.transform;
        pointerPin.transform.localScale *= pointerPin.transform.root.localScale.x;

        LayoutModelInstance layoutModelInstance = pointerPin.GetComponentInParent<LayoutModelInstance>();
        // Takes the unit scale from the enclosing layout instance's CAD file, or from the base CAD
        // file when there is none.
        float scale = layoutModelInstance != null ? layoutModelInstance.CadFile.UnitScale : ApplicationManager.Instance.CurrentBaseCADFile.UnitScale;


        //The correct CAD Transform uses the model instance name for the parent, so if this node has no instance name we use the next one up the hierarchy
        MeshNodeViewModel modelView = selectedItem.GetComponentInParent<MeshNodeViewModel>();
        // Falls back only one level up, to the nearest MeshNodeViewModel above this node.
        if (string.IsNullOrEmpty(modelView.InstanceName))
        {
            modelView = modelView.transform.parent.GetComponentInParent<MeshNodeViewModel>();
        }
        meshName = modelView.InstanceName;
        // The local position is divided by the unit scale while the angles are sent unscaled. For
        // example, a unit scale of 0.001 turns a local x of 0.5 into 500.
        _userNetworkBehaviour.CreateClientPointerPinServerRpc(meshName, index, pointerPin.transform.localPosition / scale, pointerPin.transform.localEulerAngles, instanceIndex);

        // Add would throw on a repeated key, and the counter keeps each key unique.
        _pointerPinDictionary.Add(index, pointerPin);
    }

    private void DeletePointerPin(GameObject pointerPin)
    {
        if (_pointerPinDictionary.ContainsValue(pointerPin))
        {
            int pinIndex = -1;
            // Finds the key by a linear search over values, since the dictionary is keyed by
            // index.
            foreach (KeyValuePair<int, GameObject> entry in _pointerPinDictionary)
            {
                if (entry.Value == pointerPin)
                {
                    pinIndex = entry.Key;
                    break;
                }
            }

            if (pinIndex != -1)
            {
                _userNetworkBehaviour.DeleteClientPointerPinServerRpc(pinIndex);
                Destroy(_pointerPinDictionary[pinIndex]);
                _pointerPinDictionary.Remove(pinIndex);
            }
        }
    }

    private void Start()
    {
        // Instance remains null until Start runs, and pins read it when gaze enters.
        Instance = this;
        _gestureManager = GestureManager.Instance;
        _pointerRayHandler = GazeManager.Instance.PointerRay;
        // NameToLayer returns -1 for an unknown layer name, and then no hit ever matches.
        _cadModelLayer = LayerMask.NameToLayer("CADModel");
        _pointerPinLayer = LayerMask.NameToLayer("PointerPin");
    }

    private void OnDestroy()
    {
        // Removes the pointer-action subscription and detaches the trigger handler.
        MultiUserManager.Instance.TransmittingPointerAction -= SetActive;
        SetActive(false);
    }
}
