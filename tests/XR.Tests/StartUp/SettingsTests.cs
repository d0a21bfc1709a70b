/*
 * Drives the settings panel end to end: each test opens it with SettingsPanel.Open, changes its
 * toggles, then presses the view model's buttons and checks the result in PlayerPrefs, in
 * ApplicationManager.Instance and in the panel's own widgets. Booleans are read back as the
 * strings "True" and "False", the override as lower case, and pointer smoothing as an int index,
 * so a change of stored format shows up here. The credits test fills LibraryCredit assets through
 * Credit. The cache test needs a connected server and a model already downloaded before the panel
 * opens.
 */
using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using XR.Credits;
using XR.External;
using XR.General;
using Xunit;

namespace XR.Tests.StartUp
{
    /// <summary>Settings, library credits and clearing the cache, all from the settings panel.</summary>
    public class SettingsTests : StartUpTest
    {
        /// <summary>
        /// The smoothing toggles are indexed from 0 and index 2 is the default; choosing index 0
        /// must be stored as the int 0.
        /// </summary>
        [Fact]
        public void Applied_settings_are_kept_for_the_next_run()
        {
            RegisterCache();
            var panel = SettingsPanel.Open();
            Assert.True(panel.DoubleSided.isOn);
            Assert.True(panel.Transition.isOn);
            Assert.True(panel.PointerSmoothing[2].isOn); // medium by default

            panel.DoubleSided.isOn = false;
            panel.Transition.isOn = false;
            panel.ControllerTooltips.isOn = true;
            panel.PointerSmoothing[0].isOn = true;
            // Apply must close the panel, store each changed toggle under its key, and pass the
            // double-sided and transition values on to ApplicationManager.
            panel.VM.Apply();

            Assert.False(panel.VM.gameObject.activeSelf);
            Assert.Equal("False", PlayerPrefs.GetString("DoubleSided"));
            Assert.Equal("False", PlayerPrefs.GetString("TransClip"));
            Assert.Equal("True", PlayerPrefs.GetString("ControllerTooltips"));
            // The fallback of -1 keeps an unwritten key from passing as 0.
            Assert.Equal(0, PlayerPrefs.GetInt("PointerSmoothingSetting", -1));
            Assert.False(ApplicationManager.Instance.IsDoubleSided);
            Assert.False(ApplicationManager.Instance.IsTransitionMode);
        }

        /// <summary>
        /// Pointer smoothing takes effect as soon as its toggle changes, so Cancel must undo it in
        /// three places: ApplicationManager's index, the stored pref and the toggle group.
        /// </summary>
        [Fact]
        public void Cancel_puts_back_the_settings_the_panel_was_opened_with()
        {
            RegisterCache();
            var panel = SettingsPanel.Open();

            panel.PointerSmoothing[3].isOn = true;
            Assert.Equal(3, ApplicationManager.Instance.PointerSmoothingSettingIndex); // smoothing applies at once
            panel.DoubleSided.isOn = false;
            panel.VM.OnCancelButtonPressed();

            Assert.False(panel.VM.gameObject.activeSelf);
            Assert.Equal(2, ApplicationManager.Instance.PointerSmoothingSettingIndex);
            Assert.Equal(2, PlayerPrefs.GetInt("PointerSmoothingSetting", -1));
            Assert.True(panel.PointerSmoothing[2].isOn);
            Assert.True(ApplicationManager.Instance.IsDoubleSided);
        }

        /// <summary>
        /// The file is written into its own folder, and that folder is made the current directory
        /// so the panel finds the file there; the finally block restores the old directory so later
        /// tests run from where they began.
        /// </summary>
        [Fact]
        public void The_configuration_files_settings_override_the_users_while_the_override_is_on()
        {
            string folder = Path.Combine(DataPath, "install");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "ClientConfiguration.xml"),
                "<ClientConfiguration><RenderDoubleSided>false</RenderDoubleSided><UseTransitioning>false</UseTransitioning>" +
                "<EnableControllerTooltips>true</EnableControllerTooltips><PointerSmoothing>High</PointerSmoothing></ClientConfiguration>");
            string cwd = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(folder);
            try
            {
                RegisterCache();
                // With the stored override "false", the panel first shows the user's values even
                // though the file exists.
                PlayerPrefs.SetString("ConfigFileOverride", "false"); // the user had turned the override off
                var panel = SettingsPanel.Open();
                Assert.True(panel.ConfigFileOverride.gameObject.activeSelf);
                Assert.False(panel.ConfigFileOverride.isOn);
                Assert.True(panel.DoubleSided.isOn);

                // Turning the override on swaps the file's values into the toggles; turning it off
                // later brings the user's values back.
                panel.ConfigFileOverride.isOn = true;

                Assert.False(panel.DoubleSided.isOn);
                Assert.False(panel.Transition.isOn);
                Assert.True(panel.ControllerTooltips.isOn);
                // PointerSmoothing High in the file maps to toggle index 3, while the user's
                // default is index 2.
                Assert.True(panel.PointerSmoothing[3].isOn);
                // The content panel's canvas group is read by reflection; alpha 0.2 is the dimmed
                // look while the file's values are in force.
                Assert.Equal(0.2f, GetField<CanvasGroup>(panel.VM, "_contentPanelCanvasGroup").alpha);

                panel.ConfigFileOverride.isOn = false;

                Assert.True(panel.DoubleSided.isOn);
                Assert.True(panel.Transition.isOn);
                Assert.False(panel.ControllerTooltips.isOn);
                Assert.True(panel.PointerSmoothing[2].isOn);

                panel.ConfigFileOverride.isOn = true;
                panel.VM.Apply();
                // The override is stored in lower case, unlike the "True" and "False" strings of
                // the other settings.
                Assert.Equal("true", PlayerPrefs.GetString("ConfigFileOverride"));
                Assert.False(ApplicationManager.Instance.IsDoubleSided);
            }
            finally
            {
                Directory.SetCurrentDirectory(cwd);
            }
        }

        /// <summary>
        /// Two credits are passed, one with a URL and one with an empty URL. Only the first may
        /// show its link button, and pressing it must record exactly that one URL in
        /// Application.OpenedUrls.
        /// </summary>
        [Fact]
        public void The_credits_list_every_library_with_its_licence()
        {
            RegisterCache();
            var panel = SettingsPanel.Open(Credit("SharpGLTF", "MIT", "https://github.com/vpenades/SharpGLTF"), Credit("DotNetZip", "Ms-PL", ""));

            panel.VM.OnDisplayCreditsButtonPressed();
            // Three frames are given for the credits panel to build its rows.
            FrameLoop.Run(3);

            Assert.True(panel.Credits.gameObject.activeSelf);
            Assert.Equal(2, panel.CreditElements.childCount);
            var first = panel.CreditElements.GetChild(0).GetComponent<LibraryCreditDisplayElement>();
            // Each row's game object takes its library's name, and rows follow the order the
            // credits were passed in.
            Assert.Equal("SharpGLTF", first.name);
            Assert.Equal("SharpGLTF", Text(first, "_libraryNameText"));
            Assert.Equal("MIT", Text(first, "_licenseNameText"));
            Assert.True(GetField<GameObject>(first, "_openLinkButton").activeSelf);
            var second = panel.CreditElements.GetChild(1).GetComponent<LibraryCreditDisplayElement>();
            Assert.Equal("Ms-PL", Text(second, "_licenseNameText"));
            Assert.False(GetField<GameObject>(second, "_openLinkButton").activeSelf);

            first.OnOpenLinkButtonPressed();
            Assert.Equal(new[] { "https://github.com/vpenades/SharpGLTF" }, Application.OpenedUrls);
        }

        /// <summary>
        /// The model is downloaded on a worker task, and the loop runs until the task has finished
        /// and the cache reports the model cached. Only then does the panel's file count read "1"
        /// when it opens.
        /// </summary>
        [Fact]
        public void Clearing_the_cache_deletes_the_servers_downloaded_models()
        {
            Connect();
            var model = ServeModel("Pump housing", new byte[300], new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc));
            var cache = Managers.Get<FileCacheManager>();
            var download = System.Threading.Tasks.Task.Run(() => model.DownloadToCacheAsync()); // an earlier download
            Assert.True(RunUntil(() => download.IsCompleted && cache.GetCachedStatus(XR.ManageCache.CachedFileType.Model, model.Id)));
            string file = Path.Combine(cache.CachePath, model.Id.ToString());
            Assert.True(File.Exists(file));
            var panel = SettingsPanel.Open();
            Assert.Equal("1", panel.CacheFiles.text);

            panel.VM.OnManageCacheButtonPressed();
            // One frame lets the cache rows be built before the first row's FileName text is read.
            FrameLoop.Step();
            Assert.Equal("Pump housing", panel.CacheRows.GetChild(0).GetComponent<XR.ManageCache.ModelCachedFileRow>()
                .GetComponentsInChildren<TextMeshProUGUI>(true).Single(t => t.name == "FileName").text);

            // After clearing, the file, the cache status, the rows and the counts must all be
            // gone, and the message must name the server's address.
            panel.ManageCache.ClearCacheButtonClicked();
            FrameLoop.Step();
            panel.VM.OnCloseManageCacheButtonPressed();

            Assert.False(File.Exists(file));
            Assert.False(cache.GetCachedStatus(XR.ManageCache.CachedFileType.Model, model.Id));
            Assert.Equal(0, panel.CacheRows.childCount);
            Assert.Equal("No cached data associated with 127.0.0.1", panel.CacheMessage.text);
            Assert.Equal("0", panel.CacheFiles.text);
            Assert.Equal("0 KB", panel.CacheSize.text);
        }

        /// <summary>
        /// Credit fills a LibraryCredit asset's private serialized fields by reflection; the
        /// licence text is derived from the licence name, so "MIT" gives "MIT licence text".
        /// </summary>
        static LibraryCredit Credit(string library, string licence, string url)
        {
            var credit = ScriptableObject.CreateInstance<LibraryCredit>();
            SetField(credit, "_libraryName", library);
            SetField(credit, "_licenseName", licence);
            SetField(credit, "_licenseText", licence + " licence text");
            SetField(credit, "_url", url);
            return credit;
        }

        /// <summary>
        /// Text reads a private TextMeshProUGUI field of a row and returns its text.
        /// </summary>
        static string Text(Component element, string field) => GetField<TextMeshProUGUI>(element, field).text;
    }
}
