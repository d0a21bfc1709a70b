using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.External;
using XR.General;
using XR.UI;
using XR.VersionCompatibility;

#pragma warning disable CS0612 // WebClientManager.Create is the call the program makes

namespace XR.Tests.StartUp
{
    /// <summary>
    /// Base of the start-up tests. The program keeps its connection, settings and managers in plain C#
    /// singletons that outlive a scene (WebClientManager, ApplicationManager, the listing managers, and those
    /// that EngineTest resets for every test); a new run of the program starts without them, so each test
    /// starts from them fresh. The kept scene then holds what StartUp needs before its own objects wake: the LicensingManager
    /// (its Start makes it the instance) and the file cache that StartUpManager.Awake registers.
    /// </summary>
    public abstract partial class StartUpTest : EngineTest
    {
        /// <summary>The client functionality of a server with user-based licensing.</summary>
        protected const string UserBased = "<Functionality><Name>UserBasedLicensing</Name><Desc>-</Desc><Available>true</Available><Version /></Functionality>";

        protected readonly FakeWebService Server = new FakeWebService();
        protected LicensingManager Licensing;

        protected StartUpTest()
        {
            ResetProgramSingletons();
            Licensing = new GameObject("LicensingManager").AddComponent<LicensingManager>();
            FrameLoop.Step();
        }

        public override void Dispose()
        {
            Server.Dispose();
            base.Dispose();
        }

        /// <summary>A model file in a folder of the data folder's models, dated as given.</summary>
        protected static void WriteModel(string dataFolder, string folder, string name, byte[] content, DateTime modified)
        {
            string file = Path.Combine(Directory.CreateDirectory(Path.Combine(dataFolder, "models", folder)).FullName, name);
            File.WriteAllBytes(file, content);
            File.SetLastWriteTimeUtc(file, modified);
        }

        /// <summary>The file cache as StartUpManager.Awake registers it (common folder beside the data folder).</summary>
        protected FileCacheManager RegisterCache()
        {
            if (!Managers.Has<FileCacheManager>())
                Managers.Add<FileCacheManager>(new TutorialSupportedCacheManager(ApplicationManager.XR_COMMON_FOLDER_PATH));
            return Managers.Get<FileCacheManager>();
        }

        static void ResetProgramSingletons()
        {
            const BindingFlags Static = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
            typeof(WebClientManager).GetField("_instance", Static).SetValue(null, null);

            // A new ApplicationManager (its constructor reads the fresh preferences), then the listing
            // managers that keep the last run's listings (the model listing subscribes to the new one).
            typeof(ApplicationManager).GetField("_instance", Static).SetValue(null, Activator.CreateInstance(typeof(ApplicationManager), true));
            typeof(XR.ModelSelect.ListingManager).GetField("_instance", Static).SetValue(null, Activator.CreateInstance(typeof(XR.ModelSelect.ListingManager), true));
            var paged = XR.ModelSelect.BasePagedListingManager.Instance;
            ((IList)typeof(XR.ModelSelect.BasePagedListingManager).GetField("_pagedModeCADFileCache", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(paged)).Clear();
            ((IDictionary)typeof(XR.ModelSelect.BasePagedListingManager).GetField("_currentPageRequests", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(paged)).Clear();
        }

        // ---- the web service's answers, in the formats the program reads ----

        /// <summary>The service answers the validation POST as a running server, naming its cache id.</summary>
        protected void ServeRunningServer(string functionality = "")
        {
            Server.On("POST", "", r => WithCacheId(FakeWebService.Response.Text("Web Service running")));
            Server.On("GET", "ClientApp/Functionality", r => Xml("ArrayOfFunctionality", functionality));
            Server.On("GET", "ClientApp/VR/Preferences", r => Xml("ArrayOfPreference", ""));
        }

        /// <summary>
        /// Connects as StartUpManager.StartOnValidate does after a successful start (validation, client
        /// functionality, then the connection-changed notice that switches the cache to the server's).
        /// </summary>
        protected void Connect(string functionality = "", string userFeatures = "", string preferences = "")
        {
            ServeRunningServer(functionality);
            Server.On("GET", "ClientApp/VR/Preferences", r => Xml("ArrayOfPreference", preferences));
            Server.On("GET", "License/UserFeatures", r => Xml("ArrayOfFeature", userFeatures));
            ConnectTo(Server.BaseUrl);
        }

        /// <summary>Connects to the web service at the URL, as Connect does.</summary>
        protected void ConnectTo(string url)
        {
            var cache = RegisterCache();
            WebClientManager.Create(url);
            Licensing.StartTVPValidateRequest();
            Xunit.Assert.True(RunUntil(() => !Licensing.IsChecking) && Licensing.IsValid);
            Licensing.RefreshClientFunctionality();
            Xunit.Assert.True(RunUntil(() => !Licensing.IsProcessing));
            Licensing.WriteTVPLicensingVersionToPlayerPrefs();
            PreferenceManager.Instance.BeginRefresh();
            Xunit.Assert.True(RunUntil(() => !PreferenceManager.Instance.IsProcessing));
            if (Licensing.UserBasedLicensing)
            {
                Licensing.SetWorkOfflineStatus(false);
                Licensing.GetAvailableUserFeatures();
            }
            ApplicationManager.Instance.NotifyTVPConnectionChanged();
            Xunit.Assert.True(RunUntil(() => cache.CurrentServerCache?.ServerID == ServerId));
        }

        /// <summary>Signs the web client in as the program's sign-in does (the session cookie included).</summary>
        protected void SignInAs(string user)
        {
            Server.On("POST", "SignIn", r =>
            {
                var response = FakeWebService.Response.Text("Sign in successful");
                response.Headers["Set-Cookie"] = "TVPSession=abc123; path=/";
                return response;
            });
            var signIn = System.Threading.Tasks.Task.Run(() => WebClientManager.Instance.SignInAsync(user, "s3cret pass"));
            Xunit.Assert.True(RunUntil(() => signIn.IsCompleted) && WebClientManager.Instance.IsSignedIn);
        }

        /// <summary>A model on the server: its listing entry, its info call and its file.</summary>
        protected CADFile ServeModel(string name, byte[] file, DateTime modified, Guid? id = null)
        {
            var model = new CADFile { Id = id ?? Guid.NewGuid(), Name = name, FileSize = file.Length, ModifiedDate = modified };
            Server.On("GET", $"Models/{model.Id}/info", r => Xml("ArrayOfCADFile", CadFileXml(model)));
            Server.On("GET", $"binarymodels/{model.Id}", r => FakeWebService.Response.Bytes(file));
            return model;
        }

        protected static string CadFileXml(CADFile model)
            => $"<CADFile><Id>{model.Id}</Id><Name>{model.Name}</Name><FileSize>{model.FileSize}</FileSize><ModifiedDate>{model.ModifiedDate.ToUniversalTime():yyyy-MM-ddTHH:mm:ssZ}</ModifiedDate>" +
               (model.Folder == null ? "" : $"<Folder>{model.Folder}</Folder><FolderId>{model.FolderId}</FolderId>") + "</CADFile>";

        protected static readonly Guid CommonFolderId = Guid.NewGuid(), UserFolderId = Guid.NewGuid();

        /// <summary>The server's folders: the shared "Common" one and a user's own.</summary>
        protected static readonly string Folders =
            $"<Folder><Id>{CommonFolderId}</Id><Name>Common</Name><Description /><Type>Common</Type><ParentId>{Guid.Empty}</ParentId></Folder>" +
            $"<Folder><Id>{UserFolderId}</Id><Name>ada@example.com</Name><Description /><Type>User</Type><ParentId>{Guid.Empty}</ParentId></Folder>";

        /// <summary>The full listing: the models, their checksum and the folders.</summary>
        protected void ServeListing(string checksum, params CADFile[] models)
        {
            Server.On("GET", "models", r => Xml("ArrayOfCADFile", string.Concat(models.Select(CadFileXml))));
            Server.On("GET", "models/checksum", r => FakeWebService.Response.Text(checksum));
            Server.On("GET", "userdata/folders", r => Xml("ArrayOfFolder", Folders));
        }

        protected FakeWebService.Response WithCacheId(FakeWebService.Response response)
        {
            response.Headers["X-Cache-ID"] = ServerId.ToString();
            return response;
        }

        protected static FakeWebService.Response Xml(string root, string inner, string attributes = "")
            => new FakeWebService.Response
            {
                Body = Encoding.UTF8.GetBytes($"<?xml version=\"1.0\" encoding=\"utf-8\"?><{root} xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"{attributes}>{inner}</{root}>"),
                ContentType = "application/xml"
            };

        protected static string Feature(string id) => $"<Feature><Id>{id}</Id><Name>{id}</Name><Description>{id}</Description></Feature>";

        protected static string Functionality(string name, bool available, string version = "")
            => $"<Functionality><Name>{name}</Name><Desc>{name}</Desc><Available>{available.ToString().ToLowerInvariant()}</Available><Version>{version}</Version></Functionality>";

        protected static string Preference(string name, string value)
            => $"<Preference><Name>{name}</Name><Value>{value}</Value></Preference>";

        protected FakeWebService.Request[] Sent(string method, string path)
            => Server.Requests.Where(r => r.Method == method && r.Path.Equals(path, StringComparison.OrdinalIgnoreCase)).ToArray();

        // ---- scene objects as the scenes hold them ----

        protected static T Ui<T>(string name = null) where T : Component => new GameObject(name ?? typeof(T).Name).AddComponent<T>();

        /// <summary>A part of a prefab or panel: a child, so that copies of the prefab get their own.</summary>
        protected static T Child<T>(Component parent, string name) where T : Component
        {
            var child = Ui<T>(name);
            child.transform.SetParent(parent.transform, false);
            return child;
        }

        protected static ProgressPanelViewModel ProgressPanel()
        {
            var panel = Make<ProgressPanelViewModel>("ProgressPanel");
            SetField(panel, "_progressBar", Ui<Image>());
            SetField(panel, "_progressMessage", Ui<TextMeshProUGUI>());
            return panel;
        }

        protected static ErrorPanelViewModel ErrorPanel()
        {
            var panel = Make<ErrorPanelViewModel>("ErrorPanel");
            SetField(panel, "_titleText", Ui<TextMeshProUGUI>());
            SetField(panel, "_errorText", Ui<TextMeshProUGUI>());
            return panel;
        }

        protected static MessagePanelViewModel MessagePanel()
        {
            var panel = Make<MessagePanelViewModel>("MessagePanel");
            SetField(panel, "_titleText", Ui<TextMeshProUGUI>());
            SetField(panel, "_messageText", Ui<TextMeshProUGUI>());
            return panel;
        }

        protected static string Title(Component panel) => GetField<TMP_Text>(panel, "_titleText").text;
        protected static string Message(MessagePanelViewModel panel) => GetField<TMP_Text>(panel, "_messageText").text;
        protected static string Message(ErrorPanelViewModel panel) => GetField<TMP_Text>(panel, "_errorText").text;
    }
}
