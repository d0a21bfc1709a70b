using System;
using System.IO;
using System.IO.Compression;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.External;
using XR.General;

namespace XR.Tests.SolreliaFeatures
{
    /// <summary>
    /// Prefabs for a test: objects that stay out of play (under an inactive holder) yet are themselves active, so
    /// that Instantiate gives live, active copies as a prefab asset does.
    /// </summary>
    static class Prefabs
    {
        public static T Make<T>(string name) where T : Component
        {
            var holder = GameObject.Find("Prefabs") ?? new GameObject("Prefabs");
            holder.SetActive(false);
            var go = new GameObject(name);
            go.transform.SetParent(holder.transform, false);
            return go.AddComponent<T>();
        }
    }

    /// <summary>The program's message, progress and error panels, made as their prefabs hold them (title and text fields, a progress bar).</summary>
    static class Panels
    {
        static T Set<T>(T target, string field, object value)
        {
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.DeclaredOnly);
                if (f != null) { f.SetValue(target, value); return target; }
            }
            throw new MissingFieldException(target.GetType().Name, field);
        }

        static TextMeshProUGUI Text(GameObject owner, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(owner.transform, false);
            return go.AddComponent<TextMeshProUGUI>();
        }

        public static ProgressPanelViewModel Progress(string name = "ProgressPanel")
        {
            var go = new GameObject(name);
            var panel = go.AddComponent<ProgressPanelViewModel>();
            Set(panel, "_progressBar", new GameObject("Bar").AddComponent<Image>());
            Set(panel, "_progressMessage", Text(go, "Message"));
            Set(panel, "_isClosingParents", false);
            go.SetActive(false);
            return panel;
        }

        public static ErrorPanelViewModel Error(string name = "ErrorPanel")
        {
            var go = new GameObject(name);
            var panel = go.AddComponent<ErrorPanelViewModel>();
            Set(panel, "_titleText", Text(go, "Title"));
            Set(panel, "_errorText", Text(go, "Error"));
            go.SetActive(false);
            return panel;
        }

        public static MessagePanelViewModel Message(string name = "MessagePanel")
        {
            var go = new GameObject(name);
            var panel = go.AddComponent<MessagePanelViewModel>();
            Set(panel, "_titleText", Text(go, "Title"));
            Set(panel, "_messageText", Text(go, "Message"));
            go.SetActive(false);
            return panel;
        }

        public static string Title(BaseErrorPanelViewModel panel) => ((TMP_Text)typeof(BaseErrorPanelViewModel).GetField("_titleText", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(panel)).text;
        public static string Text(BaseErrorPanelViewModel panel) => ((TMP_Text)typeof(BaseErrorPanelViewModel).GetField("_errorText", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(panel)).text;
    }

    /// <summary>
    /// The program working offline from the cache of a server it used before (the web service panel's "work
    /// offline" path): the licensing manager, the file cache of that server, and the experience files it holds.
    /// The web client points at a server on this machine that has nothing to give, so the cache's refresh
    /// attempts end at once.
    /// </summary>
    sealed class OfflineCache : IDisposable
    {
        public readonly FileCacheManager Cache;
        public readonly LicensingManager Licensing;
        readonly FakeWebService _server = new FakeWebService();

        public OfflineCache(string dataPath)
        {
            var licensingObject = new GameObject("LicensingManager");
            Licensing = licensingObject.AddComponent<LicensingManager>();
            FrameLoop.Step();
            WebClientManager.Create(_server.BaseUrl);
            Cache = new TutorialSupportedCacheManager(dataPath);
            Managers.Add<FileCacheManager>(Cache);
            Cache.ChangeServerCache(Guid.NewGuid(), "plant-a.example");
            Licensing.SetWorkOfflineStatus(true);
        }

        /// <summary>The server goes away: nothing answers the web client any more.</summary>
        public void LoseServer() => _server.Dispose();

        /// <summary>Puts an experience (.exp zip holding the given entries) where the cache keeps it after a download.</summary>
        public string AddExperience(string cacheFileName, DateTime modifiedDate, params (string name, byte[] data)[] entries)
        {
            string path = Path.Combine(Cache.CachePath, cacheFileName);
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                foreach (var (name, data) in entries)
                    using (var stream = zip.CreateEntry(name).Open())
                        stream.Write(data, 0, data.Length);
            File.SetLastWriteTimeUtc(path, modifiedDate.ToUniversalTime());
            return path;
        }

        public void Dispose()
        {
            Managers.Remove<FileCacheManager>(Cache);
            _server.Dispose();
        }
    }
}
