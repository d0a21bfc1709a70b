using UnityEngine;

namespace XR.General
{
    /// <summary>
    /// Transient behaviour supporting gaze enter/exit semantics when using gaze-ray interactions
    /// </summary>
    
    public interface IGazeEnterExitHandler
    {
        /// <summary>
        /// Implementations receive the ray that entered or left, so one handler can tell several
        /// gaze rays apart.
        /// </summary>
        void OnGazeEnter(IGazeRay gazeRayHandler);
        void OnGazeExit(IGazeRay gazeRayHandler);
        string GetName();
    }
}
