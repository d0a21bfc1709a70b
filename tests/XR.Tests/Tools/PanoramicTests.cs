/*
 * Builds zip packages in memory and either serves them from a fake web service under
 * 360Viewer/{id} or writes them straight into the file cache. Each package is opened the way the
 * model list does. The download manager stores the package in the cache as Name.exp and unpacks it
 * into a folder, and the panoramic manager turns each image or video entry into a point whose
 * content goes on the skybox. Video points go to the panoramic video manager, whose player,
 * material and playback panel Scene sets by reflection. Further tests check that a missing or
 * wrongly sized package closes the progress panel, and that an unreadable image is not shown.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using XR.External;
using XR.General;
using Xunit;

namespace XR.Tests.Tools
{
    /// <summary>Opening a panoramic package from the server and viewing its images and videos.</summary>
    public class PanoramicTests : ToolPanelsTest
    {
        /// <summary>
        /// The archive must be disposed before ToArray so that its closing records are written.
        /// leaveOpen true keeps the MemoryStream usable after that. Entry names may include a
        /// folder, as in "Site/01-entrance.png".
        /// </summary>
        static byte[] Package(params (string name, byte[] data)[] entries)
        {
            using var memory = new MemoryStream();
            using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
                foreach (var (name, data) in entries)
                    using (var stream = zip.CreateEntry(name).Open()) stream.Write(data, 0, data.Length);
            return memory.ToArray();
        }

        PanoramicManager _panoramas;
        PanoramicDownloadManager _downloads;
        PanoramicVideoManager _videos;
        Material _videoMaterial;
        ProgressPanelViewModel _progress;

        /// <summary>
        /// The progress panel is set on the menu so the download's messages land where the test can
        /// read them. The web service and file cache are set up before any Open.
        /// </summary>
        void Scene(FakeWebService service)
        {
            MainCamera();
            var menu = Menu();
            _progress = Progress(menu);
            SetField(menu, "_progressPanelVM", _progress);
            Panels();
            UseWebService(service);
            FileCache();

            _downloads = new GameObject("PanoramicDownloads").AddComponent<PanoramicDownloadManager>();
            _panoramas = new GameObject("Panoramas").AddComponent<PanoramicManager>();

            _videos = Make<PanoramicVideoManager>("PanoramicVideo");
            var player = _videos.gameObject.AddComponent<VideoPlayer>();
            // The render target gives the player a 4096×2048 surface. With no decoder, nothing is
            // drawn into it.
            player.targetTexture = new RenderTexture(4096, 2048, 0);
            // A material of its own lets the test check by identity that video playback swapped
            // the skybox to it.
            _videoMaterial = new Material(Shader.Find("Skybox/Panoramic")) { name = "Video Sky" };
            var panel = MakeUi<BasePanelBehaviour>("VideoPlayback");
            TitleBar(panel);
            SetField(_videos, "_panoramicVideoPlayer", player);
            SetField(_videos, "_videoPlaybackMaterial", _videoMaterial);
            SetField(_videos, "_videoPlaybackPanelBehaviour", panel);
            SetField(_videos, "_videoName", Ui.Text(panel, "Name"));
            SetField(_videos, "_currentFrame", Ui.Text(panel, "Frame"));
            SetField(_videos, "_lastFrame", Ui.Text(panel, "Last"));
            SetField(_videos, "_scrubbingBar", Ui.Child(panel, "Scrub").AddComponent<Slider>());
            // Activated only after every field is set, then stepped once.
            _videos.gameObject.SetActive(true);
            FrameLoop.Step();
        }

        /// <summary>The user opens a panoramic package from the model list: the view starts it as VRStart does.</summary>
        void Open(PanoramicFile file)
        {
            ApplicationManager.Instance.FoundPanoramaInCache = false;
            var cadFile = PanoramicDownloadManager.CADFileFromPanoramic(file);
            // The package path is the cache folder plus the CAD file's name. The tests show "Site"
            // becoming "Site.exp", and a file already at that path is opened without any request.
            _downloads.PackagePath = Path.Combine(Managers.Get<FileCacheManager>().CachePath, cadFile.Name);
            _downloads.PanoramaPackageFileContainer = cadFile;
            // From here on the load is driven by frames, which RunUntil steps.
            _downloads.ForceStart();
        }

        [Fact]
        public void APackageIsDownloadedUnpackedAndItsImagesAndVideosShown()
        {
            var entrance = new Texture2D(64, 32).EncodeToPNG();
            // Three entries: a real PNG, a few bytes named .mp4, and a text file. Only the first
            // two become points.
            var package = Package(("Site/01-entrance.png", entrance), ("Site/02-hall.mp4", new byte[] { 0, 0, 0, 24, 102, 116, 121, 112 }),
                ("Site/notes.txt", new byte[] { 65 }));
            var id = Guid.NewGuid();
            using var service = new FakeWebService().On("GET", $"360Viewer/{id}", r => FakeWebService.Response.Bytes(package));
            Scene(service);

            Open(new PanoramicFile { Id = id, Name = "Site", FileSize = package.Length, ModifiedDate = new DateTime(2024, 5, 1) });
            Assert.True(_progress.gameObject.activeSelf);
            // The progress message names the cached file: the package name plus ".exp".
            Assert.Equal("Downloading Site.exp", _progress.Message);
            Assert.True(RunUntil(() => _panoramas.CurrentPanoramicPoint != null, 10));

            var cache = Managers.Get<FileCacheManager>().CachePath;
            Assert.Equal(package, File.ReadAllBytes(Path.Combine(cache, "Site.exp")));
            // Point names drop the folder and the extension, and notes.txt produces no point.
            Assert.Equal(new[] { "01-entrance", "02-hall" }, _panoramas.PanoramicPoints.Select(p => p.PanoramicPoint.Name));
            Assert.Equal(PanoramicPoint.MediaType.Video, _panoramas.PanoramicPoints[1].PanoramicPoint.Type);
            Assert.True(Directory.Exists(Path.Combine(cache, "Site")));
            // After unpacking, the download manager is back to Waiting.
            Assert.Equal(PanoramicDownloadManager.LoadState.Waiting, _downloads.LoadingState);

            // the first image is put on the sky
            Assert.Equal("01-entrance", _panoramas.CurrentPanoramicPoint.PanoramicPoint.Name);
            var sky = RenderSettings.skybox;
            // The sky texture keeps the PNG's 64×32 size, which shows it was decoded from the
            // package.
            Assert.Equal(64, sky.mainTexture.width);
            Assert.Equal(32, sky.mainTexture.height);

            // the video plays on the sky through the video player, which has no decoder here: it stays unprepared
            _panoramas.DisplayPanoramicContent(_panoramas.PanoramicPoints[1]);
            FrameLoop.Run(3);
            var player = _videos.PanoramicVideoPlayer;
            Assert.Same(_videoMaterial, RenderSettings.skybox);
            Assert.EndsWith("02-hall.mp4", player.url);
            Assert.Equal("02-hall", GetField<TMP_Text>(_videos, "_videoName").text);
            // The url ends with the entry's file name and the panel shows the video's name. With
            // no decoder the player never gets ready, so isPlaying stays false.
            Assert.False(player.isPlaying);

            // back to the image: the video is paused and its panel closed
            _panoramas.DisplayPanoramicContent(_panoramas.PanoramicPoints[0]);
            // Returning to an image restores the very same skybox material object.
            Assert.Same(sky, RenderSettings.skybox);
            Assert.False(_videos.VideoPlaybackPanel.IsShowing);
        }

        [Fact]
        public void APackageAlreadyInTheCacheIsOpenedWithoutDownloadingAndABadImageIsNotShown()
        {
            var package = Package(("broken.jpg", new byte[] { 1, 2, 3 }), ("good.png", new Texture2D(8, 4).EncodeToPNG()));
            var id = Guid.NewGuid();
            using var service = new FakeWebService();
            Scene(service);
            var cache = Managers.Get<FileCacheManager>().CachePath;
            // Writing Yard.exp into the cache before Open makes this a cache hit, so the fake
            // service records no request.
            File.WriteAllBytes(Path.Combine(cache, "Yard.exp"), package);

            Open(new PanoramicFile { Id = id, Name = "Yard", FileSize = package.Length });
            Assert.True(RunUntil(() => _panoramas.PanoramicPoints.Count == 2, 5));
            Assert.Empty(service.Requests);

            // the first point cannot be read, so nothing is shown until the user picks the good one
            Assert.Null(_panoramas.CurrentPanoramicPoint);
            // broken.jpg is the first entry and cannot be decoded, so no point becomes current and
            // its SuccessfullyRead flag is false.
            Assert.False(_panoramas.PanoramicPoints[0].PanoramicPoint.SuccessfullyRead);
            _panoramas.DisplayPanoramicContent(_panoramas.PanoramicPoints[1]);
            Assert.Equal("good", _panoramas.CurrentPanoramicPoint.PanoramicPoint.Name);
            Assert.Equal(8, RenderSettings.skybox.mainTexture.width);
        }

        [Fact]
        public void APackageTheServerDoesNotHaveClosesTheProgressPanel()
        {
            var id = Guid.NewGuid();
            using var service = new FakeWebService();
            Scene(service);

            Open(new PanoramicFile { Id = id, Name = "Gone", FileSize = 1000 });
            Assert.True(_progress.gameObject.activeSelf);
            // With no route the download fails and the progress panel must close. The message
            // explains the failure if it stays open.
            Assert.True(RunUntil(() => !_progress.gameObject.activeSelf, 5), "the progress panel stays open");
            Assert.Empty(_panoramas.PanoramicPoints);
        }

        [Fact]
        public void APackageThatEndsAtAnotherSizeThanListedClosesTheProgressPanel()
        {
            var package = Package(("Site/01-entrance.png", new Texture2D(8, 4).EncodeToPNG()));
            var id = Guid.NewGuid();
            using var service = new FakeWebService().On("GET", $"360Viewer/{id}", r => FakeWebService.Response.Bytes(package));
            Scene(service);

            // The listed FileSize is 100 bytes more than the bytes served. That mismatch ends the
            // load: the progress panel closes and no points appear.
            Open(new PanoramicFile { Id = id, Name = "Site", FileSize = package.Length + 100, ModifiedDate = new DateTime(2024, 5, 1) });
            Assert.True(RunUntil(() => !_progress.gameObject.activeSelf, 5), "the progress panel stays open");
            Assert.Empty(_panoramas.PanoramicPoints);
        }
    }
}
