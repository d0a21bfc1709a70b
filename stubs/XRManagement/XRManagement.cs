// Stand-in for XR Plugin Management (UnityEngine.XR.Management: XRGeneralSettings, XRManagerSettings,
// XRLoader). The manager tries its loaders in order and keeps the first that initializes as activeLoader.
// No XR runtime or headset is on this machine, so no loader initializes: activeLoader stays null, which is
// how the project learns that XR is not running.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.XR.Management
{
    public abstract class XRLoader : ScriptableObject
    {
        /// <summary>Brings up the loader's subsystems; false when its runtime or device is not there.</summary>
        public virtual bool Initialize() => false;
        public virtual bool Start() => false;
        public virtual bool Stop() => true;
        public virtual bool Deinitialize() => true;

        /// <summary>The subsystem of that type that the loader brought up; a loader that did not initialize has none.</summary>
        public virtual T GetLoadedSubsystem<T>() where T : class => null;
    }

    public sealed class XRManagerSettings : ScriptableObject
    {
        [SerializeField] List<XRLoader> m_Loaders = new List<XRLoader>();

        public XRLoader activeLoader { get; private set; }
        public bool isInitializationComplete { get; private set; }

        /// <summary>Initializes the first loader that can start; with none, activeLoader stays null.</summary>
        public void InitializeLoaderSync()
        {
            if (activeLoader != null) return;
            foreach (var loader in m_Loaders)
            {
                if (loader != null && loader.Initialize())
                {
                    activeLoader = loader;
                    break;
                }
            }
            if (activeLoader == null) Debug.LogWarning("No XR loader initialized: no XR runtime or device is available.");
            isInitializationComplete = true;
        }
    }

    public class XRGeneralSettings : ScriptableObject
    {
        static XRGeneralSettings s_Instance;

        [SerializeField] XRManagerSettings m_LoaderManagerInstance;
        [SerializeField] bool m_InitManagerOnStart = true;

        /// <summary>
        /// The project's XR settings. They are made on first use with an empty loader list and, as a player
        /// does at start-up when InitManagerOnStart is set, the manager is initialized at once (no loader starts).
        /// </summary>
        public static XRGeneralSettings Instance
        {
            get
            {
                if (s_Instance == null)
                {
                    s_Instance = CreateInstance<XRGeneralSettings>();
                    s_Instance.m_LoaderManagerInstance = CreateInstance<XRManagerSettings>();
                    if (s_Instance.m_InitManagerOnStart) s_Instance.m_LoaderManagerInstance.InitializeLoaderSync();
                }
                return s_Instance;
            }
        }

        public XRManagerSettings Manager
        {
            get => m_LoaderManagerInstance;
            set => m_LoaderManagerInstance = value;
        }
    }
}
