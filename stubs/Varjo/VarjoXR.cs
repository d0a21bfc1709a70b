// Stand-in for the Varjo XR plug-in (Varjo.XR: VarjoLoader, VarjoCameraSubsystem, VarjoRendering,
// VarjoMixedReality with its environment cubemap stream). These drive a Varjo headset and its video
// pass-through cameras; no headset is connected: the loader does not initialize (so XR Plugin Management
// keeps no active loader), mixed reality is not available, StartRender and the cubemap stream report
// failure, and the rendering settings are kept for when a headset would use them.
using UnityEngine;
using UnityEngine.XR.ARSubsystems;
using UnityEngine.XR.Management;

namespace Varjo.XR
{
    public class VarjoLoader : XRLoader
    {
        VarjoCameraSubsystem m_CameraSubsystem;

        /// <summary>The Varjo camera subsystem; it exists only after the loader initialized.</summary>
        public XRCameraSubsystem cameraSubsystem => m_CameraSubsystem;

        /// <summary>Needs the Varjo runtime and a connected headset; neither is here, so it fails.</summary>
        public override bool Initialize()
        {
            m_CameraSubsystem = null;
            Debug.LogWarning("Varjo: no Varjo headset or runtime found; the Varjo loader does not start.");
            return false;
        }

        public override bool Deinitialize()
        {
            m_CameraSubsystem?.Stop();
            m_CameraSubsystem = null;
            return true;
        }
    }

    public class VarjoCameraSubsystem : XRCameraSubsystem
    {
        /// <summary>True while the camera metadata stream runs; it needs the headset's pass-through cameras.</summary>
        public bool IsMetadataStreamEnabled { get; private set; }

        public bool EnableMetadataStream()
        {
            IsMetadataStreamEnabled = false;
            return false;
        }

        public void DisableMetadataStream() => IsMetadataStreamEnabled = false;
    }

    public static class VarjoRendering
    {
        // Kept as set; the Varjo compositor applies them when a headset runs.
        internal static bool Opaque { get; private set; } = true;
        internal static float DepthTestNearZ { get; private set; }
        internal static float DepthTestFarZ { get; private set; } = float.PositiveInfinity;

        public static void SetOpaque(bool value) => Opaque = value;
        public static void SetDepthTestNearZ(float value) => DepthTestNearZ = value;
        public static void SetDepthTestFarZ(float value) => DepthTestFarZ = value;
    }

    public static class VarjoMixedReality
    {
        public static readonly VarjoEnvironmentCubemapStream environmentCubemapStream = new VarjoEnvironmentCubemapStream();

        /// <summary>Mixed reality needs a Varjo headset with pass-through cameras; none is connected.</summary>
        public static bool IsMixedRealityAvailable() => false;

        // Whether pass-through rendering and depth estimation run; they can start only when mixed reality is available.
        internal static bool Rendering { get; private set; }
        internal static bool DepthEstimation { get; private set; }

        /// <summary>Starts video pass-through; returns false, as it is not available.</summary>
        public static bool StartRender() => Rendering = IsMixedRealityAvailable();
        public static void StopRender() => Rendering = false;

        /// <summary>Starts depth estimation of the pass-through video; returns false, as it is not available.</summary>
        public static bool EnableDepthEstimation() => DepthEstimation = IsMixedRealityAvailable();
        public static void DisableDepthEstimation() => DepthEstimation = false;
    }

    public class VarjoEnvironmentCubemapFrame
    {
        /// <summary>The room's reflection cubemap; null when the stream delivers no frame.</summary>
        public Cubemap cubemap { get; internal set; }
    }

    public class VarjoEnvironmentCubemapStream
    {
        readonly VarjoEnvironmentCubemapFrame m_LatestFrame = new VarjoEnvironmentCubemapFrame();

        public bool IsSupported() => VarjoMixedReality.IsMixedRealityAvailable();
        public bool IsActive { get; private set; }

        /// <summary>Starts the stream; returns false, as there are no pass-through cameras.</summary>
        public bool Start()
        {
            IsActive = IsSupported();
            return IsActive;
        }

        public void Stop() => IsActive = false;

        /// <summary>The latest frame; with no stream running it holds no cubemap.</summary>
        public VarjoEnvironmentCubemapFrame GetFrame() => m_LatestFrame;
    }
}
