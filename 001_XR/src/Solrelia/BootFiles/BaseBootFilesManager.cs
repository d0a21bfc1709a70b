using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;

namespace Solrelia.BootFiles
{
    /// <summary>
    /// Reads the files placed beside the program at start: the client configuration file (settings
    /// that override the user's preferences, and predefined server addresses) and the share-link
    /// file (a saved multi-user session to open straight away). One instance lives for the whole
    /// run; the first read of Instance creates it when no scene holds one.
    /// </summary>
    public abstract class BaseBootFilesManager : MonoBehaviour
    {
        public const string CLIENT_CONFIGURATION_FILE_NAME = "ClientConfiguration.xml";
        public const string CLIENT_CONFIGURATION_ROOT_ELEMENT = "ClientConfiguration";
        public const string SHARE_LINK_FILE_NAME = "ShareLink.xml";

        private static BaseBootFilesManager _instance;

        protected IUserConfiguration _userConfig;

        /// <summary>
        /// The running manager. Reading it before any scene object has woken creates one (kept
        /// across scene loads), so the boot files are read before they are first needed.
        /// </summary>
        public static BaseBootFilesManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = FindObjectOfType<BaseBootFilesManager>();
                }

                if (_instance == null)
                {
                    var managerObject = new GameObject("BootFilesManager");
                    DontDestroyOnLoad(managerObject);
                    // Awake runs inside AddComponent and sets _instance.
                    _instance = managerObject.AddComponent<BootFilesManager>();
                }

                return _instance;
            }
        }

        /// <summary>
        /// True from start-up while a valid share-link file was found, until the session it names
        /// has been opened.
        /// </summary>
        public bool StartAsShareLink { get; private set; }

        /// <summary>
        /// The session named by the share-link file, or null when there is none.
        /// </summary>
        public ShareLinkSessionData SessionData { get; private set; }

        public bool ConfigFileFound { get; private set; }

        public bool ConfigFileContainsSettingsOverrides => ClientConfigurationFileData != null && ClientConfigurationFileData.HasConfigSettings;

        /// <summary>
        /// The values read from the client configuration file, or null when none was read.
        /// </summary>
        public ClientConfigurationFileData ClientConfigurationFileData { get; private set; }

        public string ClientConfigurationFilePath => Path.Combine(ConfigFileLocation, CLIENT_CONFIGURATION_FILE_NAME);

        public string ShareLinkFilePath => Path.Combine(ConfigFileLocation, SHARE_LINK_FILE_NAME);

        /// <summary>
        /// Whether a share-link file may be used at all on this run.
        /// </summary>
        protected abstract bool CanUseShareLinkFile { get; }

        /// <summary>
        /// The folder both files are looked up in.
        /// </summary>
        protected abstract string ConfigFileLocation { get; }

        /// <summary>
        /// Writes every setting present in the data to the user's preferences; settings that are not
        /// given are left as they are.
        /// </summary>
        public virtual void SetPrefsWithClientConfigurationFile(ClientConfigurationFileData clientConfigurationFileData)
        {
            if (clientConfigurationFileData == null)
            {
                return;
            }

            ProcessNullableBoolConfig(_userConfig.DoubleSided, GetNullableBoolValueFromString(clientConfigurationFileData.RenderDoubleSided));
            ProcessNullableBoolConfig(_userConfig.TransitionClip, GetNullableBoolValueFromString(clientConfigurationFileData.UseTransitioning));
        }

        /// <summary>
        /// The share-link session has been opened: later returns to the start scene start normally,
        /// and the file is removed so the next launch does not open the same session again.
        /// </summary>
        public void OnShareLinkSuccessfullyOpened()
        {
            StartAsShareLink = false;

            try
            {
                if (File.Exists(ShareLinkFilePath))
                {
                    File.Delete(ShareLinkFilePath);
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[BootFiles] Could not remove the share-link file: " + e.Message);
            }
        }

        /// <summary>
        /// "true" and "false" in any letter case give True and False; anything else, including an
        /// empty or missing value, gives NotSet.
        /// </summary>
        protected NullableBool GetNullableBoolValueFromString(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return NullableBool.NotSet;
            }

            if (bool.TryParse(value.Trim(), out bool result))
            {
                return result ? NullableBool.True : NullableBool.False;
            }

            Debug.LogWarning("[BootFiles] Ignoring configuration value \"" + value + "\": expected true or false");
            return NullableBool.NotSet;
        }

        /// <summary>
        /// Applies a true/false setting to the named preference; NotSet changes nothing.
        /// </summary>
        protected void ProcessNullableBoolConfig(string pref, NullableBool value)
        {
            if (value == NullableBool.NotSet)
            {
                return;
            }

            _userConfig.UpdateSettingsProperty(pref, value == NullableBool.True);
        }

        protected virtual void Awake()
        {
            if (_instance != null && _instance != this)
            {
                Debug.LogWarning("[BootFiles] A second boot files manager was found and removed");
                Destroy(this);
                return;
            }

            _instance = this;
            _userConfig = ApplicationManager.Instance;

            ReadClientConfigurationFile();
            ReadShareLinkFile();
        }

        protected virtual void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
            }
        }

        /// <summary>
        /// Reads the configuration file, hands its predefined addresses to the application, and,
        /// while the user keeps the "config file overrides" preference on (the default), applies its
        /// settings.
        /// </summary>
        private void ReadClientConfigurationFile()
        {
            ConfigFileFound = false;
            ClientConfigurationFileData = null;

            string path = ClientConfigurationFilePath;
            if (!File.Exists(path))
            {
                return;
            }

            ClientConfigurationFileData data = ReadXmlFile<ClientConfigurationFileData>(path, new XmlRootAttribute(CLIENT_CONFIGURATION_ROOT_ELEMENT));
            if (data == null)
            {
                return;
            }

            ConfigFileFound = true;
            ClientConfigurationFileData = data;
            Debug.Log("[BootFiles] Client configuration file found: " + path);

            if (data.HasPreDefinedURLs)
            {
                _userConfig.PreDefinedURLs = data.PreDefinedURLs;
                _userConfig.PreDefinedURLsTitle = data.PreDefinedURLsTitle;
            }

            if (data.HasConfigSettings && PlayerPrefs.GetString(_userConfig.ConfigFileOverride, "true") == "true")
            {
                SetPrefsWithClientConfigurationFile(data);
            }
        }

        /// <summary>
        /// A share-link file counts only when it may be used and names a server.
        /// </summary>
        private void ReadShareLinkFile()
        {
            StartAsShareLink = false;
            SessionData = null;

            string path = ShareLinkFilePath;
            if (!CanUseShareLinkFile || !File.Exists(path))
            {
                return;
            }

            ShareLinkSessionData data = ReadXmlFile<ShareLinkSessionData>(path, null);
            if (data == null || string.IsNullOrEmpty(data.Server))
            {
                Debug.LogWarning("[BootFiles] Share-link file ignored, no server given: " + path);
                return;
            }

            SessionData = data;
            StartAsShareLink = true;
            data.PrintDetails();
        }

        private static T ReadXmlFile<T>(string path, XmlRootAttribute root) where T : class
        {
            try
            {
                XmlSerializer serializer = root == null ? new XmlSerializer(typeof(T)) : new XmlSerializer(typeof(T), root);
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    return (T)serializer.Deserialize(reader);
                }
            }
            catch (Exception e)
            {
                Debug.LogError("[BootFiles] Could not read " + path + ": " + e.Message);
                return null;
            }
        }
    }
}
