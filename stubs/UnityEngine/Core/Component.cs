// Stand-in for Unity's UnityEngine.Component and Behaviour: a component's object, transform, lookups and
// enabled state.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        [ThreadStatic] internal static GameObject s_Constructing;
        GameObject m_GameObject;

        public Component() { m_GameObject = s_Constructing; }

        public GameObject gameObject { get => m_GameObject; internal set => m_GameObject = value; }
        public Transform transform => m_GameObject?.transform;
        public override string name { get => m_GameObject != null ? m_GameObject.name : base.name; set { if (m_GameObject != null) m_GameObject.name = value; else base.name = value; } }
        public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }
        public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => m_GameObject.GetComponentsInChildren(results);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive) => m_GameObject.GetComponentsInParent<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            // Destroying the Transform here destroys its whole GameObject. Unity instead refuses
            // to destroy a Transform, logs an error telling you to destroy the game object, and
            // leaves both in place.
            if (this is Transform) { m_GameObject.DestroyNow(); return; }
            DestroyComponent();
        }

        /// <summary>Disables, sends OnDestroy and detaches this component.</summary>
        internal virtual void DestroyComponent()
        {
            if (m_Destroyed) return;
            if (this is Behaviour b) b.OnComponentDestroyed();
            m_Destroyed = true;
            m_GameObject?.RemoveComponent(this);
        }
    }

    public class Behaviour : Component
    {
        bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (gameObject != null && gameObject.activeInHierarchy && !m_Destroyed) OnEnabledChanged(value);
            }
        }
        public bool isActiveAndEnabled => m_Enabled && gameObject != null && gameObject.activeInHierarchy && !m_Destroyed;

        internal void SetEnabledSilently(bool value) => m_Enabled = value;
        internal virtual void OnHierarchyActivated() { }
        internal virtual void OnHierarchyDeactivated() { }
        internal virtual void OnEnabledChanged(bool enabled) { }
        internal virtual void OnComponentDestroyed() { }
    }
}
