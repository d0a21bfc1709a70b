/*
 * Chooses the XR device platform at startup and picks the player rig for some SDKs. In the editor
 * with the override enabled, the inspector platform wins; otherwise the headset name is matched
 * against substrings. Command-line arguments are read afterwards and override either choice. The
 * final SDK value decides whether CurrentVRPlayer gets the XR origin.
 */
using System;
using UnityEngine;
using UnityEngine.XR;
using Solrelia.OpenXR;

public class IRManager : MonoBehaviour
{
    public static IRManager Instance { get; private set; }

    public VRSDK CurrentVRSDK
    {
        get => _currentVRSDK;
        set => _currentVRSDK = value;
    }

    public Transform CurrentVRPlayer { get; private set; }

    [SerializeField] private VRSDK _currentVRSDK;
    [SerializeField] private bool _useEditorPlatformOverride;
    [SerializeField] private XRServer.DevicePlatform _editorPlatformOverride = XRServer.DevicePlatform.Vive;

    [Header("OpenXR")]
    [SerializeField] private Transform _xrOrigin;

    [Header("Generic VR Objects")]
    [SerializeField] private GameObject _clockCanvas;
    [SerializeField] private GameObject _mSIRClockCanvas;

    [Header("Device Manager")]
    [SerializeField] private XR.General.DeviceManager _deviceManager;

    /// <summary>
    /// Flag expected before a platform word, as in -DeviceOverride Quest.
    /// </summary>
    private const string DeviceOverride = "-DeviceOverride";
    private string[] _args;

    private void Awake()
    {
        Instance = this;
        _args = Environment.GetCommandLineArgs();

        InputDevice headsetDevice = InputDevices.GetDeviceAtXRNode(XRNode.Head);
        var deviceName = headsetDevice.name;
        Debug.Log("Device recognized as: " + deviceName);
        
        // If in editor and override checked, use editor platform override
        if (Application.isEditor && _useEditorPlatformOverride)
        {
            _deviceManager.SetDevicePlatform(_editorPlatformOverride);
        }
        // If we have a name, we use it to determine the device.
        else if (!String.IsNullOrEmpty(deviceName))
        {
            // These checks are separate ifs, so a name matching several substrings ends on the
            // last match: a name containing both Vive and Focus3 sets HTCFocus3.
            if (deviceName.Contains("Oculus"))
                _deviceManager.SetDevicePlatform(XRServer.DevicePlatform.Oculus);
            if (deviceName.Contains("Vive"))
                _deviceManager.SetDevicePlatform(XRServer.DevicePlatform.Vive);
            if (deviceName.Contains("Index"))
                _deviceManager.SetDevicePlatform(XRServer.DevicePlatform.Index);
            if (deviceName.Contains("Windows") || deviceName.Contains("Lenovo"))
                _deviceManager.SetDevicePlatform(XRServer.DevicePlatform.WindowsMR);
            if (deviceName.Contains("Focus3"))
                _deviceManager.SetDevicePlatform(XRServer.DevicePlatform.HTCFocus3);
        }
        
        // Command line argument option to override device (Added for Oculus Quest because Oculus Link is recognized as a more traditional Oculus object)
        int index = 0;
        // index tracks the position of arg so the next argument can be read. The last override
        // pair on the line wins, and an unknown word or a flag at the end of the line changes
        // nothing.
        foreach (var arg in _args)
        {
            if (arg == DeviceOverride && index + 1 < _args.Length)
            {
                switch (_args[index + 1])
                {
                    case "Oculus":
                        _deviceManager.SetDevicePlatform(XRServer.DevicePlatform.Oculus);
                        break;
                    case "Index":
                        _deviceManager.SetDevicePlatform(XRServer.DevicePlatform.Index);
                        break;
                    case "Vive":
                        _deviceManager.SetDevicePlatform(XRServer.DevicePlatform.Vive);
                        break;
                    case "Windows":
                        _deviceManager.SetDevicePlatform(XRServer.DevicePlatform.WindowsMR);
                        break;
                    // Quest is the only word that also changes the SDK, which then selects the XR
                    // origin below.
                    case "Quest":
                        CurrentVRSDK = VRSDK.OculusQuest;
                        _deviceManager.SetDevicePlatform(XRServer.DevicePlatform.Oculus);
                        break;
                }
            }

            index++;
        }

        // Only these three SDKs set CurrentVRPlayer; any other value leaves it null.
        switch (_currentVRSDK)
        {
            case VRSDK.OculusQuest:
            case VRSDK.OculusRift:
            case VRSDK.ValveIndex:
                CurrentVRPlayer = _xrOrigin;
                break;
        }
    }
}
