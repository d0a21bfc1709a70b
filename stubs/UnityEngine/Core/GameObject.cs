// Stand-in for Unity's UnityEngine.GameObject: components, activation (with the MonoBehaviour messages it
// triggers), tags, layers, scenes, Find.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed partial class GameObject : Object
    {
        static readonly List<GameObject> s_All = new List<GameObject>();
        readonly List<Component> m_Components = new List<Component>();
        Transform m_Transform;
        bool m_ActiveSelf = true;
        internal Scene m_Scene;
        string m_Tag = "Untagged";
        int m_Layer;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            FrameLoop.EnsureMainThread();
            this.name = name;
            bool rect = components != null && components.Contains(typeof(RectTransform));
            m_Transform = rect ? new RectTransform() : new Transform();
            m_Transform.gameObject = this;
            m_Components.Add(m_Transform);
            m_Scene = SceneManager.GetActiveScene();
            s_All.Add(this);
            if (components != null)
                foreach (var t in components)
                    if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        internal GameObject(string name, bool rectTransform, bool register)
        {
            this.name = name;
            m_Transform = rectTransform ? new RectTransform() : new Transform();
            m_Transform.gameObject = this;
            m_Components.Add(m_Transform);
            if (register) s_All.Add(this);
        }

        internal static IEnumerable<GameObject> AllLive() => s_All.ToArray().Where(g => !g.m_Destroyed);
        internal static void ClearAll() => s_All.Clear();
        internal List<Component> ComponentList => m_Components;

        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed) return false;
                for (var t = m_Transform; t != null; t = t.parent)
                    if (!t.gameObject.m_ActiveSelf) return false;
                return true;
            }
        }
        /// <summary>
        /// Any int is stored as the layer. Unity accepts only layers 0 to 31 and logs an error for
        /// any other value.
        /// </summary>
        public int layer { get => m_Layer; set => m_Layer = value; }
        /// <summary>
        /// Any tag string is accepted, and null becomes Untagged. Unity throws a UnityException
        /// when the tag is not defined in the tag manager.
        /// </summary>
        public string tag { get => m_Tag; set => m_Tag = value ?? "Untagged"; }
        public bool CompareTag(string tag) => m_Tag == tag;
        public Scene scene => m_Transform.parent == null ? m_Scene : m_Transform.root.gameObject.m_Scene;

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed) return;
            bool before = activeInHierarchy;
            m_ActiveSelf = value;
            bool after = activeInHierarchy;
            if (before != after) PropagateActivation(after);
        }

        /// <summary>Calls the activation messages of this object and the children that follow its state.</summary>
        internal void PropagateActivation(bool active)
        {
            foreach (var c in m_Components.ToArray())
            {
                if (c is Behaviour b && !c.m_Destroyed)
                {
                    if (active) b.OnHierarchyActivated(); else b.OnHierarchyDeactivated();
                }
            }
            for (int i = 0; i < m_Transform.childCount; i++)
            {
                var child = m_Transform.GetChild(i).gameObject;
                if (child.m_ActiveSelf) child.PropagateActivation(active);
            }
        }

        internal void SetActiveSelfSilently(bool value) => m_ActiveSelf = value;

        internal void MoveToScene(Scene target)
        {
            if (m_Transform.parent != null) return;
            m_Scene = target;
        }
        internal void AttachToScene(Scene target)
        {
            if (m_Transform.parent == null) m_Scene = target;
        }

        /// <summary>Registers a fresh clone made by Instantiate and wakes its components.</summary>
        internal void ActivateClone()
        {
            foreach (var t in m_Transform.SelfAndDescendants()) s_All.Add(t.gameObject);
            if (activeInHierarchy) PropagateActivation(true);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (m_Destroyed) throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
            if (typeof(RectTransform).IsAssignableFrom(componentType))
            {
                if (!(m_Transform is RectTransform)) ReplaceTransform(new RectTransform());
                return m_Transform;
            }
            if (typeof(Transform).IsAssignableFrom(componentType)) return m_Transform;
            var component = CreateComponent(componentType);
            if (activeInHierarchy && component is Behaviour b) b.OnHierarchyActivated();
            return component;
        }

        /// <summary>Creates and attaches a component without calling any message.</summary>
        internal Component CreateComponent(Type componentType)
        {
            if (componentType.IsAbstract || !typeof(Component).IsAssignableFrom(componentType))
                throw new ArgumentException($"AddComponent asking for invalid type '{componentType.Name}'");
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var needed in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (needed != null && GetComponent(needed) == null && !needed.IsAbstract) AddComponent(needed);
            Component.s_Constructing = this;
            Component component;
            try { component = (Component)Activator.CreateInstance(componentType, true); }
            finally { Component.s_Constructing = null; }
            component.gameObject = this;
            m_Components.Add(component);
            return component;
        }

        void ReplaceTransform(Transform replacement)
        {
            var old = m_Transform;
            replacement.gameObject = this;
            replacement.CopyFrom(old);
            m_Components[m_Components.IndexOf(old)] = replacement;
            m_Transform = replacement;
            old.m_Destroyed = true;
        }

        internal void RemoveComponent(Component component) => m_Components.Remove(component);

        public T GetComponent<T>()
        {
            foreach (var c in m_Components)
                if (c is T t && !c.m_Destroyed) return t;
            return default;
        }
        public Component GetComponent(Type type)
        {
            foreach (var c in m_Components)
                if (type.IsInstanceOfType(c) && !c.m_Destroyed) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }
        public T[] GetComponents<T>() => m_Components.Where(c => !c.m_Destroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
            => m_Transform.SelfAndDescendants(includeInactive).SelectMany(t => t.gameObject.GetComponents<T>()).ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); result.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var result = new List<T>();
            for (var t = m_Transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) result.AddRange(t.gameObject.GetComponents<T>());
            return result.ToArray();
        }
        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool received = false;
            foreach (var c in m_Components.OfType<MonoBehaviour>().ToArray())
                received |= c.CallMessage(methodName, value);
            if (!received && options == SendMessageOptions.RequireReceiver)
                Debug.LogError($"SendMessage {methodName} has no receiver!");
        }

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (name.Contains('/'))
            {
                string path = name.TrimStart('/');
                int slash = path.IndexOf('/');
                string rootName = slash < 0 ? path : path.Substring(0, slash);
                foreach (var root in AllLive().Where(g => g.transform.parent == null && g.name == rootName && g.activeInHierarchy))
                {
                    var found = slash < 0 ? root.transform : root.transform.Find(path.Substring(slash + 1));
                    if (found != null && found.gameObject.activeInHierarchy) return found.gameObject;
                }
                return null;
            }
            return AllLive().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            if (activeInHierarchy) PropagateActivation(false);
            DestroyHierarchy();
            m_Transform.DetachFromParent();
        }
        void DestroyHierarchy()
        {
            for (int i = m_Transform.childCount - 1; i >= 0; i--)
                m_Transform.GetChild(i).gameObject.DestroyHierarchy();
            foreach (var c in m_Components.ToArray()) c.DestroyComponent();
            m_Destroyed = true;
            s_All.Remove(this);
        }
    }

    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException() { }
        public MissingReferenceException(string message) : base(message) { }
    }

    public class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
    }
}
