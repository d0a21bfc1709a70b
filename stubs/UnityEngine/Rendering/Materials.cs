// Stand-in for Unity's UnityEngine.Shader and Material: a material keeps its shader, colour, textures,
// keywords and named properties, Shader its global properties and keywords; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();

        /// <summary>
        /// Find builds a new Shader with this on each call, so two lookups of one name give
        /// different objects; Unity gives back the one loaded shader.
        /// </summary>
        Shader(string name) { this.name = name; }

        /// <summary>Every shader name is known: materials only keep their properties.</summary>
        public static Shader Find(string name) => string.IsNullOrEmpty(name) ? null : new Shader(name);

        // Global shader properties and keywords: kept as set and read back as Unity's getters give them; no shader runs.
        static readonly Dictionary<string, object> s_Globals = new Dictionary<string, object>();
        static readonly HashSet<string> s_GlobalKeywords = new HashSet<string>();
        public static void SetGlobalVector(string name, Vector4 value) { lock (s_Globals) s_Globals[name] = value; }
        public static void SetGlobalFloat(string name, float value) { lock (s_Globals) s_Globals[name] = value; }
        public static Vector4 GetGlobalVector(string name) { lock (s_Globals) return s_Globals.TryGetValue(name, out var v) && v is Vector4 vector ? vector : Vector4.zero; }
        public static void EnableKeyword(string keyword) { lock (s_GlobalKeywords) s_GlobalKeywords.Add(keyword); }
        public static void DisableKeyword(string keyword) { lock (s_GlobalKeywords) s_GlobalKeywords.Remove(keyword); }
        public static bool IsKeywordEnabled(string keyword) { lock (s_GlobalKeywords) return s_GlobalKeywords.Contains(keyword); }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> m_Properties = new Dictionary<string, object>();
        readonly HashSet<string> m_Keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            foreach (var kv in source.m_Properties) m_Properties[kv.Key] = kv.Value;
            m_Keywords.UnionWith(source.m_Keywords);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }

        T Get<T>(string name, T fallback) => m_Properties.TryGetValue(name, out var v) && v is T t ? t : fallback;
        /// <summary>
        /// True only for properties set on this material, plus _Color and _MainTex; Unity answers
        /// from the properties the shader declares.
        /// </summary>
        public bool HasProperty(string name) => m_Properties.ContainsKey(name) || name == "_Color" || name == "_MainTex";
        public bool HasFloat(string name) => HasProperty(name);
        /// <summary>
        /// Unset colors fall back to white or clear here; Unity returns the shader's default value.
        /// </summary>
        public Color GetColor(string name) => Get(name, name == "_Color" || name == "_BaseColor" ? Color.white : Color.clear);
        public void SetColor(string name, Color value) => m_Properties[name] = value;
        public float GetFloat(string name) => Get(name, 0f);
        public void SetFloat(string name, float value) => m_Properties[name] = value;
        public void SetInt(string name, int value) => m_Properties[name] = (float)value;
        public Vector4 GetVector(string name) => Get(name, Vector4.zero);
        public void SetVector(string name, Vector4 value) => m_Properties[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public void SetTexture(string name, Texture value) => m_Properties[name] = value;
        public Vector2 GetTextureScale(string name) => Get(name + "_ST_scale", Vector2.one);
        public void SetTextureScale(string name, Vector2 value) => m_Properties[name + "_ST_scale"] = value;
        public Vector2 GetTextureOffset(string name) => Get(name + "_ST_offset", Vector2.zero);
        public void SetTextureOffset(string name, Vector2 value) => m_Properties[name + "_ST_offset"] = value;
        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
    }
}
