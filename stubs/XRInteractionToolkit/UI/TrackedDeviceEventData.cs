// Stand-in for XR Interaction Toolkit's UI data (UnityEngine.XR.Interaction.Toolkit.UI: TrackedDeviceEventData,
// TrackedDeviceModel, IUIInteractor): a tracked device's pointer is a ray given as a line of points; the UI
// input module casts it against world-space canvases and keeps the result in the device's model.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.XR.Interaction.Toolkit.UI
{
    /// <summary>An interactor that can point at UI through XRUIInputModule.</summary>
    public interface IUIInteractor
    {
        /// <summary>Fills the model with this frame's ray, layer mask and select state.</summary>
        void UpdateUIModel(ref TrackedDeviceModel model);
        /// <summary>The model as the UI input module last processed it (with its current raycast).</summary>
        bool TryGetUIModel(out TrackedDeviceModel model);
    }

    public struct TrackedDeviceModel
    {
        public TrackedDeviceModel(int pointerId) : this()
        {
            this.pointerId = pointerId;
            raycastPoints = new List<Vector3>();
            raycastLayerMask = -1;
            orientation = Quaternion.identity;
        }

        public int pointerId { get; }
        public Vector3 position { get; set; }
        public Quaternion orientation { get; set; }
        public bool select { get; set; }
        /// <summary>The ray as a line of world points (two for a straight ray, more for a curve).</summary>
        public List<Vector3> raycastPoints { get; set; }
        public LayerMask raycastLayerMask { get; set; }
        public RaycastResult currentRaycast { get; internal set; }
        /// <summary>Index in raycastPoints of the end of the segment that hit, or 0 when nothing was hit.</summary>
        public int currentRaycastEndpointIndex { get; internal set; }
    }

    public class TrackedDeviceEventData : PointerEventData
    {
        public TrackedDeviceEventData(EventSystem eventSystem) : base(eventSystem) { }

        public List<Vector3> rayPoints { get; set; }
        public int rayHitIndex { get; set; }
        public LayerMask layerMask { get; set; }
        /// <summary>The interactor whose ray this is.</summary>
        public IUIInteractor interactor { get; set; }
    }
}
