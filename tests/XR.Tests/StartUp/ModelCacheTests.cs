/*
 * Checks the cache buttons on model and experience tiles against a fake server or a served data
 * folder. Pressing a tile's indicator downloads the file into FileCacheManager's folder for the
 * current server and turns the label from Download to Delete; pressing it again deletes the file.
 * OpenMenuWith and OpenMenuWithExperiences connect, serve a model and open the selection menu,
 * then wait for its single tile. ExperienceTile builds an experience tile by wiring its private
 * fields by hand. Downloads run while frames are pumped, so tests spin-wait for a download to
 * start and then run frames until the cache and the label agree.
 */
using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.External;
using XR.General;
using XR.ManageCache;
using XR.ModelSelect;
using Xunit;

namespace XR.Tests.StartUp
{
    /// <summary>A model tile's cache button downloads the model to the server's cache, or deletes it from there.</summary>
    public class ModelCacheTests : StartUpTest
    {
        /// <summary>
        /// Server-side modified time; the download test expects the cached file's last-write time
        /// to equal this value exactly.
        /// </summary>
        static readonly DateTime Modified = new DateTime(2024, 5, 1, 10, 30, 0, DateTimeKind.Utc);

        CADFile _model;
        ModelSelectionMenu _menu;

        /// <summary>
        /// Connects with user-based licensing and serves one Common-folder model whose binary
        /// answer comes from modelFile. The models listing and the model's info both answer with
        /// the same entry, into which experiences is spliced before the closing tag.
        /// </summary>
        void OpenMenuWith(Func<FakeWebService.Response> modelFile, string experiences = "")
        {
            Connect(UserBased);
            _model = ServeModel("Pump housing", new byte[1], Modified);
            _model.Folder = "Common";
            _model.FolderId = CommonFolderId;
            // modelFile is called for each request, so a test chooses both the status and the body
            // of the download.
            Server.On("GET", $"binarymodels/{_model.Id}", r => modelFile());
            ServeListing("crc-1", _model);
            // The model's entry, in the listing and in its info, with its experiences.
            string entry = CadFileXml(_model).Replace("</CADFile>", experiences + "</CADFile>");
            Server.On("GET", "models", r => Xml("ArrayOfCADFile", entry));
            Server.On("GET", $"Models/{_model.Id}/info", r => Xml("ArrayOfCADFile", entry));
            // Opens the menu with two tiles for one model; the wait ends once that single model is
            // shown.
            _menu = ModelSelectionMenu.Open(tiles: 2);
            Assert.True(RunUntil(() => _menu.Shown.Length == 1));
        }

        /// <summary>
        /// Reads the first tile's cache label through two private fields: the indicator button,
        /// then its status text.
        /// </summary>
        string Label => GetField<TMP_Text>(GetField<FileCacheStatusIndicatorButton>(_menu.Tiles[0], "_cachedIndicatorButton"), "_cachedStatusTextLabel").text;

        [Fact]
        public void The_cache_button_downloads_the_model_dated_as_on_the_server_then_deletes_it()
        {
            // 5000 bytes cycling through 0..255, so a truncated or reordered copy would fail the
            // byte comparison.
            var content = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
            ConnectTo(ServeDataFolder(data => WriteModel(data, "Common", "Pump housing", content, Modified)).Url);
            _menu = ModelSelectionMenu.Open(tiles: 2);
            Assert.True(RunUntil(() => _menu.Shown.Length == 1));
            // From here the tile's own CADFile is used, as the menu received it from the served
            // folder.
            _model = _menu.Tiles[0].CADFile;
            var cache = Managers.Get<FileCacheManager>();
            Assert.Equal("Download", Label);

            _menu.PressCacheButton(0);

            // The tile follows the download from the next frame on; a frame lasts long enough here for
            // the download to have started (the tile does not follow one that has not).
            Assert.True(System.Threading.SpinWait.SpinUntil(() => _menu.Tiles[0].CADFile.DownloadToCacheProgress >= 0, 5000));
            Assert.True(RunUntil(() => _menu.Tiles[0].IsCached));
            // The cached file is named by the model id. Its path must start under the common
            // folder's cache/<server id> directory.
            string file = Path.Combine(cache.CachePath, _model.Id.ToString());
            Assert.Equal(content, File.ReadAllBytes(file));
            Assert.Equal(Modified, File.GetLastWriteTimeUtc(file));
            Assert.StartsWith(Path.Combine(ApplicationManager.XR_COMMON_FOLDER_PATH, "cache", ServerId.ToString()), file);
            Assert.True(cache.GetCachedStatus(CachedFileType.Model, _model.Id));
            Assert.Equal("Delete", Label);

            // The second press deletes the file. The asserts that follow hold at once, without
            // running any frames.
            _menu.PressCacheButton(0);

            Assert.False(File.Exists(file));
            Assert.False(cache.GetCachedStatus(CachedFileType.Model, _model.Id));
            Assert.False(_menu.Tiles[0].IsCached);
            Assert.Equal("Download", Label);
        }

        /// <summary>
        /// The menu lists a model of the web service's data folder; experiences saved on it afterwards are read
        /// from its info, as the paged listing's tiles read them.
        /// </summary>
        Experience[] OpenMenuWithExperiences(params string[] names)
        {
            // data captures the served folder from the callback, so experience files can be
            // written into it after the menu has listed the model.
            string data = null;
            ConnectTo(ServeDataFolder(folder => WriteModel(data = folder, "Common", "Pump housing", new byte[] { 7 }, Modified)).Url);
            _menu = ModelSelectionMenu.Open(tiles: 2);
            Assert.True(RunUntil(() => _menu.Shown.Length == 1));
            // Experience files go under experiences/<model id>/Waypoints, one <name>.exp per name.
            var saved = Directory.CreateDirectory(Path.Combine(data, "experiences", _menu.Tiles[0].CADFile.Id.ToString(), "Waypoints"));
            foreach (var name in names)
                File.WriteAllBytes(Path.Combine(saved.FullName, name + ".exp"), new byte[] { 1, 2, 3 });
            // The model info is fetched again so its Experiences include the files just written.
            // Each requested name must match exactly one experience.
            var model = Await(WebClientManager.Instance.GetCADFileAsync(_menu.Tiles[0].CADFile.Id, false)).cad;
            return names.Select(name => model.Experiences.Single(e => e.Name == name)).ToArray();
        }

        /// <summary>An experience tile of the menu, as its prefab is wired, showing the experience.</summary>
        ExperienceButtonViewModel ExperienceTile(Experience experience)
        {
            // Each text field is wired to a child object of the same name; the thumbnail, backing
            // and Common icon get their own children.
            var tile = Make<Button>("ExperienceTile").gameObject.AddComponent<ExperienceButtonViewModel>();
            foreach (var text in new[] { "_experienceNameText", "_dateText", "_modelNameText", "_projectFolderNameText", "_projectFolderCountText" })
                SetField(tile, text, Child<TextMeshProUGUI>(tile, text));
            SetField(tile, "_modelImage", Child<Image>(tile, "Thumbnail"));
            SetField(tile, "_thumbnailBackingImage", Child<Image>(tile, "Backing"));
            SetField(tile, "_commonIcon", Child<RectTransform>(tile, "Common").gameObject);
            // Adds the same cache indicator that the menu's model tiles carry.
            ModelSelectionMenu.WireCacheIndicator(tile);
            tile.gameObject.SetActive(true);
            // The tile is linked to the menu's view model before SetFile gives it the experience.
            tile.SetLinkedSelectModelViewModel(_menu.VM);
            tile.SetFile(experience);
            return tile;
        }

        static string CacheLabel(ExperienceButtonViewModel tile) => GetField<TMP_Text>(GetField<FileCacheStatusIndicatorButton>(tile, "_cachedIndicatorButton"), "_cachedStatusTextLabel").text;

        [Fact]
        public void The_experience_tiles_cache_indicator_downloads_an_uncached_experience_and_deletes_a_cached_one()
        {
            var experience = OpenMenuWithExperiences("Line walk").Single();
            var cache = Managers.Get<FileCacheManager>();
            var tile = ExperienceTile(experience);
            Assert.Equal("Download", CacheLabel(tile));

            tile.OnCachedIndicatorButtonPressed();

            Assert.True(System.Threading.SpinWait.SpinUntil(() => experience.DownloadToCacheProgress >= 0, 5000)); // as for a model tile
            // Waits until both the label and the cache report the experience as cached.
            Assert.True(RunUntil(() => CacheLabel(tile) == "Delete" && cache.GetExperienceCachedStatus(experience)));

            tile.OnCachedIndicatorButtonPressed();

            Assert.False(cache.GetExperienceCachedStatus(experience));
            Assert.Equal("Download", CacheLabel(tile));
        }

        [Fact]
        public void An_experience_tile_reused_during_a_download_leaves_its_new_experience_uncached()
        {
            var experiences = OpenMenuWithExperiences("Line walk", "Station tour");
            var cache = Managers.Get<FileCacheManager>();
            var tile = ExperienceTile(experiences[0]);

            tile.OnCachedIndicatorButtonPressed();
            Assert.True(System.Threading.SpinWait.SpinUntil(() => experiences[0].DownloadToCacheProgress >= 0, 5000));
            // SetFile swaps in the second experience while the first one's download is still
            // running.
            tile.SetFile(experiences[1]); // the menu shows another page on its tiles

            // The first experience still finishes into the cache. Three further frames must leave
            // the tile's label at Download and the second experience uncached.
            Assert.True(RunUntil(() => cache.GetExperienceCachedStatus(experiences[0])));
            FrameLoop.Run(3);
            Assert.Equal("Download", CacheLabel(tile));
            Assert.False(cache.GetExperienceCachedStatus(experiences[1]));
        }

        [Fact]
        public void A_cache_whose_listing_cannot_be_read_opens_empty_for_its_server()
        {
            // a listing the program cannot read, e.g. one written by an older version
            string folder = Directory.CreateDirectory(Path.Combine(ApplicationManager.XR_COMMON_FOLDER_PATH, "cache", ServerId.ToString())).FullName;
            // An unterminated XML listing, named cachedUnderstanding.dat, placed in this server's
            // cache folder.
            File.WriteAllText(Path.Combine(folder, "cachedUnderstanding.dat"), "<ServerCachedFileListing><CachedFiles>");

            // Connecting must still select this server's cache, under a path ending in its id, and
            // start it with no cached files.
            Connect();

            var cache = Managers.Get<FileCacheManager>();
            Assert.Equal(ServerId, cache.CurrentServerCache.ServerID);
            Assert.EndsWith(ServerId.ToString(), cache.CachePath);
            Assert.Empty(cache.CurrentServerCache.GetListOfAllCachedFiles());
        }

        [Fact]
        public void An_experience_with_no_model_linked_is_downloaded_with_its_model()
        {
            // The model's listing names its experience; the experience is known by its id and name only.
            var experience = new Experience(Guid.NewGuid(), "Line A", "FactoryLayout", Modified, "");
            OpenMenuWith(() => FakeWebService.Response.Bytes(new byte[1]), $"<ArrayOfExperience><Experience Id=\"{experience.Id}\" Name=\"Line A\" Type=\"FactoryLayout\" /></ArrayOfExperience>");
            Server.On("GET", $"Experiences/{experience.Id}", r => FakeWebService.Response.Bytes(new byte[] { 1, 2, 3 }));
            var cache = Managers.Get<FileCacheManager>();

            // Runs on a worker thread while the test pumps frames. If the wait fails, the message
            // carries the task's exception.
            var download = System.Threading.Tasks.Task.Run(() => experience.DownloadToCacheAsync());

            Assert.True(RunUntil(() => download.IsCompleted && cache.GetCachedStatus(CachedFileType.Model, _model.Id) && cache.GetExperienceCachedStatus(experience)), $"{download.Exception}");
        }

        [Theory]
        [InlineData(404)]
        [InlineData(200)] // an empty answer
        public void A_download_the_server_cannot_give_leaves_nothing_in_the_cache(int status)
        {
            // Both a 404 and an empty 200 body must count as a failed download.
            OpenMenuWith(() => FakeWebService.Response.Bytes(new byte[0], status));
            var cache = Managers.Get<FileCacheManager>();

            var listed = _menu.Tiles[0].CADFile;
            _menu.PressCacheButton(0);

            // The download has ended once its progress leaves 0.
            Assert.True(RunUntil(() => Sent("GET", $"binarymodels/{_model.Id}").Length == 1 && listed.DownloadToCacheProgress != 0));
            FrameLoop.Run(6 * 60); // the tile gives the cache up to 5 s to list a download that reported 1
            // After that wait nothing may remain: no file in the cache path, no cached flag on the
            // tile, and the label back at Download.
            Assert.False(File.Exists(Path.Combine(cache.CachePath, _model.Id.ToString())));
            Assert.False(_menu.Tiles[0].IsCached);
            Assert.Equal("Download", Label);
        }
    }
}
