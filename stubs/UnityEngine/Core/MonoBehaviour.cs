// Stand-in for Unity's UnityEngine.MonoBehaviour: the script messages (Awake, OnEnable, Start, Update,
// LateUpdate, FixedUpdate, OnDisable, OnDestroy, OnApplicationQuit, public or private) called as Unity calls
// them, coroutines and Invoke, all driven by FrameLoop.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        static readonly ConcurrentDictionary<(Type, string), MethodInfo> s_Messages = new ConcurrentDictionary<(Type, string), MethodInfo>();
        internal bool m_Awoken;
        internal bool m_Started;
        internal bool m_EnableCalled;

        internal static MethodInfo FindMessage(Type type, string name)
        {
            return s_Messages.GetOrAdd((type, name), key =>
            {
                for (int parameters = 0; parameters <= 1; parameters++)
                    for (var t = key.Item1; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                        foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                            if (m.Name == key.Item2 && m.GetParameters().Length == parameters && !m.IsGenericMethodDefinition) return m;
                return null;
            });
        }

        /// <summary>Calls a message if this script has it; a message that returns IEnumerator runs as a coroutine.</summary>
        internal bool CallMessage(string name, object argument = null)
        {
            FrameLoop.EnsureMainThread();
            var method = FindMessage(GetType(), name);
            if (method == null) return false;
            try
            {
                var parameters = method.GetParameters();
                object result = method.Invoke(this, parameters.Length == 0 ? null : new[] { argument ?? DefaultOf(parameters[0].ParameterType) });
                // Any message that returns IEnumerator is started as a coroutine here, Awake
                // included, while Unity lets Start run as a coroutine but not Awake.
                if (result is IEnumerator routine) StartCoroutine(routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, this);
            }
            return true;
        }
        static object DefaultOf(Type t) => t.IsValueType ? Activator.CreateInstance(t) : null;

        internal override void OnHierarchyActivated()
        {
            if (!m_Awoken)
            {
                m_Awoken = true;
                FrameLoop.Register(this);
                CallMessage("Awake");
                if (m_Destroyed || !gameObject.activeInHierarchy) return;
            }
            if (enabled && !m_EnableCalled)
            {
                m_EnableCalled = true;
                CallMessage("OnEnable");
            }
        }

        internal override void OnHierarchyDeactivated()
        {
            FrameLoop.StopCoroutines(this, null);
            if (m_EnableCalled)
            {
                m_EnableCalled = false;
                CallMessage("OnDisable");
            }
        }

        internal override void OnEnabledChanged(bool enabled)
        {
            if (enabled) OnHierarchyActivated();
            else if (m_EnableCalled)
            {
                m_EnableCalled = false;
                CallMessage("OnDisable");
            }
        }

        internal override void OnComponentDestroyed()
        {
            if (m_EnableCalled)
            {
                m_EnableCalled = false;
                CallMessage("OnDisable");
            }
            FrameLoop.StopCoroutines(this, null);
            FrameLoop.CancelInvokes(this, null);
            if (m_Awoken) CallMessage("OnDestroy");
        }

        /// <summary>
        /// Only the IEnumerator overload exists here; Unity also has StartCoroutine(string) and
        /// StartCoroutine(string, object).
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            return FrameLoop.StartCoroutine(this, routine, null);
        }
        public void StopCoroutine(IEnumerator routine) { if (routine != null) FrameLoop.StopCoroutine(this, c => c.Routine == routine); }
        public void StopCoroutine(Coroutine routine) { if (routine != null) FrameLoop.StopCoroutine(this, c => c == routine); }
        public void StopAllCoroutines() => FrameLoop.StopCoroutines(this, null);

        public void Invoke(string methodName, float time) => FrameLoop.AddInvoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => FrameLoop.AddInvoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => FrameLoop.CancelInvokes(this, null);
        public void CancelInvoke(string methodName) => FrameLoop.CancelInvokes(this, methodName);
    }
}
