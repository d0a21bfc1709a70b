// Stand-in for the VIVE OpenXR plug-in (VIVE.OpenXR: XrResult; VIVE.OpenXR.Passthrough: PassthroughAPI,
// XrPassthroughHTC; VIVE.OpenXR.CompositionLayer: LayerType). Passthrough is an OpenXR extension of the
// headset's runtime; no runtime or headset is here, so creating passthrough fails with
// XR_ERROR_FEATURE_UNSUPPORTED and leaves no handle, and destroying an absent handle reports
// XR_ERROR_HANDLE_INVALID, as the plug-in reports them.
using System;

namespace VIVE.OpenXR
{
    /// <summary>OpenXR result codes (values from the OpenXR specification).</summary>
    public enum XrResult
    {
        XR_SUCCESS = 0,
        XR_TIMEOUT_EXPIRED = 1,
        XR_ERROR_VALIDATION_FAILURE = -1,
        XR_ERROR_RUNTIME_FAILURE = -2,
        XR_ERROR_OUT_OF_MEMORY = -3,
        XR_ERROR_API_VERSION_UNSUPPORTED = -4,
        XR_ERROR_INITIALIZATION_FAILED = -6,
        XR_ERROR_FUNCTION_UNSUPPORTED = -7,
        XR_ERROR_FEATURE_UNSUPPORTED = -8,
        XR_ERROR_EXTENSION_NOT_PRESENT = -9,
        XR_ERROR_LIMIT_REACHED = -10,
        XR_ERROR_SIZE_INSUFFICIENT = -11,
        XR_ERROR_HANDLE_INVALID = -12,
        XR_ERROR_INSTANCE_LOST = -13,
        XR_ERROR_SESSION_RUNNING = -14,
        XR_ERROR_SESSION_NOT_RUNNING = -16,
        XR_ERROR_SESSION_LOST = -17
    }
}

namespace VIVE.OpenXR.CompositionLayer
{
    public enum LayerType
    {
        Overlay = 1,
        Underlay = 2
    }
}

namespace VIVE.OpenXR.Passthrough
{
    using VIVE.OpenXR.CompositionLayer;

    /// <summary>Handle of a passthrough created by the runtime; 0 is no passthrough.</summary>
    public struct XrPassthroughHTC : IEquatable<XrPassthroughHTC>
    {
        readonly ulong m_Handle;

        public bool Equals(XrPassthroughHTC other) => m_Handle == other.m_Handle;
        public override bool Equals(object obj) => obj is XrPassthroughHTC other && Equals(other);
        public override int GetHashCode() => m_Handle.GetHashCode();
        public override string ToString() => m_Handle.ToString();
    }

    public delegate void OnPassthroughSessionDestroyDelegate(XrPassthroughHTC passthroughID);

    public static class PassthroughAPI
    {
        /// <summary>Asks the runtime for a planar (full-view) passthrough layer; not available here.</summary>
        public static XrResult CreatePlanarPassthrough(out XrPassthroughHTC passthrough, LayerType layerType,
            OnPassthroughSessionDestroyDelegate onDestroyPassthroughSessionHandler = null, float alpha = 1f, uint compositionDepth = 0)
        {
            passthrough = default;
            return XrResult.XR_ERROR_FEATURE_UNSUPPORTED;
        }

        /// <summary>Destroys a passthrough the runtime created; none can exist here, so every handle is invalid.</summary>
        public static XrResult DestroyPassthrough(XrPassthroughHTC passthrough) => XrResult.XR_ERROR_HANDLE_INVALID;
    }
}
