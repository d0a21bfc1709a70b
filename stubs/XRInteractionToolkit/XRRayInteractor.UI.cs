// Stand-in for XR Interaction Toolkit 3's XRRayInteractor, its UI part: with UI interaction on, the interactor
// registers with the scene's XRUIInputModule, hands it its line and raycast mask each frame with the UI
// press state of its controller (an XRBaseController above it), and reads back the UI hit the module found.
using UnityEngine.EventSystems;
using UnityEngine.XR.Interaction.Toolkit.UI;

namespace UnityEngine.XR.Interaction.Toolkit.Interactors
{
    public partial class XRRayInteractor : IUIInteractor
    {
        [SerializeField] bool m_EnableUIInteraction = true;

        XRUIInputModule m_InputModule;
        Vector3[] m_UILinePoints;

        protected virtual void OnEnable()
        {
            if (m_EnableUIInteraction) RegisterWithInputModule();
        }

        protected virtual void OnDisable() => UnregisterFromInputModule();

        /// <summary>A module that appears after this interactor was enabled is joined on the next frame.</summary>
        protected virtual void Update()
        {
            if (m_EnableUIInteraction && m_InputModule == null) RegisterWithInputModule();
        }

        void RegisterWithInputModule()
        {
            if (m_InputModule == null) m_InputModule = FindObjectOfType<XRUIInputModule>();
            m_InputModule?.RegisterInteractor(this);
        }

        void UnregisterFromInputModule()
        {
            if (m_InputModule != null) m_InputModule.UnregisterInteractor(this);
            m_InputModule = null;
        }

        public void UpdateUIModel(ref TrackedDeviceModel model)
        {
            var origin = rayOriginTransform;
            model.position = origin.position;
            model.orientation = origin.rotation;
            var controller = GetComponentInParent<XRBaseController>();
            model.select = controller != null && controller.currentControllerState.uiPressInteractionState.active;
            model.raycastLayerMask = m_RaycastMask;
            var points = model.raycastPoints;
            points.Clear();
            if (GetLinePoints(ref m_UILinePoints, out int numPoints))
                for (int i = 0; i < numPoints; i++) points.Add(m_UILinePoints[i]);
        }

        public bool TryGetUIModel(out TrackedDeviceModel model)
        {
            if (m_InputModule != null) return m_InputModule.GetTrackedDeviceModel(this, out model);
            model = default;
            return false;
        }

        /// <summary>The UI element the ray hit in the UI input module's last pass, if any.</summary>
        public bool TryGetCurrentUIRaycastResult(out RaycastResult raycastResult)
        {
            if (TryGetUIModel(out var model) && model.currentRaycast.isValid)
            {
                raycastResult = model.currentRaycast;
                return true;
            }
            raycastResult = default;
            return false;
        }
    }
}
