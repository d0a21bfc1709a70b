using UnityEngine;

public static class PlatformHandler
{
    public static bool IsVR
    {
        get
        {
#if UNITY_EDITOR
            return false; // If in editor just assume WebXR track
#endif
#if UNITY_WEBGL
            return !XRACT.WebXRControllers.XRACTWebXRBootstrap.bVRMode == false;
#endif
            return true;
        }
    }
}
