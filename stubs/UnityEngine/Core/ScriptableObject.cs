// Stand-in for Unity's UnityEngine.ScriptableObject: data objects made with CreateInstance (Awake and
// OnEnable called as Unity does).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        static readonly List<ScriptableObject> s_All = new List<ScriptableObject>();

        /// <summary>
        /// Objects made with new are registered here with no message, whereas Unity logs a warning
        /// that a ScriptableObject must be created with CreateInstance.
        /// </summary>
        public ScriptableObject() { s_All.Add(this); }

        internal static IEnumerable<ScriptableObject> AllLive() => s_All.ToArray().Where(s => !s.m_Destroyed);
        internal static void ClearAll() => s_All.Clear();

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            so.SendMessageIfPresent("Awake");
            so.SendMessageIfPresent("OnEnable");
            return so;
        }

        internal void SendMessageIfPresent(string message)
        {
            for (var t = GetType(); t != null && t != typeof(ScriptableObject); t = t.BaseType)
            {
                var m = t.GetMethod(message, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(this, null); }
                catch (System.Reflection.TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, this); }
                return;
            }
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            SendMessageIfPresent("OnDisable");
            SendMessageIfPresent("OnDestroy");
            m_Destroyed = true;
            s_All.Remove(this);
        }
    }
}
