// Stand-in for Unity's UnityEngine.Application (the player's folders, version, Quit, OpenURL, onBeforeRender)
// and SystemInfo (this machine's values). The folders sit under one root that the environment variable
// XR_DATA_PATH can point anywhere; without it the root is the user's local application data, as a player's
// LocalLow. persistentDataPath is <root>/<company>/<product>, as in a player. XR_APP_VERSION sets the
// version (the project settings that hold it are not in the project).
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace UnityEngine
{
    public static partial class Application
    {
        internal const string CompanyName = "DefaultCompany";
        internal const string ProductName = "XR";
        static readonly List<string> s_OpenedUrls = new List<string>();

        static string Root
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("XR_DATA_PATH");
                if (string.IsNullOrEmpty(root))
                    root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
                if (string.IsNullOrEmpty(root)) root = Path.Combine(Path.GetTempPath(), "XR");
                return Path.GetFullPath(root);
            }
        }
        static bool RootIsSet => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("XR_DATA_PATH"));

        static string Ensure(string path)
        {
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>Writable per-user data of the app: created on first use.</summary>
        public static string persistentDataPath => Ensure(Path.Combine(Root, CompanyName, ProductName));
        /// <summary>The app's data folder (as &lt;product&gt;_Data beside a player's executable); nothing is shipped in it.</summary>
        static string DataPath => RootIsSet
            ? Path.Combine(Root, CompanyName, ProductName + "_Data")
            : Path.Combine(AppContext.BaseDirectory, ProductName + "_Data");
        public static string streamingAssetsPath => Path.Combine(DataPath, "StreamingAssets");

        public static string version
        {
            get
            {
                string v = Environment.GetEnvironmentVariable("XR_APP_VERSION");
                return string.IsNullOrEmpty(v) ? "1.0" : v;
            }
        }
        public static bool isEditor => false;
        public static bool isPlaying => true;

        /// <summary>Raised each frame after LateUpdate, before the frame would be drawn (FrameLoop calls it).</summary>
        public static event Events.UnityAction onBeforeRender;
        internal static event Action BeforeRenderInternal;
        internal static void CallBeforeRender()
        {
            try { BeforeRenderInternal?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
            if (onBeforeRender == null) return;
            foreach (Events.UnityAction handler in onBeforeRender.GetInvocationList())
            {
                try { handler(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        /// <summary>Stand-in's own: true once Quit was asked; the start reads it to stop stepping frames.</summary>
        public static bool QuitRequested { get; private set; }
        /// <summary>Stand-in's own: the URLs OpenURL was asked to open (none is opened).</summary>
        public static IReadOnlyList<string> OpenedUrls { get { lock (s_OpenedUrls) return s_OpenedUrls.ToArray(); } }

        /// <summary>Sends OnApplicationQuit to the scripts, as a player does, and records that quit was asked.</summary>
        public static void Quit()
        {
            if (QuitRequested) return;
            QuitRequested = true;
            FrameLoop.Quit();
        }
        internal static void ResetState()
        {
            QuitRequested = false;
            lock (s_OpenedUrls) s_OpenedUrls.Clear();
        }

        /// <summary>Records the URL; no browser is opened.</summary>
        public static void OpenURL(string url)
        {
            lock (s_OpenedUrls) s_OpenedUrls.Add(url);
            Debug.Log("[Application] OpenURL: " + url);
        }
    }

    public static class SystemInfo
    {
        /// <summary>A stable id of this machine: the SHA-1 of the system's machine id (or else the machine name), as Unity's is a hash of hardware ids.</summary>
        public static string deviceUniqueIdentifier
        {
            get
            {
                string id = Environment.MachineName;
                try
                {
                    string machineId = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : "";
                    if (machineId.Length > 0) id = machineId;
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(id))).ToLowerInvariant();
            }
        }
        public static int processorCount => Environment.ProcessorCount;
    }
}
