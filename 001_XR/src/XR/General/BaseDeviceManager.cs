/*
 * Keeps the current device platform for the app and turns it into the assets and categories other
 * code needs: an icon sprite, a spawned controller model, and a coarse PlatformType. The platform
 * is set through SetDevicePlatform, which clears the cached PlatformType and raises
 * DevicePlatformChanged, so later GetDevicePlatformType calls recompute from the new value. A
 * single Instance is kept, typed as the DeviceManager subclass and replaced whenever another of
 * these components wakes.
 */
using System;
using UnityEngine;

namespace XR.General
{
    /// <summary>
    /// This script has been created to cover all device-related functionality and then more specific behaviours can be
    /// scripted on top of it.
    /// </summary>
    public class BaseDeviceManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake through "this as DeviceManager", so it stays null if the component is a
        /// plain BaseDeviceManager rather than a DeviceManager.
        /// </summary>
        public static DeviceManager Instance;

        [SerializeField] private XRServer.DevicePlatform _devicePlatform;

        [Header("Device Icons")]
        [SerializeField] private Sprite _desktopIcon;
        [SerializeField] private Sprite _viveIcon;
        [SerializeField] private Sprite _oculusIcon;
        [SerializeField] private Sprite _windowsMRIcon;
        [SerializeField] private Sprite _indexIcon;
        [SerializeField] private Sprite _holoLensIcon;
        [SerializeField] private Sprite _holoLens2Icon;
        [SerializeField] private Sprite _magicLeapIcon;

        [Header("Device Controller Models")]
        [SerializeField] private GameObject _viveController;
        [SerializeField] private GameObject _oculusController;
        [SerializeField] private GameObject _windowsMRController;
        [SerializeField] private GameObject _indexController;
        [SerializeField] private GameObject _focus3RightController;
        [SerializeField] private GameObject _focus3LeftController;
        [SerializeField] private GameObject _handController;

        public System.Action DevicePlatformChanged;

        /// <summary>
        /// Cache for GetDevicePlatformType; null means not computed yet, or the platform has no
        /// PlatformType.
        /// </summary>
        private PlatformType? _platformType;

        public XRServer.DevicePlatform CurrentDevicePlatform => _devicePlatform;

        #region Public Methods

        /// <summary>
        /// Set the current device platform. Triggers the "DevicePlatformChanged" event if this 
        /// changes the current device platform
        /// </summary>
        public void SetDevicePlatform(XRServer.DevicePlatform devicePlatform)
        {
            // Setting the same platform again is a no-op, so listeners are not notified and the
            // cache survives.
            if (_devicePlatform != devicePlatform)
            {
                _devicePlatform = devicePlatform;
                // Cleared before the event fires so that handlers calling GetDevicePlatformType
                // see the new platform's type.
                _platformType = null;
                DevicePlatformChanged?.Invoke();
            }
        }

        /// <summary>
        /// Get the current device platform icon
        /// </summary>
        public Sprite GetDevicePlatformIcon(XRServer.DevicePlatform devicePlatform)
        {
            Sprite sprite;

            switch (devicePlatform)
            {
                case XRServer.DevicePlatform.Desktop:
                    sprite = _desktopIcon;
                    break;
                case XRServer.DevicePlatform.Vive:
                // HTC Focus 3 has no icon of its own and shares the Vive sprite.
                case XRServer.DevicePlatform.HTCFocus3:
                    sprite = _viveIcon;
                    break;
                case XRServer.DevicePlatform.Oculus:
                    sprite = _oculusIcon;
                    break;
                case XRServer.DevicePlatform.WindowsMR:
                    sprite = _windowsMRIcon;
                    break;
                case XRServer.DevicePlatform.Index:
                    sprite = _indexIcon;
                    break;
                case XRServer.DevicePlatform.HoloLens:
                    sprite = _holoLensIcon;
                    break;
                case XRServer.DevicePlatform.HoloLens2:
                    sprite = _holoLens2Icon;
                    break;
                case XRServer.DevicePlatform.MagicLeap:
                    sprite = _magicLeapIcon;
                    break;
                default:
                    // Platforms with no case here, including any added later, get no icon and the
                    // caller receives null.
                    sprite = null;
                    break;
            }

            return sprite;
        }

        /// <summary>
        /// Spawn a controller model for the specified device
        /// </summary>
        public GameObject GetDevicePlatformController(XRServer.DevicePlatform devicePlatform, bool primaryController)
        {
            // create a container for the controller prefab
            var controllerContainer = new GameObject("ControllerContainer");

            GameObject controllerPrefab;

            switch (devicePlatform)
            {
                case XRServer.DevicePlatform.Vive:
                    controllerPrefab = Instantiate(_viveController);
                    break;
                case XRServer.DevicePlatform.Oculus:
                    controllerPrefab = Instantiate(_oculusController);
                    break;
                case XRServer.DevicePlatform.WindowsMR:
                    controllerPrefab = Instantiate(_windowsMRController);
                    break;
                case XRServer.DevicePlatform.Index:
                    controllerPrefab = Instantiate(_indexController);
                    break;
                case XRServer.DevicePlatform.HTCFocus3:
                    // Focus 3 has separate left and right models, so the primary controller gets
                    // the right-hand prefab and the other gets the left.
                    controllerPrefab = primaryController ? Instantiate(_focus3RightController) : Instantiate(_focus3LeftController);
                    break;
                case XRServer.DevicePlatform.HoloLens2:
                    controllerPrefab = Instantiate(_handController);
                    break;
                default:
                    // Platforms without a controller model still get a child object, so the
                    // returned container always has exactly one child.
                    controllerPrefab = new GameObject("EmptyController");
                    break;
            }

            // set the controller prefab as a child of the container then return the container
            controllerPrefab.SetActive(true);
            controllerPrefab.transform.SetParent(controllerContainer.transform,true);

            // Other platforms share one model between both hands, so the secondary one is mirrored
            // on X; for example localPosition (0.1, 0, 0.2) and scale (1, 1, 1) become (-0.1, 0,
            // 0.2) and (-1, 1, 1). Focus 3 is left alone because it already loaded a real
            // left-hand model.
            if(!primaryController && devicePlatform != XRServer.DevicePlatform.HTCFocus3)
            {
                var position = controllerPrefab.transform.localPosition;
                controllerPrefab.transform.localPosition = new Vector3(-position.x, position.y, position.z);

                var scale = controllerPrefab.transform.localScale;
                controllerPrefab.transform.localScale = new Vector3(-scale.x, scale.y, scale.z);
            }

            return controllerContainer;
        }

        /// <summary>
        /// Get the current device platform type based on the current device platform
        /// </summary>
        public PlatformType? GetDevicePlatformType()
        {
            // Use cached value if we have one
            if (_platformType.HasValue)
            {
                // The cached value is returned until SetDevicePlatform changes the platform.
                return _platformType;
            }

            switch (_devicePlatform)
            {
                case (XRServer.DevicePlatform.Desktop):
                    _platformType = PlatformType.Desktop;
                    break;
                case (XRServer.DevicePlatform.Vive):
                case (XRServer.DevicePlatform.Oculus):
                case (XRServer.DevicePlatform.WindowsMR):
                case (XRServer.DevicePlatform.Index):
                case (XRServer.DevicePlatform.HTCFocus3):
                    _platformType = PlatformType.VR;
                    break;
                case (XRServer.DevicePlatform.HoloLens):
                case (XRServer.DevicePlatform.HoloLens2):
                case (XRServer.DevicePlatform.MagicLeap):
                    // HoloLens 2 and Magic Leap are grouped under the HoloLens type as well.
                    _platformType = PlatformType.HoloLens;
                    break;
            }

            // A platform matching no case leaves the cache null, so the switch runs again on every
            // call and null is returned each time.
            return _platformType;
        }

        #endregion

        #region Unity Events

        private void Awake()
        {
            if (Instance != null)
            {
                // Destroy on a component removes only that earlier manager component, not its
                // GameObject, so the newest one to wake becomes the instance.
                Destroy(Instance);
            }

            Instance = this as DeviceManager;
        }

        private void OnDestroy()
        {
            // Only clears the static if it still points here, so destroying a replaced manager
            // does not clear its successor.
            if (Instance == this as DeviceManager)
            {
                Instance = null;
            }
        }

        #endregion
    }
}
