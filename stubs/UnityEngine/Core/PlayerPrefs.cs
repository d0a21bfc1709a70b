// Stand-in for Unity's UnityEngine.PlayerPrefs: typed key/value preferences kept in the file
// PlayerPrefs.json under Application.persistentDataPath. Each key holds one type, as in Unity (GetInt of a
// key set as a string gives the default); every change is written to the file at once.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        sealed class Store
        {
            public Dictionary<string, int> Ints { get; set; } = new Dictionary<string, int>();
            public Dictionary<string, float> Floats { get; set; } = new Dictionary<string, float>();
            public Dictionary<string, string> Strings { get; set; } = new Dictionary<string, string>();
        }

        static readonly object s_Lock = new object();
        static readonly JsonSerializerOptions s_Json = new JsonSerializerOptions { WriteIndented = true, NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals };
        static Store s_Store;
        static string s_LoadedFrom;

        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        /// <summary>The preferences of the current file, read again when the data folder has changed.</summary>
        static Store Current
        {
            get
            {
                string path = FilePath;
                if (s_Store != null && s_LoadedFrom == path) return s_Store;
                s_LoadedFrom = path;
                s_Store = new Store();
                if (File.Exists(path))
                {
                    try { s_Store = JsonSerializer.Deserialize<Store>(File.ReadAllText(path), s_Json) ?? new Store(); }
                    catch (Exception e) { Debug.LogWarning($"PlayerPrefs: cannot read {path}: {e.Message}"); }
                }
                return s_Store;
            }
        }

        static void Write()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(s_LoadedFrom));
            string tmp = s_LoadedFrom + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(s_Store, s_Json));
            File.Move(tmp, s_LoadedFrom, true);
        }

        static void Set<T>(string key, T value, Func<Store, Dictionary<string, T>> table)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            // The lock lets any thread read or write these preferences, whereas Unity allows
            // PlayerPrefs calls only on the main thread and throws elsewhere.
            lock (s_Lock)
            {
                var store = Current;
                store.Ints.Remove(key);
                store.Floats.Remove(key);
                store.Strings.Remove(key);
                table(store)[key] = value;
                // Unity keeps changes in memory until PlayerPrefs.Save or quit, while this stub
                // rewrites the whole file on each set, so there is nothing left to save.
                Write();
            }
        }

        static T Get<T>(string key, T defaultValue, Func<Store, Dictionary<string, T>> table)
        {
            if (key == null) return defaultValue;
            lock (s_Lock) return table(Current).TryGetValue(key, out var v) ? v : defaultValue;
        }

        public static void SetInt(string key, int value) => Set(key, value, s => s.Ints);
        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) => Get(key, defaultValue, s => s.Ints);
        public static void SetFloat(string key, float value) => Set(key, value, s => s.Floats);
        public static float GetFloat(string key, float defaultValue) => Get(key, defaultValue, s => s.Floats);
        public static void SetString(string key, string value) => Set(key, value ?? "", s => s.Strings);
        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue) => Get(key, defaultValue, s => s.Strings);

        public static bool HasKey(string key)
        {
            if (key == null) return false;
            lock (s_Lock)
            {
                var store = Current;
                return store.Ints.ContainsKey(key) || store.Floats.ContainsKey(key) || store.Strings.ContainsKey(key);
            }
        }

        public static void DeleteKey(string key)
        {
            if (key == null) return;
            lock (s_Lock)
            {
                var store = Current;
                if (store.Ints.Remove(key) | store.Floats.Remove(key) | store.Strings.Remove(key)) Write();
            }
        }
    }
}
