// Stand-in for Unity's UnityEngine.JsonUtility: FromJson reads JSON into the serialized fields (public, or
// marked [SerializeField], and not [NonSerialized]) of a plain class or struct, as Unity's serializer does:
// nested [Serializable] classes and structs, arrays and List<T>, enums as their numbers, Vector3/Color and the
// like by their fields (x, y, z / r, g, b, a). Fields absent from the JSON keep their initial values; names
// match exactly (or a [FormerlySerializedAs] name). System.Text.Json does the parsing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly JsonDocumentOptions s_Options = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };

        /// <summary>
        /// Only FromJson is offered here; Unity's JsonUtility also has ToJson and
        /// FromJsonOverwrite.
        /// </summary>
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (string.IsNullOrWhiteSpace(json)) return null;
            if (typeof(Object).IsAssignableFrom(type))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            JsonDocument document;
            try { document = JsonDocument.Parse(json, s_Options); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message); }
            using (document)
            {
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                    throw new ArgumentException("JSON must represent an object type.");
                object result = NewInstance(type);
                ReadFields(document.RootElement, result, type);
                return result;
            }
        }

        static object NewInstance(Type type)
            => type.IsValueType || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true)
                : RuntimeHelpers.GetUninitializedObject(type);

        static bool IsSerialized(FieldInfo f)
        {
            if (f.IsStatic || f.IsLiteral || f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false)) return false;
            return f.IsPublic || f.IsDefined(typeof(SerializeField), true);
        }

        /// <summary>Sets each serialized field of target that the JSON object names.</summary>
        static void ReadFields(JsonElement json, object target, Type type)
        {
            for (var t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            {
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!IsSerialized(field) || !TryGetProperty(json, field, out var value)) continue;
                    if (TryRead(value, field.FieldType, field.GetValue(target), out object read)) field.SetValue(target, read);
                }
            }
        }

        static bool TryGetProperty(JsonElement json, FieldInfo field, out JsonElement value)
        {
            if (json.TryGetProperty(field.Name, out value)) return true;
            foreach (Serialization.FormerlySerializedAsAttribute old in field.GetCustomAttributes(typeof(Serialization.FormerlySerializedAsAttribute), false))
                if (json.TryGetProperty(old.oldName, out value)) return true;
            return false;
        }

        static bool IsSerializableType(Type type)
            => type.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(type) && !type.IsAbstract;

        /// <summary>Converts a JSON value to a field's type; false leaves the field as it was.</summary>
        static bool TryRead(JsonElement json, Type type, object current, out object result)
        {
            result = null;
            if (json.ValueKind == JsonValueKind.Null || json.ValueKind == JsonValueKind.Undefined) return false;
            if (type == typeof(string))
            {
                if (json.ValueKind != JsonValueKind.String) return false;
                result = json.GetString();
                return true;
            }
            if (type == typeof(bool))
            {
                if (json.ValueKind == JsonValueKind.True || json.ValueKind == JsonValueKind.False) { result = json.GetBoolean(); return true; }
                if (json.ValueKind == JsonValueKind.Number) { result = json.GetDouble() != 0.0; return true; }
                return false;
            }
            if (type.IsEnum)
            {
                if (json.ValueKind != JsonValueKind.Number || !json.TryGetInt64(out long number)) return false;
                result = Enum.ToObject(type, number);
                return true;
            }
            if (type.IsPrimitive || type == typeof(decimal))
            {
                if (json.ValueKind != JsonValueKind.Number) return false;
                try
                {
                    result = type == typeof(float) || type == typeof(double) || type == typeof(decimal)
                        ? Convert.ChangeType(json.GetDouble(), type)
                        : json.TryGetInt64(out long integer) ? Convert.ChangeType(integer, type) : Convert.ChangeType(Math.Truncate(json.GetDouble()), type);
                    return true;
                }
                catch (OverflowException) { return false; }
            }
            if (typeof(Object).IsAssignableFrom(type)) return false;
            if (type.IsArray && type.GetArrayRank() == 1)
            {
                if (json.ValueKind != JsonValueKind.Array) return false;
                var element = type.GetElementType();
                var items = ReadItems(json, element);
                var array = Array.CreateInstance(element, items.Count);
                for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                result = array;
                return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                if (json.ValueKind != JsonValueKind.Array) return false;
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in ReadItems(json, type.GetGenericArguments()[0])) list.Add(item);
                result = list;
                return true;
            }
            if (IsSerializableType(type) && !type.IsGenericTypeDefinition && json.ValueKind == JsonValueKind.Object)
            {
                object instance = type.IsValueType ? (current ?? NewInstance(type)) : NewInstance(type);
                ReadFields(json, instance, type);
                result = instance;
                return true;
            }
            return false;
        }

        static List<object> ReadItems(JsonElement array, Type element)
        {
            var items = new List<object>();
            foreach (var item in array.EnumerateArray())
                items.Add(TryRead(item, element, null, out object value) ? value : Default(element));
            return items;
        }

        static object Default(Type type)
        {
            if (type.IsValueType) return Activator.CreateInstance(type);
            if (type == typeof(string)) return "";
            return IsSerializableType(type) && !typeof(Object).IsAssignableFrom(type) ? NewInstance(type) : null;
        }
    }
}
