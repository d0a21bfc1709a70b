// Stand-in for Unity's uGUI package (UnityEngine.EventSystems.BaseInputModule, BaseRaycaster and the list of
// active raycasters): the bases that input modules and raycasters derive from. The pointer enter/exit
// bookkeeping is done for real; which devices feed a module is up to the module.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    [RequireComponent(typeof(EventSystem))]
    public abstract class BaseInputModule : UIBehaviour
    {
        [System.NonSerialized] protected List<RaycastResult> m_RaycastResultCache = new List<RaycastResult>();
        EventSystem m_EventSystem;
        BaseEventData m_BaseEventData;
        AxisEventData m_AxisEventData;

        protected EventSystem eventSystem => m_EventSystem != null ? m_EventSystem : (m_EventSystem = GetComponent<EventSystem>());

        protected override void OnEnable()
        {
            base.OnEnable();
            m_EventSystem = GetComponent<EventSystem>();
            if (m_EventSystem != null) m_EventSystem.UpdateModules();
        }

        protected override void OnDisable()
        {
            if (m_EventSystem != null) m_EventSystem.UpdateModules();
            base.OnDisable();
        }

        public abstract void Process();

        protected static RaycastResult FindFirstRaycast(List<RaycastResult> candidates)
        {
            foreach (var r in candidates)
                if (r.gameObject != null) return r;
            return new RaycastResult();
        }
        protected static MoveDirection DetermineMoveDirection(float x, float y, float deadZone)
        {
            if (new Vector2(x, y).sqrMagnitude < deadZone * deadZone) return MoveDirection.None;
            if (Mathf.Abs(x) > Mathf.Abs(y)) return x > 0 ? MoveDirection.Right : MoveDirection.Left;
            return y > 0 ? MoveDirection.Up : MoveDirection.Down;
        }

        /// <summary>The deepest object that both objects are under, or null.</summary>
        protected static GameObject FindCommonRoot(GameObject g1, GameObject g2)
        {
            if (g1 == null || g2 == null) return null;
            for (var t1 = g1.transform; t1 != null; t1 = t1.parent)
                for (var t2 = g2.transform; t2 != null; t2 = t2.parent)
                    if (t1 == t2) return t1.gameObject;
            return null;
        }

        /// <summary>Sends exit events to what the pointer left and enter events to what it entered, up to their common parent.</summary>
        protected void HandlePointerExitAndEnter(PointerEventData currentPointerData, GameObject newEnterTarget)
        {
            if (newEnterTarget == null || currentPointerData.pointerEnter == null)
            {
                foreach (var hovered in currentPointerData.hovered.ToArray())
                    ExecuteEvents.Execute(hovered, currentPointerData, ExecuteEvents.pointerExitHandler);
                currentPointerData.hovered.Clear();
                if (newEnterTarget == null)
                {
                    currentPointerData.pointerEnter = null;
                    return;
                }
            }
            if (currentPointerData.pointerEnter == newEnterTarget && newEnterTarget) return;

            GameObject commonRoot = FindCommonRoot(currentPointerData.pointerEnter, newEnterTarget);
            if (currentPointerData.pointerEnter != null)
            {
                for (var t = currentPointerData.pointerEnter.transform; t != null; t = t.parent)
                {
                    if (commonRoot != null && commonRoot.transform == t) break;
                    ExecuteEvents.Execute(t.gameObject, currentPointerData, ExecuteEvents.pointerExitHandler);
                    currentPointerData.hovered.Remove(t.gameObject);
                }
            }
            currentPointerData.pointerEnter = newEnterTarget;
            if (newEnterTarget != null)
            {
                for (var t = newEnterTarget.transform; t != null && t.gameObject != commonRoot; t = t.parent)
                {
                    ExecuteEvents.Execute(t.gameObject, currentPointerData, ExecuteEvents.pointerEnterHandler);
                    currentPointerData.hovered.Add(t.gameObject);
                }
            }
        }

        protected virtual AxisEventData GetAxisEventData(float x, float y, float moveDeadZone)
        {
            m_AxisEventData ??= new AxisEventData(eventSystem);
            m_AxisEventData.Reset();
            m_AxisEventData.moveVector = new Vector2(x, y);
            m_AxisEventData.moveDir = DetermineMoveDirection(x, y, moveDeadZone);
            return m_AxisEventData;
        }

        protected virtual BaseEventData GetBaseEventData()
        {
            m_BaseEventData ??= new BaseEventData(eventSystem);
            m_BaseEventData.Reset();
            return m_BaseEventData;
        }

        public virtual bool IsPointerOverGameObject(int pointerId) => false;
        public virtual bool ShouldActivateModule() => enabled && gameObject.activeInHierarchy;
        public virtual void DeactivateModule() { }
        public virtual void ActivateModule() { }
        public virtual void UpdateModule() { }
        public virtual bool IsModuleSupported() => true;
    }

    public abstract class BaseRaycaster : UIBehaviour
    {

        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);
        public abstract Camera eventCamera { get; }
        public virtual int sortOrderPriority => int.MinValue;
        public virtual int renderOrderPriority => int.MinValue;

        protected override void OnEnable()
        {
            base.OnEnable();
            RaycasterManager.AddRaycaster(this);
        }

        protected override void OnDisable()
        {
            RaycasterManager.RemoveRaycasters(this);
            base.OnDisable();
        }

        /// <summary>
        /// Unity's BaseRaycaster also drops its cached root raycaster here, so a reparented
        /// raycaster finds its new root; this stub only calls the base.
        /// </summary>
        protected override void OnTransformParentChanged()
        {
            base.OnTransformParentChanged();
        }

        public override string ToString() => $"Name: {gameObject}\neventCamera: {eventCamera}\nsortOrderPriority: {sortOrderPriority}\nrenderOrderPriority: {renderOrderPriority}";
    }

    static class RaycasterManager
    {
        static readonly List<BaseRaycaster> s_Raycasters = new List<BaseRaycaster>();

        public static void AddRaycaster(BaseRaycaster baseRaycaster)
        {
            if (!s_Raycasters.Contains(baseRaycaster)) s_Raycasters.Add(baseRaycaster);
        }
        public static void RemoveRaycasters(BaseRaycaster baseRaycaster) => s_Raycasters.Remove(baseRaycaster);
    }
}
