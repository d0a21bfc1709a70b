// Stand-in for AR Foundation 6 (UnityEngine.XR.ARFoundation: ARSession, ARSessionState, ARCameraManager,
// ARPlaneManager, ARPlane, ARPlaneBoundaryChangedEventArgs) and its subsystem types
// (UnityEngine.XR.ARSubsystems: PlaneClassifications, XRCameraSubsystem, XRSessionSubsystem). No AR provider or passthrough
// camera is on this machine: an enabled session checks availability and reports Unsupported, the camera
// manager receives no frames and the plane manager finds no planes.
using System;

namespace UnityEngine.XR.ARFoundation
{
    public enum ARSessionState
    {
        None,
        Unsupported,
        CheckingAvailability,
        NeedsInstall,
        Installing,
        Ready,
        SessionInitializing,
        SessionTracking
    }

    public readonly struct ARSessionStateChangedEventArgs
    {
        public ARSessionStateChangedEventArgs(ARSessionState state) { this.state = state; }
        public ARSessionState state { get; }
    }

    public class ARSession : MonoBehaviour
    {
        static ARSessionState s_State = ARSessionState.None;

        public static ARSessionState state
        {
            get => s_State;
            private set
            {
                if (s_State == value) return;
                s_State = value;
                stateChanged?.Invoke(new ARSessionStateChangedEventArgs(value));
            }
        }

        public static event Action<ARSessionStateChangedEventArgs> stateChanged;

        /// <summary>An enabled session checks whether AR is available: no AR provider is loaded, so it is Unsupported.</summary>
        void OnEnable()
        {
            state = ARSessionState.CheckingAvailability;
            state = ARSessionState.Unsupported;
        }
    }

    /// <summary>Delivers passthrough camera frames; with no AR camera on this machine it receives none.</summary>
    public class ARCameraManager : MonoBehaviour { }

    /// <summary>Creates an ARPlane for each plane the plane subsystem detects; none runs here, so it finds none.</summary>
    public class ARPlaneManager : MonoBehaviour { }

    public class ARPlane : MonoBehaviour
    {
        [SerializeField] Vector2 m_Size;

        /// <summary>The plane's width and length in metres.</summary>
        public Vector2 size => m_Size;

#pragma warning disable CS0067 // raised when the plane subsystem updates the boundary; no AR device runs to update it
        public event Action<ARPlaneBoundaryChangedEventArgs> boundaryChanged;
#pragma warning restore CS0067
    }

    public readonly struct ARPlaneBoundaryChangedEventArgs
    {
        public ARPlaneBoundaryChangedEventArgs(ARPlane plane) { this.plane = plane; }
        public ARPlane plane { get; }
    }
}

namespace UnityEngine.XR.ARSubsystems
{
    [Flags]
    public enum PlaneClassifications : uint
    {
        None = 0,
        WallFace = 1 << 0,
        Floor = 1 << 1,
        Ceiling = 1 << 2,
        Table = 1 << 3,
        Couch = 1 << 4,
        DoorFrame = 1 << 5,
        WindowFrame = 1 << 6,
        WallArt = 1 << 7,
        InvisibleWallFace = 1 << 8,
        Other = 1 << 9,
        Seat = 1 << 10,
        SeatOfAnyType = Couch | Seat
    }

    /// <summary>A provider's AR session subsystem; it exists only when a loader that provides one has initialized.</summary>
    public class XRSessionSubsystem { }

    /// <summary>A provider's camera subsystem; it exists only when a loader that provides one has initialized.</summary>
    public class XRCameraSubsystem
    {
        public bool running { get; private set; }
        public virtual void Start() => running = true;
        public virtual void Stop() => running = false;
    }
}
