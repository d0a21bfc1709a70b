// Stand-in for Unity's UnityEngine.Resources and AssetBundle: no assets are shipped with the project, so
// Resources.Load finds nothing (null, as Unity gives for a missing asset) and AssetBundle.LoadFromFile reads
// no bundle (null, with Unity's error), which the callers check.
using System.IO;

namespace UnityEngine
{
    public static class Resources
    {
        /// <summary>The asset at a path under a Resources folder: there are none, so null.</summary>
        public static Object Load(string path) => null;

        /// <summary>Frees assets nothing refers to; none are loaded, so the operation is done at once.</summary>
        public static AsyncOperation UnloadUnusedAssets()
        {
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }
    }

    public class AssetBundle : Object
    {
        AssetBundle() { }

        /// <summary>Bundles are Unity's own archive format, which nothing here reads: always null, with Unity's error.</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            Debug.LogError(File.Exists(path) ? $"Unable to read header from archive file: {path}" : $"Unable to open archive file: {path}");
            return null;
        }

        public bool isStreamedSceneAssetBundle => false;
        public string[] GetAllScenePaths() => new string[0];
        public void Unload(bool unloadAllLoadedObjects) => DestroyImmediate(this);
    }
}
