// Stand-in for Unity's UnityEngine.SceneManagement: scenes, the active scene and scene loading. Scenes are
// not written: a loaded scene holds what the start or a test creates in it (for example from sceneLoaded).
// A single load destroys what DontDestroyOnLoad does not keep; an additive load adds a scene.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    [Serializable]
    public struct Scene : IEquatable<Scene>
    {
        internal int m_Handle;

        internal Scene(int handle) { m_Handle = handle; }
        public string name => SceneManager.Info(this)?.Name;
        public bool isLoaded => SceneManager.Info(this)?.Loaded ?? false;
        public bool IsValid() => SceneManager.Info(this) != null;
        public GameObject[] GetRootGameObjects()
        {
            int h = m_Handle;
            return GameObject.AllLive().Where(g => g.transform.parent == null && g.scene.m_Handle == h).ToArray();
        }

        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        internal class SceneInfo
        {
            public int Handle;
            public string Name;
            public int BuildIndex;
            public bool Loaded;
        }

        static readonly List<SceneInfo> s_Scenes = new List<SceneInfo>();
        static readonly List<(AsyncOperation op, Action load)> s_Pending = new List<(AsyncOperation, Action)>();
        static int s_NextHandle = 1;
        static SceneInfo s_Active;
        static SceneInfo s_DontDestroy;

        /// <summary>The scene names in build order, as the player's build settings list them (the start sets them).</summary>
        public static List<string> BuildScenes { get; } = new List<string>();

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        internal static SceneInfo Info(Scene scene) => s_Scenes.FirstOrDefault(s => s.Handle == scene.m_Handle);
        internal static Scene DontDestroyOnLoadScene
        {
            get
            {
                if (s_DontDestroy == null) s_Scenes.Add(s_DontDestroy = new SceneInfo { Handle = s_NextHandle++, Name = "DontDestroyOnLoad", BuildIndex = -1, Loaded = true });
                return new Scene(s_DontDestroy.Handle);
            }
        }

        public static Scene GetActiveScene()
        {
            if (s_Active == null)
            {
                s_Active = NewScene(BuildScenes.Count > 0 ? BuildScenes[0] : "SampleScene");
                s_Active.Loaded = true;
            }
            return new Scene(s_Active.Handle);
        }
        public static bool SetActiveScene(Scene scene)
        {
            var info = Info(scene);
            if (info == null || !info.Loaded || info == s_DontDestroy) return false;
            var previous = GetActiveScene();
            s_Active = info;
            activeSceneChanged?.Invoke(previous, scene);
            return true;
        }
        public static Scene GetSceneByName(string name)
        {
            // A path matches only in the form Assets/Scenes/name.unity. Unity matches the scene's
            // real asset path.
            var info = s_Scenes.FirstOrDefault(s => s != s_DontDestroy && (s.Name == name || "Assets/Scenes/" + s.Name + ".unity" == name));
            return new Scene(info?.Handle ?? 0);
        }

        static SceneInfo NewScene(string name)
        {
            var info = new SceneInfo { Handle = s_NextHandle++, Name = name, BuildIndex = BuildScenes.IndexOf(name) };
            s_Scenes.Add(info);
            return info;
        }

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            s_Pending.Add((op, () => Load(sceneName, mode)));
        }

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            s_Pending.Add((op, () => Load(sceneName, mode)));
            return op;
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var info = Info(scene);
            // Unloading the last loaded scene is allowed here. GetActiveScene then makes a new
            // one. Unity refuses to unload the last loaded scene.
            if (info == null || !info.Loaded || info == s_DontDestroy) return null;
            var op = new AsyncOperation();
            s_Pending.Add((op, () => Unload(info)));
            return op;
        }

        static void Load(string sceneName, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (var info in s_Scenes.Where(s => s != s_DontDestroy && s.Loaded).ToList()) Unload(info);
            }
            // Any name loads, even one missing from BuildScenes, and its BuildIndex is then -1.
            // Unity logs an error and loads nothing for a scene that is not in the build settings.
            var loaded = NewScene(sceneName);
            loaded.Loaded = true;
            var scene = new Scene(loaded.Handle);
            if (mode == LoadSceneMode.Single || s_Active == null || !s_Active.Loaded)
            {
                var previous = s_Active != null ? new Scene(s_Active.Handle) : default;
                s_Active = loaded;
                Time.LevelLoadTime = Time.time;
                activeSceneChanged?.Invoke(previous, scene);
            }
            Debug.Log($"[SceneManager] Loaded scene '{sceneName}' ({mode})");
            sceneLoaded?.Invoke(scene, mode);
        }

        static void Unload(SceneInfo info)
        {
            var scene = new Scene(info.Handle);
            foreach (var root in scene.GetRootGameObjects()) root.DestroyNow();
            info.Loaded = false;
            s_Scenes.Remove(info);
            if (s_Active == info) s_Active = s_Scenes.FirstOrDefault(s => s != s_DontDestroy && s.Loaded);
            sceneUnloaded?.Invoke(scene);
        }

        /// <summary>Completes the loads and unloads asked for during the frame (called by FrameLoop).</summary>
        internal static void CompletePendingLoads()
        {
            var pending = s_Pending.ToList();
            s_Pending.Clear();
            foreach (var (op, action) in pending)
            {
                try { action(); }
                catch (Exception e) { Debug.LogException(e); }
                op.Complete();
            }
        }

        internal static void ResetScenes()
        {
            s_Scenes.Clear();
            s_Pending.Clear();
            s_Active = null;
            s_DontDestroy = null;
        }
    }
}
