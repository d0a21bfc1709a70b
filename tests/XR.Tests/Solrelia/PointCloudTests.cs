using System.IO;
using Solrelia.PointClouds;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.External;
using XR.General;
using Xunit;
using static XR.Tests.Solrelia.ScenePieces;

namespace XR.Tests.Solrelia
{
    /// <summary>J14: load a .pts point cloud from the file cache into a layout.</summary>
    public class PointCloudTests : EngineTest
    {
        FileCacheManager _cache;

        public PointCloudTests()
        {
            StartLicensing();
            _cache = new TutorialSupportedCacheManager(DataPath);
            Managers.Add<FileCacheManager>(_cache);
        }

        /// <summary>The layout's point cloud objects: the manager, its reader, the point mesh prefab and the loading panel.</summary>
        (PointCloudReadManager reader, PointCloudUI ui, ErrorPanelViewModel error) MakePointClouds()
        {
            var root = new GameObject("Point Clouds");
            root.SetActive(false);
            var manager = root.AddComponent<PointCloudManager>();
            var reader = root.AddComponent<PointCloudReadManager>();
            SetField(manager, "_pointCloudReadManager", reader);
            var prefab = Child(null, "Point Mesh");
            prefab.SetActive(false);
            var mesh = prefab.AddComponent<PointMesh>();
            SetField(mesh, "_meshFilter", prefab.AddComponent<MeshFilter>());
            SetField(mesh, "_meshRenderer", prefab.AddComponent<MeshRenderer>());
            prefab.SetActive(true);
            SetField(manager, "_pointMeshPrefab", mesh);
            SetField(manager, "_pointMaterial", new Material(Shader.Find("Particles/Standard Unlit")));

            var ui = Add<PointCloudUI>(root, "Point Cloud Panel");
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
            reader.SetFile(file, PointCloudReadManager.Instance.ReadOneLineInEveryX);
            var holder = reader.StartRead(true);
            Assert.True(RunUntil(() => built != null));

            Assert.Same(holder, built);
            Assert.Equal(LoadingState.Inactive, reader.LoadingState);
            // The first, third and fifth point lines are kept; the others ("oops" among them) are skipped.
            Assert.Equal(3, reader.PointsRead);
            var mesh = holder.GetComponentInChildren<MeshFilter>().sharedMesh;
            Assert.Equal(MeshTopology.Points, mesh.GetTopology(0));
            var vertices = mesh.vertices;
            // Recentred on the middle of the kept points' bounds, (12, 2, 22).
            Assert.Equal(new Vector3(-2, -2, -2), vertices[0]);
            Assert.Equal(new Vector3(0, 0, 0), vertices[1]);
            Assert.Equal(new Vector3(2, 2, 2), vertices[2]);
            Assert.Equal(new Color(0, 0, 1, 1), mesh.colors[1]);
            // The holder can be pointed at: a box collider round the cloud.
            Assert.Equal(new Vector3(4, 4, 4), holder.GetComponent<BoxCollider>().size);
            Assert.False(error.gameObject.activeSelf);
        }
    }
}
