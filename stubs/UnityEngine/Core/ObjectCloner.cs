// Part of the UnityEngine.Object stand-in: what Instantiate copies. As Unity's serializer does, it copies the
// serialized fields (public, or marked [SerializeField]) of each component, and the whole state of the engine's
// own components that are not behaviours (renderers' materials, mesh filters' meshes, colliders' shapes), which
// Unity serializes too; it deep-copies serializable lists, arrays and plain classes, and points references to
// objects inside the copied hierarchy at their copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    static class ObjectCloner
    {
        internal static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var pairs = new List<(Component from, Component to)>();
            var root = CloneObjects(source, map, pairs);
            foreach (var (from, to) in pairs)
            {
                if (from is Transform) continue;
                CopyFields(from, to, map, typeof(Component));
                if (!(from is Behaviour) && from.GetType().Assembly == typeof(Object).Assembly) CopyEngineState(from, to, map);
            }
            return root;
        }

        /// <summary>The fields an engine component keeps its settings in (events and delegates aside).</summary>
        static void CopyEngineState(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (var t = from.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !IsSerialized(f) && !typeof(Delegate).IsAssignableFrom(f.FieldType))
                        f.SetValue(to, CopyValue(f.GetValue(from), map, 0));
        }

        static GameObject CloneObjects(GameObject source, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var clone = new GameObject(source.name, source.transform is RectTransform, register: false);
            clone.SetActiveSelfSilently(source.activeSelf);
            clone.layer = source.layer;
            clone.tag = source.tag;
            clone.transform.CopyLocal(source.transform);
            map[source] = clone;
            map[source.transform] = clone.transform;
            foreach (var c in source.ComponentList)
            {
                if (c is Transform || c.m_Destroyed) continue;
                var copy = clone.CreateComponent(c.GetType());
                if (c is Behaviour b) ((Behaviour)copy).SetEnabledSilently(b.enabled);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            for (int i = 0; i < source.transform.childCount; i++)
            {
                var child = CloneObjects(source.transform.GetChild(i).gameObject, map, pairs);
                child.transform.SetParent(clone.transform, false, false);
            }
            return clone;
        }

        internal static Object CloneAsset(Object original)
        {
            // Assets that keep their data in private fields are copied by their own copy constructors.
            Object copy = original switch
            {
                Material material => new Material(material),
                Mesh mesh => mesh.Copy(),
                RenderTexture rt => new RenderTexture(rt.width, rt.height, rt.depth, rt.format) { antiAliasing = rt.antiAliasing, useMipMap = rt.useMipMap, dimension = rt.dimension },
                Texture2D texture => texture.Copy(),
                _ => null
            };
            if (copy == null)
            {
                copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, new Dictionary<Object, Object> { [original] = copy }, typeof(Object));
            }
            copy.name = original.name + "(Clone)";
            if (copy is ScriptableObject so) so.SendMessageIfPresent("OnEnable");
            return copy;
        }

        static bool IsSerialized(FieldInfo f)
        {
            if (f.IsStatic || f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false)) return false;
            return f.IsPublic || f.IsDefined(typeof(SerializeField), true) || f.IsDefined(typeof(SerializeReference), true);
        }

        internal static void CopyFields(object from, object to, Dictionary<Object, Object> map, Type stopAt)
        {
            for (var t = from.GetType(); t != null && t != stopAt && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (IsSerialized(f)) f.SetValue(to, CopyValue(f.GetValue(from), map, 0));
        }

        static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            switch (value)
            {
                // A null stays null here; outside [SerializeReference] fields, Unity's serializer
                // gives the copy a new default instance for a null field of a [Serializable]
                // class.
                case null: return null;
                case Object o: return map.TryGetValue(o, out var mapped) ? mapped : o;
                case string _: return value;
            }
            var type = value.GetType();
            // Past depth 8 the value is returned as is, so the clone shares it with the original;
            // Unity's serializer stops at depth 10 and drops deeper data.
            if (type.IsPrimitive || type.IsEnum || depth > 8) return value;
            if (value is Array array)
            {
                var copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map, depth + 1), i);
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)value) list.Add(CopyValue(item, map, depth + 1));
                return list;
            }
            // Each occurrence gets its own copy, so two [SerializeReference] fields holding one
            // object end up with separate objects, where Unity keeps them shared.
            if (type.IsDefined(typeof(SerializableAttribute), false) && !type.IsValueType && type.GetConstructor(Type.EmptyTypes) != null
                && !typeof(Delegate).IsAssignableFrom(type))
            {
                var copy = Activator.CreateInstance(type);
                CopyFields(value, copy, map, typeof(object));
                return copy;
            }
            // A value Unity cannot serialize, such as a Dictionary, is shared by reference here;
            // Unity's clone keeps the value the new component was constructed with.
            return value;
        }
    }
}
