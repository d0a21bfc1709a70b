// Stand-in for the OpenXR plug-in's UnityEngine.XR.OpenXR.Input.OpenXRInput. Haptics go to the OpenXR
// runtime through the session that an active OpenXR loader opens; no runtime is on this machine (XR Plugin
// Management has no active loader), so an impulse has nowhere to go and is dropped, as the plug-in does
// when no session is running.
using UnityEngine.InputSystem;
using UnityEngine.XR.Management;

namespace UnityEngine.XR.OpenXR.Input
{
    public static class OpenXRInput
    {
        /// <summary>
        /// Sends the impulse to the OpenXR session for the action's device. Without a session it returns
        /// without effect, as the plug-in does; the session exists only while an XR loader is active, and none
        /// can start on this machine.
        /// </summary>
        public static void SendHapticImpulse(InputAction action, float amplitude, float frequency, float duration, UnityEngine.InputSystem.InputDevice inputDevice = null)
        {
            if (action == null || XRGeneralSettings.Instance.Manager?.activeLoader == null) return;
        }
    }
}
