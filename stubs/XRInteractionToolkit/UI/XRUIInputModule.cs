// Stand-in for XR Interaction Toolkit's UnityEngine.XR.Interaction.Toolkit.UI.XRUIInputModule: each frame
// (when the EventSystem processes its module) it casts the ray of every registered UI interactor through the
// TrackedDeviceGraphicRaycasters, keeps the closest hit in the interactor's model, sends pointer enter/exit,
// and sends pointer down/up/click when the interactor's select state goes on and off, as uGUI's modules do.
// Dragging is not sent. No controller is connected, so a select only comes from what drives the interactor's
// controller state.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.XR.Interaction.Toolkit.UI
{
    public class XRUIInputModule : BaseInputModule
    {
        sealed class Device
        {
            public TrackedDeviceModel Model;
            public TrackedDeviceEventData EventData;
            public bool WasSelected;
        }

        readonly Dictionary<IUIInteractor, Device> m_Devices = new Dictionary<IUIInteractor, Device>();
        readonly List<IUIInteractor> m_Order = new List<IUIInteractor>();
        int m_NextPointerId = 1;

        public void RegisterInteractor(IUIInteractor interactor)
        {
            if (interactor == null || m_Devices.ContainsKey(interactor)) return;
            m_Devices.Add(interactor, new Device { Model = new TrackedDeviceModel(m_NextPointerId++) });
            m_Order.Add(interactor);
        }

        public void UnregisterInteractor(IUIInteractor interactor)
        {
            if (interactor == null || !m_Devices.TryGetValue(interactor, out var device)) return;
            if (device.EventData != null) Release(device, device.EventData, null);
            if (device.EventData != null) HandlePointerExitAndEnter(device.EventData, null);
            m_Devices.Remove(interactor);
            m_Order.Remove(interactor);
        }

        /// <summary>The model of a registered interactor as last processed.</summary>
        public bool GetTrackedDeviceModel(IUIInteractor interactor, out TrackedDeviceModel model)
        {
            if (interactor != null && m_Devices.TryGetValue(interactor, out var device))
            {
                model = device.Model;
                return true;
            }
            model = default;
            return false;
        }

        public override bool IsPointerOverGameObject(int pointerId)
        {
            foreach (var device in m_Devices.Values)
                if ((pointerId < 0 || device.Model.pointerId == pointerId) && device.EventData?.pointerEnter != null) return true;
            return false;
        }

        /// <summary>
        /// Only registered tracked-device interactors are processed here. XRI's module also handles
        /// mouse, touch and navigation (move, submit, cancel) input, which this stub never sends.
        /// </summary>
        public override void Process()
        {
            foreach (var interactor in m_Order.ToArray())
            {
                if (interactor is Object unityObject && unityObject == null)
                {
                    UnregisterInteractor(interactor);
                    continue;
                }
                ProcessDevice(interactor, m_Devices[interactor]);
            }
        }

        void ProcessDevice(IUIInteractor interactor, Device device)
        {
            var model = device.Model;
            interactor.UpdateUIModel(ref model);

            var eventData = device.EventData ??= new TrackedDeviceEventData(eventSystem);
            eventData.Reset();
            eventData.pointerId = model.pointerId;
            eventData.interactor = interactor;
            eventData.rayPoints = model.raycastPoints;
            eventData.layerMask = model.raycastLayerMask;
            eventData.rayHitIndex = 0;
            eventData.button = PointerEventData.InputButton.Left;

            m_RaycastResultCache.Clear();
            // Only the TrackedDeviceGraphicRaycasters in the static registry are cast through.
            // XRI's module casts through every raycaster the EventSystem knows, physics raycasters
            // included, so this stub never hits 3D objects.
            foreach (var raycaster in TrackedDeviceGraphicRaycasterRegistry.Active)
                raycaster.Raycast(eventData, m_RaycastResultCache);
            m_RaycastResultCache.Sort((a, b) => a.distance != b.distance ? a.distance.CompareTo(b.distance) : b.depth.CompareTo(a.depth));
            var hit = FindFirstRaycast(m_RaycastResultCache);
            m_RaycastResultCache.Clear();

            eventData.pointerCurrentRaycast = hit;
            if (hit.gameObject != null)
            {
                eventData.worldPosition = hit.worldPosition;
                eventData.worldNormal = hit.worldNormal;
            }
            model.currentRaycast = hit;
            model.currentRaycastEndpointIndex = hit.gameObject != null ? eventData.rayHitIndex : 0;

            HandlePointerExitAndEnter(eventData, hit.gameObject);

            if (model.select && !device.WasSelected) Press(eventData, hit);
            else if (!model.select && device.WasSelected) Release(device, eventData, hit.gameObject);
            device.WasSelected = model.select;
            device.Model = model;
        }

        void Press(TrackedDeviceEventData eventData, RaycastResult hit)
        {
            var target = hit.gameObject;
            eventData.pressPosition = eventData.position;
            eventData.pointerPressRaycast = hit;
            eventData.eligibleForClick = true;
            eventData.rawPointerPress = target;
            if (target == null)
            {
                eventData.pointerPress = null;
                return;
            }
            var pressed = ExecuteEvents.ExecuteHierarchy(target, eventData, ExecuteEvents.pointerDownHandler);
            if (pressed == null) pressed = ExecuteEvents.GetEventHandler<IPointerClickHandler>(target);
            eventData.pointerPress = pressed;
            eventData.clickTime = Time.unscaledTime;
        }

        void Release(Device device, TrackedDeviceEventData eventData, GameObject currentTarget)
        {
            if (!device.WasSelected) return;
            device.WasSelected = false;
            var pressed = eventData.pointerPress;
            if (pressed != null)
            {
                ExecuteEvents.Execute(pressed, eventData, ExecuteEvents.pointerUpHandler);
                var clickHandler = currentTarget != null ? ExecuteEvents.GetEventHandler<IPointerClickHandler>(currentTarget) : null;
                if (eventData.eligibleForClick && clickHandler == pressed)
                {
                    eventData.clickCount++;
                    ExecuteEvents.Execute(pressed, eventData, ExecuteEvents.pointerClickHandler);
                }
            }
            eventData.eligibleForClick = false;
            eventData.pointerPress = null;
            eventData.rawPointerPress = null;
        }
    }

    /// <summary>The enabled TrackedDeviceGraphicRaycasters, which XRUIInputModule casts through.</summary>
    static class TrackedDeviceGraphicRaycasterRegistry
    {
        static readonly List<TrackedDeviceGraphicRaycaster> s_Active = new List<TrackedDeviceGraphicRaycaster>();

        internal static IEnumerable<TrackedDeviceGraphicRaycaster> Active
        {
            get
            {
                s_Active.RemoveAll(r => r == null);
                return s_Active.ToArray();
            }
        }

        internal static void Add(TrackedDeviceGraphicRaycaster raycaster)
        {
            if (!s_Active.Contains(raycaster)) s_Active.Add(raycaster);
        }

        internal static void Remove(TrackedDeviceGraphicRaycaster raycaster) => s_Active.Remove(raycaster);
    }
}
