/*
 * Tests reading .pts point clouds from end to end. The constructor registers a file cache, and
 * MakePointClouds wires an inactive object graph through private fields before switching it on.
 * The tests write a .pts file into the cache folder, hand it to the reader, start a read and step
 * frames until PointCloudBuilt fires. They then check the built mesh, the reader's point count and
 * loading state, and the error panel's text.
 */
using System.IO;
using Solrelia.PointClouds;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.External;
using XR.General;
using Xunit;
using static XR.Tests.SolreliaFeatures.ScenePieces;

namespace XR.Tests.SolreliaFeatures
{
    /// <summary>Load a .pts point cloud from the file cache into a layout.</summary>
    public class PointCloudTests : EngineTest
    {
        /// <summary>
        /// Set in the constructor and read by the tests, which write their .pts files into
        /// _cache.CachePath.
        /// </summary>
        FileCacheManager _cache;

        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own cache,
        /// registration and server id.
        /// </summary>
        public PointCloudTests()
        {
            StartLicensing();
            _cache = new TutorialSupportedCacheManager(DataPath);
            Managers.Add<FileCacheManager>(_cache);
            // Set here, before any test builds a file path from _cache.CachePath.
            _cache.ChangeServerCache(System.Guid.NewGuid(), "127.0.0.1"); // the connected server's cache
        }

        /// <summary>The layout's point cloud objects: the manager, its reader, the point mesh prefab and the loading panel.</summary>
        (PointCloudReadManager reader, PointCloudUI ui, ErrorPanelViewModel error) MakePointClouds()
        {
            var root = new GameObject("Point Clouds");
            // Unity holds back Awake and OnEnable on components added to an inactive object, so
            // nothing starts until every reference is set and the root is switched on at the end.
            root.SetActive(false);
            var manager = root.AddComponent<PointCloudManager>();
            var reader = root.AddComponent<PointCloudReadManager>();
            SetField(manager, "_pointCloudReadManager", reader);
            var prefab = Child(null, "Point Mesh");
            // Deactivated for the same reason while PointMesh gets its filter and renderer, then
            // reactivated before the manager takes it as a prefab.
            prefab.SetActive(false);
            var mesh = prefab.AddComponent<PointMesh>();
            SetField(mesh, "_meshFilter", prefab.AddComponent<MeshFilter>());
            SetField(mesh, "_meshRenderer", prefab.AddComponent<MeshRenderer>());
            prefab.SetActive(true);
            SetField(manager, "_pointMeshPrefab", mesh);
            // This material is the one the built point meshes draw with.
            SetField(manager, "_pointMaterial", new Material(Shader.Find("Particles/Standard Unlit")));

            var ui = Add<PointCloudUI>(root, "Point Cloud Panel");
            // The error panel view model is returned so the tests can read its visibility, title
            // and message.
            var error = ErrorPanel(ui.gameObject);
            SetField(ui, "_fileReadOptionsGroup", Add<CanvasGroup>(ui.gameObject, "Options"));
            SetField(ui, "_pointCloudOverlayPanel", Child(ui.gameObject, "Overlay"));
            SetField(ui, "_loadPointCloudButton", Add<Button>(ui.gameObject, "Load"));
            SetField(ui, "_errorPanel", error);
            SetField(ui, "_progressPanel", ProgressPanel(ui.gameObject));
            SetField(ui, "_colorCompressionText", Add<TextMeshProUGUI>(ui.gameObject, "Compression"));
            var compression = Add<Slider>(ui.gameObject, "Compression Slider");
            compression.maxValue = 10;
            SetField(ui, "_colorCompressionSlider", compression);
            SetField(ui, "_readingOneInXText", Add<TextMeshProUGUI>(ui.gameObject, "Read One In X"));
            var oneInX = Add<Slider>(ui.gameObject, "Read One In X Slider");
            // A whole-number range of 1 to 10, so the panel can only ask for one line in every 1
            // to 10 lines.
            oneInX.minValue = 1;
            oneInX.maxValue = 10;
            oneInX.wholeNumbers = true;
            SetField(ui, "_readingOneInXSlider", oneInX);
            root.SetActive(true);
            return (reader, ui, error);
        }

        [Fact]
        public void ReadingEveryOtherLineOfAPtsFileBuildsARecentredPointMeshWithItsColours()
        {
            // The header gives six points. With one line in two, the lines kept are (10,0,20),
            // (12,2,22) and (14,4,24).
            File.WriteAllText(Path.Combine(_cache.CachePath, "hall.pts"),
                "6\n" +
                "10 0 20 -2048 255 0 0\n" +
                "10 0 21 0 0 255 0\n" +
                "12 2 22 0 0 0 255\n" +
                "oops\n" +
                "14 4 24 100 255 255 255\n" +
                "99 99 99 0 0 0 0\n");
            var file = new CADFile { Name = "hall.pts", Id = System.Guid.NewGuid() };
            var (reader, ui, error) = MakePointClouds();
            FrameLoop.Step();

            // The panel's slider asks for one line in every two.
            GetField<Slider>(ui, "_readingOneInXSlider").value = 2;
            ui.OnReadOneInXSliderValueChanged();
            Assert.Equal("Read 1/2 of all Points", GetField<TextMeshProUGUI>(ui, "_readingOneInXText").text);

            // What the layout does with the chosen file: set it, start the read, keep the holder.
            GameObject built = null;
            reader.PointCloudBuilt += holder => built = holder;
            // Passes the one-in-X value that the reader's Instance holds after the slider change,
            // not a literal 2. The count of three points below depends on this.
            reader.SetFile(file, PointCloudReadManager.Instance.ReadOneLineInEveryX);
            var holder = reader.StartRead(true);
            Assert.True(RunUntil(() => built != null));

            Assert.Same(holder, built);
            Assert.Equal(LoadingState.Inactive, reader.LoadingState);
            // The first, third and fifth point lines are kept; the others ("oops" among them) are skipped.
            Assert.Equal(3, reader.PointsRead);
            // The kept points span (10,0,20) to (14,4,24), which gives a centre of (12,2,22) and a
            // size of 4 on each axis.
            var mesh = holder.GetComponentInChildren<MeshFilter>().sharedMesh;
            Assert.Equal(MeshTopology.Points, mesh.GetTopology(0));
            var vertices = mesh.vertices;
            // Recentred on the middle of the kept points' bounds, (12, 2, 22).
            Assert.Equal(new Vector3(-2, -2, -2), vertices[0]);
            Assert.Equal(new Vector3(0, 0, 0), vertices[1]);
            Assert.Equal(new Vector3(2, 2, 2), vertices[2]);
            // The kept line "12 2 22 0 0 0 255" has an intensity of 0 and RGB values of 0, 0, 255,
            // so its vertex colour is pure blue.
            Assert.Equal(new Color(0, 0, 1, 1), mesh.colors[1]);
            // The holder can be pointed at: a box collider round the cloud.
            Assert.Equal(new Vector3(4, 4, 4), holder.GetComponent<BoxCollider>().size);
            Assert.False(error.gameObject.activeSelf);
        }
    
        /// <summary>
        /// A line with only xyz comes out white. One extra value is taken as an intensity: 0.25
        /// stays 0.25, 51 becomes 51/255 = 0.2, and -2048 becomes 0. With six or seven values, the
        /// last three are RGB out of 255, separated by commas or tabs.
        /// </summary>
        [Theory]
        [InlineData("1 2 3", 1f, 1f, 1f)]
        [InlineData("1 2 3 0.25", 0.25f, 0.25f, 0.25f)]
        [InlineData("1 2 3 51", 0.2f, 0.2f, 0.2f)]
        [InlineData("1 2 3 -2048", 0f, 0f, 0f)]
        [InlineData("1,2,3,255,0,51", 1f, 0f, 0.2f)]
        [InlineData("1\t2\t3\t-5\t0\t255\t0", 0f, 1f, 0f)]
        public void EachPointLineFormatGivesItsColour(string line, float r, float g, float b)
        {
            File.WriteAllText(Path.Combine(_cache.CachePath, "one.pts"), "1\n" + line.Replace("\\t", "\t") + "\n");
            var (reader, _, _) = MakePointClouds();
            FrameLoop.Step();
            GameObject built = null;
            reader.PointCloudBuilt += holder => built = holder;
            // A step of 1 reads every line. This CADFile has no Id, only a Name.
            reader.SetFile(new CADFile { Name = "one.pts" }, 1);
            reader.StartRead(true);
            Assert.True(RunUntil(() => built != null));
            var colour = built.GetComponentInChildren<MeshFilter>().sharedMesh.colors[0];
            Assert.Equal(new Color(r, g, b, 1f), colour);
        }

        [Fact]
        public void AMissingFileIsReportedAndASecondReadIsRefusedWhileOneRuns()
        {
            var (reader, ui, error) = MakePointClouds();
            FrameLoop.Step();

            reader.SetFile(new CADFile { Name = "gone.pts" }, 1);
            // With no file in the cache, StartRead returns null and shows the error panel instead
            // of starting a read.
            Assert.Null(reader.StartRead(true));
            Assert.True(error.gameObject.activeSelf);
            Assert.Equal("Point Cloud", Title(error));
            Assert.StartsWith("The point cloud file could not be found", Message(error));

            // Two hundred thousand points keep the read running past this call, so the next
            // StartRead comes while it is still busy.
            var big = new System.Text.StringBuilder("200000\n");
            for (int i = 0; i < 200000; i++) big.Append(i).Append(" 0 0\n");
            File.WriteAllText(Path.Combine(_cache.CachePath, "big.pts"), big.ToString());
            reader.SetFile(new CADFile { Name = "big.pts" }, 1);
            var first = reader.StartRead(true);
            Assert.NotNull(first);
            // The refused second read returns null and puts its own message in the error panel.
            Assert.Null(reader.StartRead(true));
            Assert.Equal("A point cloud is already being read.", Message(error));

            // With the override on, a new read cancels the running one and takes its place.
            reader.SetOverrideQuestionOverride(true);
            GameObject built = null;
            reader.PointCloudBuilt += holder => built = holder;
            var second = reader.StartRead(true);
            Assert.NotNull(second);
            // The cancelled read winds down without ending the new one: the reader is busy until the new cloud is built.
            Assert.True(RunUntil(() => reader.LoadingState == LoadingState.Inactive, 30));
            Assert.NotNull(built);
            Assert.Same(second, built);
            Assert.Equal(200000, reader.PointsRead);
            // The 200,000 points are split across four PointMesh children rather than one mesh.
            Assert.Equal(4, second.GetComponentsInChildren<PointMesh>().Length);
        }
    }
}
