using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit.Abstractions;
using XR.External;
using XR.General;

namespace XR.Tests.GuidesLayoutMultiUser
{
    /// <summary>
    /// Base of this area's tests: the player's log is kept (errors and exceptions are written to the test
    /// output), and objects are put in the scene as a scene would hold them.
    /// </summary>
    public abstract partial class SceneTest : EngineTest
    {
        protected readonly ITestOutputHelper Output;
        protected readonly List<string> Errors = new List<string>();
        protected readonly List<string> Logs = new List<string>();
        readonly List<Action> _cleanup = new List<Action>();

        protected SceneTest(ITestOutputHelper output)
        {
            Output = output;
            Application.logMessageReceived += OnLog;
        }

        void OnLog(string message, string stackTrace, LogType type)
        {
            lock (Logs) Logs.Add(type + ": " + message);
            if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
            {
                lock (Errors) Errors.Add(message);
                try { Output.WriteLine(type + ": " + message + "\n" + stackTrace); } catch (InvalidOperationException) { }
            }
        }

        public override void Dispose()
        {
            Application.logMessageReceived -= OnLog;
            foreach (var action in _cleanup) try { action(); } catch (Exception) { }
            base.Dispose();
        }

        protected void OnDispose(Action action) => _cleanup.Add(action);

        /// <summary>An active object with a component, its serialized fields set before it wakes.</summary>
        protected static T Add<T>(params (string field, object value)[] fields) where T : Component
            => AddTo<T>(null, fields);

        protected static T AddTo<T>(Transform parent, params (string field, object value)[] fields) where T : Component
        {
            var component = Make<T>();
            if (parent != null) component.transform.SetParent(parent, false);
            foreach (var (field, value) in fields) SetField(component, field, value);
            component.gameObject.SetActive(true);
            return component;
        }

        /// <summary>
        /// An active object with a component whose serialized references (objects, transforms, texts, buttons,
        /// toggles, sliders, images, materials, child panels, arrays and lists) are filled with child objects of
        /// their own, as a prefab holds them (see Wire); the given fields are set first.
        /// </summary>
        protected static T AddWired<T>(params (string field, object value)[] fields) where T : Component
            => AddWiredTo<T>(null, fields);

        protected static T AddWiredTo<T>(Transform parent, params (string field, object value)[] fields) where T : Component
        {
            var component = Wired<T>(parent, fields);
            component.gameObject.SetActive(true);
            return component;
        }

        /// <summary>As AddWired, but left inactive (a panel the code shows later).</summary>
        protected static T Wired<T>(Transform parent, params (string field, object value)[] fields) where T : Component
        {
            var component = Make<T>();
            if (parent != null) component.transform.SetParent(parent, false);
            foreach (var (field, value) in fields) SetField(component, field, value);
            Wire(component);
            return component;
        }

        /// <summary>
        /// Fills the component's unset serialized references: engine and UI parts with active children, the
        /// program's own components with inactive children (a child panel or a prefab, asleep until shown).
        /// </summary>
        protected static void Wire(Component component) => Wire(component, 3);

        static void Wire(Component component, int depth)
        {
            for (var t = component.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    if (f.GetValue(component) is Array array)
                    {
                        // A sized array of references (the inspector's slots): each empty slot gets its part.
                        for (int i = 0; i < array.Length; i++)
                            if (array.GetValue(i) == null) array.SetValue(Part(f.FieldType.GetElementType(), component.transform, f.Name + i, depth), i);
                        continue;
                    }
                    if (f.GetValue(component) != null) continue;
                    var value = Part(f.FieldType, component.transform, f.Name, depth);
                    if (value != null) f.SetValue(component, value);
                }
            }
        }

        /// <summary>
        /// A prefab: an active object kept under an inactive holder, so it does not wake itself, while the
        /// copies Instantiate makes of it wake where they are put.
        /// </summary>
        protected static GameObject Prefab(string name, params Type[] components)
        {
            var holder = new GameObject("Prefabs");
            holder.SetActive(false);
            var prefab = new GameObject(name);
            prefab.transform.SetParent(holder.transform, false);
            foreach (var type in components) prefab.AddComponent(type);
            return prefab;
        }

        /// <summary>A prefab of a component, its references filled as Wire does.</summary>
        protected static T WiredPrefab<T>(string name) where T : Component
        {
            var component = Prefab(name, typeof(T)).GetComponent<T>();
            Wire(component);
            return component;
        }

        static object Part(Type type, Transform parent, string name, int depth)
        {
            if (name.IndexOf("prefab", StringComparison.OrdinalIgnoreCase) >= 0 && !type.IsArray && !type.IsGenericType)
            {
                if (type == typeof(GameObject)) return Prefab(name);
                if (typeof(Component).IsAssignableFrom(type) && !type.IsAbstract)
                {
                    var prefab = Prefab(name, type == typeof(Transform) ? new Type[0] : new[] { type });
                    var prefabComponent = type == typeof(Transform) ? prefab.transform : prefab.GetComponent(type);
                    if (!(type.Namespace ?? "").StartsWith("UnityEngine") && depth > 0) Wire(prefabComponent, depth - 1);
                    return prefabComponent;
                }
            }
            if (type == typeof(GameObject))
            {
                var go = new GameObject(name);
                go.transform.SetParent(parent, false);
                return go;
            }
            if (type == typeof(Material)) return new Material((Shader)null);
            if (type.IsArray)
            {
                return Array.CreateInstance(type.GetElementType(), 0);
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                return Activator.CreateInstance(type);
            if (!typeof(Component).IsAssignableFrom(type)) return null;
            var ns = type.Namespace ?? "";
            if (!(ns.StartsWith("UnityEngine") || ns.StartsWith("TMPro")))
            {
                // A part of the program's own (a child panel, a prefab): there, but asleep until the code shows it.
                if (type.IsAbstract || depth <= 0) return null;
                var part = new GameObject(name);
                part.SetActive(false);
                part.transform.SetParent(parent, false);
                var partComponent = part.AddComponent(type);
                Wire(partComponent, depth - 1);
                return partComponent;
            }
            Type concrete = type;
            if (type == typeof(TMPro.TMP_Text) || type == typeof(UnityEngine.UI.Graphic) || type == typeof(UnityEngine.UI.MaskableGraphic))
                concrete = type == typeof(TMPro.TMP_Text) ? typeof(TMPro.TextMeshProUGUI) : typeof(UnityEngine.UI.Image);
            else if (type == typeof(UnityEngine.UI.Selectable)) concrete = typeof(UnityEngine.UI.Button);
            if (concrete.IsAbstract) return null;
            var child = new GameObject(name);
            child.transform.SetParent(parent, false);
            if (concrete == typeof(Transform)) return child.transform;
            var made = child.GetComponent(concrete) ?? child.AddComponent(concrete);
            if (made is UnityEngine.UI.Selectable selectable && selectable.targetGraphic == null)
            {
                // A control is drawn by an image of its own (its target graphic), a toggle shows a checkmark.
                selectable.targetGraphic = child.AddComponent<UnityEngine.UI.Image>();
                if (selectable is UnityEngine.UI.Toggle toggle)
                {
                    var checkmark = new GameObject("Checkmark");
                    checkmark.transform.SetParent(child.transform, false);
                    toggle.graphic = checkmark.AddComponent<UnityEngine.UI.Image>();
                }
            }
            return made;
        }

        /// <summary>An inactive object with a component (for a serialized reference to a child panel or a prefab).</summary>
        protected static T Child<T>(Transform parent = null, bool active = true) where T : Component
        {
            var go = new GameObject(typeof(T).Name);
            if (parent != null) go.transform.SetParent(parent, false);
            var component = go.AddComponent<T>();
            go.SetActive(active);
            return component;
        }

        protected static GameObject Go(string name = "Object", bool active = true)
        {
            var go = new GameObject(name);
            go.SetActive(active);
            return go;
        }

        /// <summary>
        /// A singleton of the rig that persists across scenes (menus, controllers) that the path only touches:
        /// the real component is in the scene and registered as its Instance, but not woken, as waking it
        /// needs the headset rig.
        /// </summary>
        protected static T Standby<T>() where T : Component
        {
            var component = Make<T>();
            SetStatic(typeof(T), "Instance", component);
            return component;
        }

        /// <summary>Standby, with its serialized references filled as Wire does.</summary>
        protected static T StandbyWired<T>() where T : Component
        {
            var component = Standby<T>();
            Wire(component);
            return component;
        }

        protected static void SetStatic(Type type, string name, object value)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                var p = t.GetProperty(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (p != null && p.GetSetMethod(true) != null) { p.SetValue(null, value); return; }
                if (p != null)
                {
                    var backing = t.GetField("<" + name + ">k__BackingField", BindingFlags.Static | BindingFlags.NonPublic);
                    if (backing != null) { backing.SetValue(null, value); return; }
                }
                var f = t.GetField(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        ?? t.GetField("_" + char.ToLowerInvariant(name[0]) + name.Substring(1), BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (f != null) { f.SetValue(null, value); return; }
            }
            throw new MissingMemberException(type.Name, name);
        }

        protected static Camera MainCamera()
        {
            var camera = Add<Camera>();
            camera.gameObject.tag = "MainCamera";
            return camera;
        }

        /// <summary>
        /// The web service of the test, the licensing manager and the file cache, as the start-up scene leaves
        /// them for the experiences.
        /// </summary>
        protected FakeWebService StartWebService()
        {
            var web = new FakeWebService();
            OnDispose(web.Dispose);
            UseWebService(web.BaseUrl);
            return web;
        }

        /// <summary>The licensing manager, the web client on the web service at the URL, and the file cache.</summary>
        protected void UseWebService(string url)
        {
            if (LicensingManager.Instance == null)
            {
                Add<LicensingManager>();
                FrameLoop.Step();
            }
#pragma warning disable CS0612
            WebClientManager.Create(url);
#pragma warning restore CS0612
            var cache = new FileCacheManager(Path.Combine(DataPath, "XR"));
            Managers.Add<FileCacheManager>(cache);
            cache.ChangeServerCache(System.Guid.NewGuid(), "127.0.0.1"); // the connected server's cache
        }
    }
}
