/*
 * Repositions menu elements for the active headset. Menu transforms and the current platform's
 * anchors are each keyed by object name. Each menu element then copies local position, rotation
 * and scale from the anchor named with the platform prefix plus its own name. Oculus, Index and
 * HTCFocus3 share the Oculus anchors and prefix.
 */
using System.Collections.Generic;
using UnityEngine;
using XR.General;

public class MenuPositionManager : MonoBehaviour
{
    [SerializeField] List<Transform> _menuComponentTransforms;
    [SerializeField] List<Transform> _oculusAnchors;
    [SerializeField] List<Transform> _indexAnchors;
    [SerializeField] List<Transform> _MSIRAnchors;

    private Dictionary<string, Transform> _menuComponents;
    private Dictionary<string, Transform> _transformStore;

    private void Start()
    {
        _menuComponents = new Dictionary<string, Transform>();
        _transformStore = new Dictionary<string, Transform>();
        foreach (Transform menuTransform in _menuComponentTransforms)
        {
            // Dictionary.Add throws on duplicate keys, so menu elements, and the anchors within
            // each list, need distinct object names.
            _menuComponents.Add(menuTransform.name, menuTransform);
        }

        XRServer.DevicePlatform vr = BaseDeviceManager.Instance.CurrentDevicePlatform;

        switch (vr)
        {
            case XRServer.DevicePlatform.Oculus:
            case XRServer.DevicePlatform.Index:
            case XRServer.DevicePlatform.HTCFocus3:
                foreach (Transform anchor in _oculusAnchors)
                {
                    _transformStore.Add(anchor.name, anchor);
                }
                SetMenuTransforms("Oculus");
                break;
            case XRServer.DevicePlatform.WindowsMR:
                foreach (Transform anchor in _MSIRAnchors)
                {
                    _transformStore.Add(anchor.name, anchor);
                }
                SetMenuTransforms("MSIR");
                break;
            default:
                // With no prefix, each menu element finds itself as its own anchor and copies its
                // own values, so nothing changes.
                foreach (Transform anchor in _menuComponentTransforms)
                {
                    _transformStore.Add(anchor.name, anchor);
                }
                SetMenuTransforms("");
                break;
        }
    }

    private void SetMenuTransforms(string vrDevice)
    {
        foreach (KeyValuePair<string, Transform> menuComponent in _menuComponents)
        {
            // Example: the prefix "MSIR" and an element named "Panel" look up an anchor named
            // "MSIRPanel". Elements without a matching anchor are logged and left as they are.
            string vrCompare = vrDevice + menuComponent.Key;
            if (_transformStore.ContainsKey(vrCompare))
            {
                _menuComponents[menuComponent.Key].localPosition = _transformStore[vrCompare].localPosition;
                _menuComponents[menuComponent.Key].localRotation = _transformStore[vrCompare].localRotation;
                _menuComponents[menuComponent.Key].localScale = _transformStore[vrCompare].localScale;
                // The RectTransform position is copied again only when both objects have a
                // RectTransform.
                RectTransform rtm1 = _menuComponents[menuComponent.Key].GetComponent<RectTransform>();
                if (rtm1 != null)
                {
                    RectTransform rtm2 = _transformStore[vrCompare].GetComponent<RectTransform>();
                    if (rtm2 != null)
                    {
                        rtm1.localPosition = rtm2.localPosition;
                        Debug.LogWarning(rtm2.name + ", " + rtm2.localPosition.ToString());
                    }
                }
            }
            else
            {
                Debug.Log("couldn't find anchor for " + vrCompare);
            }
        }
    }
}
