// Stand-in for Unity's UnityEngine.SceneManagement: scenes, the active scene and scene loading. Scenes are
// not written: a loaded scene holds what the start or a test creates in it (for example from sceneLoaded).
// A single load destroys what DontDestroyOnLoad does not keep; an additive load adds a scene.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }
    public enum UnloadSceneOptions { None, UnloadAllEmbeddedSceneObjects }

    public struct LoadSceneParameters
    {
        public LoadSceneMode loadSceneMode;
        public LoadSceneParameters(LoadSceneMode mode) { loadSceneMode = mode; }
    }

    [Serializable]
    public struct Scene : IEquatable<Scene>
    {
        internal int m_Handle;

        internal Scene(int handle) { m_Handle = handle; }

        public int handle => m_Handle;
        public string name => SceneManager.Info(this)?.Name;
        public string path => SceneManager.Info(this) is { } i ? "Assets/Scenes/" + i.Name + ".unity" : null;
        public int buildIndex => SceneManager.Info(this)?.BuildIndex ?? -1;
        public bool isLoaded => SceneManager.Info(this)?.Loaded ?? false;
        public bool IsValid() => SceneManager.Info(this) != null;
        public int rootCount => GetRootGameObjects().Length;
        public GameObject[] GetRootGameObjects()
        {
            int h = m_Handle;
            return GameObject.AllLive().Where(g => g.transform.parent == null && g.scene.m_Handle == h).ToArray();
        }
        public void GetRootGameObjects(List<GameObject> rootGameObjects) { rootGameObjects.Clear(); rootGameObjects.AddRange(GetRootGameObjects()); }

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

        public static int sceneCount => s_Scenes.Count(s => s != s_DontDestroy);
        public static int sceneCountInBuildSettings => BuildScenes.Count;
        public static int loadedSceneCount => s_Scenes.Count(s => s != s_DontDestroy && s.Loaded);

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
        public static Scene GetSceneAt(int index) => new Scene(s_Scenes.Where(s => s != s_DontDestroy).ElementAt(index).Handle);
        public static Scene GetSceneByName(string name)
        {
            var info = s_Scenes.FirstOrDefault(s => s != s_DontDestroy && (s.Name == name || "Assets/Scenes/" + s.Name + ".unity" == name));
            return new Scene(info?.Handle ?? 0);
        }
        public static Scene GetSceneByBuildIndex(int buildIndex) => new Scene(s_Scenes.FirstOrDefault(s => s.BuildIndex == buildIndex && s != s_DontDestroy)?.Handle ?? 0);

        static SceneInfo NewScene(string name)
        {
            var info = new SceneInfo { Handle = s_NextHandle++, Name = name, BuildIndex = BuildScenes.IndexOf(name) };
            s_Scenes.Add(info);
            return info;
        }

        static string NameOf(int buildIndex)
        {
            if (buildIndex < 0 || buildIndex >= BuildScenes.Count)
                throw new ArgumentException($"Scene with build index {buildIndex} couldn't be loaded because it has not been added to the build settings.");
            return BuildScenes[buildIndex];
        }

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(int sceneBuildIndex) => LoadScene(NameOf(sceneBuildIndex), LoadSceneMode.Single);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) => LoadScene(NameOf(sceneBuildIndex), mode);
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            s_Pending.Add((op, () => Load(sceneName, mode)));
        }
        public static Scene LoadScene(string sceneName, LoadSceneParameters parameters)
        {
            LoadScene(sceneName, parameters.loadSceneMode);
            return default;
        }

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => LoadSceneAsync(NameOf(sceneBuildIndex), LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode) => LoadSceneAsync(NameOf(sceneBuildIndex), mode);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            s_Pending.Add((op, () => Load(sceneName, mode)));
            return op;
        }
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneParameters parameters) => LoadSceneAsync(sceneName, parameters.loadSceneMode);

        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));
        public static AsyncOperation UnloadSceneAsync(int sceneBuildIndex) => UnloadSceneAsync(GetSceneByBuildIndex(sceneBuildIndex));
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var info = Info(scene);
            if (info == null || !info.Loaded || info == s_DontDestroy) return null;
            var op = new AsyncOperation();
            s_Pending.Add((op, () => Unload(info)));
            return op;
        }
        public static AsyncOperation UnloadSceneAsync(Scene scene, UnloadSceneOptions options) => UnloadSceneAsync(scene);

        public static Scene CreateScene(string sceneName)
        {
            var info = NewScene(sceneName);
            info.Loaded = true;
            return new Scene(info.Handle);
        }
        public static void MoveGameObjectToScene(GameObject go, Scene scene) => go.MoveToScene(scene);

        static void Load(string sceneName, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (var info in s_Scenes.Where(s => s != s_DontDestroy && s.Loaded).ToList()) Unload(info);
            }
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
