/*
 * Detects which supported headset runtime is active and routes mixed reality on/off requests to
 * the matching device manager. Awake sets the static Instance and picks a device type.
 * SetMixedRealityState then toggles the device, controller visibility, tooltips and the scene
 * lighting object, and raises MixedRealityModeChanged for scene listeners.
 */
namespace Solrelia.MixedReality
{
    using UnityEngine;
    using UnityEngine.XR.ARSubsystems;
    using UnityEngine.XR.Management;
    using UnityEngine.XR.OpenXR;
    using Varjo.XR;
    using Solrelia.MixedReality.VarjoXR;
    using Solrelia.MixedReality.MetaXR;
    using Solrelia.MixedReality.FocusXR;
    using Solrelia.OpenXR;

    public class MixedRealityManager : MonoBehaviour
    {
        /// <summary>
        /// None means no supported device was detected, which makes MixedRealityPossible false.
        /// </summary>
        public enum MixedRealityDevice
        {
            None,
            Varjo,
            Meta,
            Focus,
        }

        [SerializeField] private GameObject _lighting = null;

        [Header("Mixed Reality Managers")]
        [SerializeField] private VarjoManager _varjoManager = null;
        [SerializeField] private MetaDeviceManager _metaDeviceManager = null;
        [SerializeField] private FocusDeviceManager _focusDeviceManager = null;

        public static MixedRealityManager Instance { get; private set; }

        public bool MixedRealityPossible => MixedRealityDeviceType != MixedRealityDevice.None;

        public bool IsUsingMixedReality { get; private set; } = false;
        public MixedRealityDevice MixedRealityDeviceType { get; private set; } = MixedRealityDevice.None;

        /// <summary>
        /// Raised only when the state actually changes, with the new state.
        /// </summary>
        public event System.Action<bool> MixedRealityModeChanged = null;

        /// <summary>
        /// Sets the state of mixed reality mode to required state.
        /// </summary>
        /// <param name="state"></param>
        public void SetMixedRealityState(bool state)
        {
            // Repeating the current state does nothing, so listeners never get duplicate
            // notifications.
            if (IsUsingMixedReality == state)
            {
                return;
            }

            IsUsingMixedReality = state;

            // With no device the switch does nothing, but controllers, tooltips, lighting and
            // listeners are still updated.
            switch (MixedRealityDeviceType)
            {
                case MixedRealityDevice.Varjo:
                    _varjoManager.SetMixedRealityState(IsUsingMixedReality);
                    break;
                case MixedRealityDevice.Meta:
                    _metaDeviceManager.SetMixedRealityState(IsUsingMixedReality);
                    break;
                case MixedRealityDevice.Focus:
                    _focusDeviceManager.SetMixedRealityState(IsUsingMixedReality);
                    break;
            }

            // Controllers are hidden while mixed reality is on.
            SolreliaControllerManager.Instance.SetControllerVisibilityState(!IsUsingMixedReality);
            ControllerTooltipsManager.Instance.SetMixedRealityState(IsUsingMixedReality);

            _lighting.SetActive(IsUsingMixedReality);

            MixedRealityModeChanged?.Invoke(IsUsingMixedReality);
        }

        private void Awake()
        {
            if (Instance == null)
            {
                Instance = this;

                // The device is the headset whose XR loader or runtime is active: Varjo's loader (as
                // VarjoManager.Initialize checks it), a runtime offering VIVE passthrough (Focus), or a loader
                // running an AR Foundation session (Meta).
                XRLoader loader = XRGeneralSettings.Instance != null && XRGeneralSettings.Instance.Manager != null
                    ? XRGeneralSettings.Instance.Manager.activeLoader : null;
                // Checked in this order, so a Varjo loader takes precedence even if the
                // passthrough extension is also enabled.
                if (loader is VarjoLoader)
                {
                    MixedRealityDeviceType = MixedRealityDevice.Varjo;
                    // Only the Varjo manager is initialised here; the Meta and Focus managers are
                    // used only through SetMixedRealityState.
                    _varjoManager.Initialize(this);
                }
                else if (OpenXRRuntime.IsExtensionEnabled("XR_HTC_passthrough"))
                {
                    MixedRealityDeviceType = MixedRealityDevice.Focus;
                }
                else if (loader != null && loader.GetLoadedSubsystem<XRSessionSubsystem>() != null)
                {
                    MixedRealityDeviceType = MixedRealityDevice.Meta;
                }

                // If mixed reality is not possible then disable this behaviour
                if (MixedRealityDeviceType == MixedRealityDevice.None)
                {
                    // Instance stays set, so other code can still read MixedRealityPossible as
                    // false.
                    this.enabled = false;
                    return;
                }
            }
            else
            {
                Debug.LogError("Duplicate MixedRealityManager");
                // Removes only this component, not its GameObject, leaving the first instance in
                // place.
                Destroy(this);
            }
        }

        private void OnDestroy()
        {
            // Only the registered instance clears the singleton, so a destroyed duplicate cannot
            // erase it.
            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}
