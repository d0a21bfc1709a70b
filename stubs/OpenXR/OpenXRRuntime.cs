// Stand-in for the OpenXR plug-in's UnityEngine.XR.OpenXR.OpenXRRuntime. It reports what the OpenXR runtime
// enabled for the running instance; no runtime is on this machine (XR Plugin Management has no active
// loader), so no instance runs and no extension is enabled.
namespace UnityEngine.XR.OpenXR
{
    public static class OpenXRRuntime
    {
        /// <summary>Whether the runtime enabled the named extension; with no runtime, none is.</summary>
        public static bool IsExtensionEnabled(string extensionName) => false;
    }
}
