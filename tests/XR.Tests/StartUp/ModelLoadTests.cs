/*
 * Builds a small binary glTF with SharpGLTF, serves it from the fake server, and drives
 * LoadManager to download it into the server cache and build it under a container transform.
 * ConnectUnregistered answers the machine licence request with 204, and CheckVisualizationLicence
 * then passes without requesting a feature file. LoadScene sets up the graphics settings, the
 * assembly dictionary and a disabled LoadManager before any load. The tests cover the built meshes
 * and triangle count, cache reuse decided by modified date, and files that are not glTF. They also
 * cover a cancelled queue and a refused user feature licence that stops the download.
 */
using System;
using System.IO;
using System.Linq;
using SharpGLTF.Memory;
using SharpGLTF.Schema2;
using UnityEngine;
using XR.Assembly;
using XR.CADLoad;
using XR.External;
using XR.General;
using Xunit;
using Transform = UnityEngine.Transform;
using Vector3 = System.Numerics.Vector3;
using Mesh = SharpGLTF.Schema2.Mesh;

namespace XR.Tests.StartUp
{
    /// <summary>
    /// Selecting a model and loading it. As VRStart does on ModelSelected: the feature licence check
    /// for the view (Visualization), then the load manager downloads the file to the cache and builds the
    /// model from its binary glTF.
    /// </summary>
    public class ModelLoadTests : StartUpTest
    {

        /// <summary>A pump of two parts (a housing of one triangle, a two-triangle flange under an impeller node) as binary glTF.</summary>
        static byte[] PumpGlb()
        {
            // The two parts share one Steel material.
            var model = ModelRoot.CreateModel();
            var steel = model.CreateMaterial("Steel");
            Mesh Part(string name, Vector3[] points, uint[] indices)
            {
                // Positions are flattened to three floats per point and then to bytes for a vertex
                // buffer view. Indices become 32-bit unsigned ints in an element buffer.
                var positions = points.SelectMany(p => new[] { p.X, p.Y, p.Z }).SelectMany(BitConverter.GetBytes).ToArray();
                var positionAccessor = model.CreateAccessor();
                positionAccessor.SetVertexData(model.UseBufferView(positions, 0, null, 0, BufferMode.ARRAY_BUFFER), 0, points.Length, new AttributeFormat(DimensionType.VEC3));
                var indexAccessor = model.CreateAccessor();
                indexAccessor.SetIndexData(model.UseBufferView(indices.SelectMany(BitConverter.GetBytes).ToArray(), 0, null, 0, BufferMode.ELEMENT_ARRAY_BUFFER), 0, indices.Length, IndexEncodingType.UNSIGNED_INT);
                var mesh = model.CreateMesh(name);
                var primitive = mesh.CreatePrimitive();
                primitive.SetVertexAccessor("POSITION", positionAccessor);
                primitive.SetIndexAccessor(indexAccessor);
                primitive.Material = steel;
                return mesh;
            }
            var pump = model.UseScene("Pump").CreateNode("Pump");
            // Housing is a single triangle with three vertices.
            pump.CreateNode("Housing").Mesh = Part("HousingMesh", new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0) }, new uint[] { 0, 1, 2 });
            var impeller = pump.CreateNode("Impeller");
            // The impeller is offset 2 along z. The flange under it is a square split into two
            // triangles (0,1,2 and 0,2,3) over four vertices.
            impeller.LocalTransform = new SharpGLTF.Transforms.AffineTransform(null, null, new Vector3(0, 0, 2));
            impeller.CreateNode("Flange").Mesh = Part("FlangeMesh", new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(1, 1, 0), new Vector3(0, 1, 0) }, new uint[] { 0, 1, 2, 0, 2, 3 });
            return model.WriteGLB().ToArray();
        }

        Transform _container;

        void LoadScene()
        {
            // The loader builds the model under this container, and the tests read its first child
            // as the model root.
            _container = new GameObject("ModelContainer").transform;
            Ui<AssemblyDictionary>();
            var graphics = Make<Solrelia.GraphicsSettings.GraphicsSettingsManager>();
            // Empty presets and materials, so every graphics field is set before the manager is
            // activated.
            foreach (var preset in new[] { "_lowPreset", "_mediumPreset", "_highPreset", "_customPreset" })
                SetField(graphics, preset, ScriptableObject.CreateInstance<Solrelia.GraphicsSettings.GraphicsSettingsPreset>());
            SetField(graphics, "_modelMaterials", ScriptableObject.CreateInstance<Solrelia.GraphicsSettings.ModelMaterials>());
            graphics.gameObject.SetActive(true);
            BaseLoadManager.Instance = null; // the last run's manager is gone
            var loader = Make<LoadManager>();
            SetField(loader, "_modelContainerTransform", _container);
            // Its Start hands the model factory the Visualisation menu's point-cloud row (the interaction
            // menu is not built here) with the graphics preset's materials; the factory then makes its own.
            loader.enabled = false;
            // Activating the object while the component is disabled lets Unity run its Awake but
            // not its Start.
            loader.gameObject.SetActive(true);
            // Gives ApplicationManager a progress panel for the load to report to.
            ApplicationManager.Instance.SetProgressIndicator(ProgressPanel());
        }

        bool CheckVisualizationLicence()
        {
            // Pumps frames until the check completes, then returns the resulting licence state.
            var check = Licensing.CheckFeatureLicenseAsync(EFeatureType.Visualization);
            Assert.True(RunUntil(() => check.IsCompleted));
            return Licensing.IsValid;
        }

        /// <summary>
        /// A server without feature licensing on a machine it has not registered: the program lets
        /// Visualization run in that state (it works offline and asks for no feature licence).
        /// </summary>
        void ConnectUnregistered()
        {
            Connect();
            // A 204 with an empty body leaves the machine unregistered once the request finishes.
            Server.On("POST", "License/GetMachineLicenseFile", r => FakeWebService.Response.Text("", 204));
            Licensing.StartLicenseRequest();
            Assert.True(RunUntil(() => !Licensing.IsChecking));
        }

        LoadManagerResult Load(CADFile model)
        {
            // The returned task completes as frames are pumped. A faulted task fails the test with
            // its exception text.
            var load = BaseLoadManager.Instance.ManageAsync(model);
            Assert.True(RunUntil(() => load.IsCompleted));
            Assert.True(load.IsCompletedSuccessfully, load.Exception?.ToString());
            return load.GetAwaiter().GetResult();
        }

        [Fact]
        public void A_selected_model_is_downloaded_to_the_cache_and_built_from_its_glTF_parts()
        {
            ConnectUnregistered();
            var glb = PumpGlb();
            var model = ServeModel("Pump.glb", glb, new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc));
            LoadScene();

            Assert.True(CheckVisualizationLicence());
            var result = Load(model);

            Assert.False(result.IsError, result.Error);
            // No feature licence file is requested in this state, and the binary is fetched
            // exactly once and cached byte for byte.
            Assert.Empty(Sent("POST", "License/GetMachineLicenseFeatureFile"));
            Assert.Single(Sent("GET", $"binarymodels/{model.Id}"));
            Assert.Equal(glb, File.ReadAllBytes(Path.Combine(Managers.Get<FileCacheManager>().CachePath, model.Id.ToString())));
            var root = _container.GetChild(0);
            Assert.Same(root.gameObject, AssemblyManager.Instance.Root);
            var meshes = root.GetComponentsInChildren<MeshFilter>(true);
            Assert.Equal(2, meshes.Length);
            // Vertex counts 3 and 4 come from the housing triangle and the flange square.
            // TrianglesTotal is 1 + 2 = 3.
            Assert.Equal(new[] { 3, 4 }, meshes.Select(m => m.sharedMesh.vertexCount).OrderBy(n => n).ToArray());
            var names = root.GetComponentsInChildren<Transform>(true).Select(t => t.name).ToArray();
            Assert.Contains("Housing", names);
            Assert.Contains("Flange", names);
            Assert.Equal(3, XR.Metrics.TriangleCountManager.Instance.TrianglesTotal);
            Assert.True(BaseLoadManager.Instance.IsComplete);
        }

        [Theory]
        [InlineData(false, 1)]
        [InlineData(true, 2)]
        public void A_model_in_the_cache_is_fetched_again_only_when_the_server_has_a_newer_one(bool serverHasNewer, int downloads)
        {
            ConnectUnregistered();
            var model = ServeModel("Pump.glb", PumpGlb(), new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc));
            LoadScene();
            Assert.False(Load(model).IsError);

            // Same id and size, with the modified date either unchanged or five minutes later;
            // only the later date must trigger a second download. Either way, the cached file's
            // last-write time ends equal to the date given.
            var again = new CADFile { Id = model.Id, Name = model.Name, FileSize = model.FileSize, ModifiedDate = model.ModifiedDate.AddMinutes(serverHasNewer ? 5 : 0) };
            // Clears the first load's state before the second load runs.
            BaseLoadManager.Instance.Clear();
            var result = Load(again);

            Assert.False(result.IsError, result.Error);
            Assert.Equal(downloads, Sent("GET", $"binarymodels/{model.Id}").Length);
            Assert.Equal(again.ModifiedDate, File.GetLastWriteTimeUtc(Path.Combine(Managers.Get<FileCacheManager>().CachePath, model.Id.ToString())));
        }

        [Fact]
        public void A_file_that_is_not_a_model_is_reported_and_nothing_is_built()
        {
            ConnectUnregistered();
            // HTML bytes served under a .glb name. The load must fail with the read error and add
            // no child to the container.
            var model = ServeModel("Pump.glb", System.Text.Encoding.UTF8.GetBytes("<html>Maintenance</html>"), new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc));
            LoadScene();

            var result = Load(model);

            Assert.True(result.IsError);
            Assert.StartsWith("The model file could not be read", result.Error);
            Assert.Equal(0, _container.childCount);
        }

        [Fact]
        public void An_ungrouped_file_that_is_not_a_model_ends_the_load_with_its_reason()
        {
            ConnectUnregistered();
            LoadScene();
            // An HTML file written straight into DataPath. The ungrouped load must end complete,
            // with IsError set and the read error as its reason.
            File.WriteAllText(Path.Combine(DataPath, "Part.bin"), "<html>Maintenance</html>");

            var load = BaseLoadManager.Instance.ManageUngroupAsync(DataPath, "Part.bin");
            Assert.True(RunUntil(() => load.IsCompleted));
            var result = load.GetAwaiter().GetResult();

            Assert.True(result.IsError);
            Assert.StartsWith("The model file could not be read", result.Error);
            Assert.True(BaseLoadManager.Instance.IsComplete);
            Assert.True(BaseLoadManager.Instance.IsError);
        }

        [Fact]
        public void A_load_cancelled_while_it_waits_for_another_leaves_nothing_to_cancel()
        {
            ConnectUnregistered();
            var model = ServeModel("Pump.glb", PumpGlb(), new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc));
            var other = ServeModel("Fan.glb", PumpGlb(), new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc));
            LoadScene();

            var first = BaseLoadManager.Instance.ManageAsync(model);
            var waiting = BaseLoadManager.Instance.ManageAsync(other); // one load at a time: this one waits
            // Cancels with one load running and one queued. Both tasks must finish and nothing may
            // be left to cancel.
            BaseLoadManager.Instance.CancelLoad();
            Assert.True(RunUntil(() => first.IsCompleted && waiting.IsCompleted));

            Assert.False(BaseLoadManager.Instance.CanCancel);
        }

        [Fact]
        public void With_user_licensing_a_model_is_not_loaded_when_the_server_refuses_its_Visualization_licence()
        {
            // User licensing with the XR_Visualization feature, whose checkout the server refuses
            // with 202 and a reason text.
            Connect(UserBased, Feature("XR_Visualization"));
            Server.On("POST", "License/CheckoutUserLicenseFeatureFile", r => FakeWebService.Response.Text("All Visualization licences are in use.", 202));
            var model = ServeModel("Pump.glb", PumpGlb(), new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc));
            model.Folder = "Common";
            model.FolderId = CommonFolderId;
            ServeListing("crc-1", model);
            var menu = ModelSelectionMenu.Open(tiles: 2);
            Assert.True(RunUntil(() => menu.Shown.Length == 1));
            CADFile selected = null;
            // Captures the model that the menu raises on selection; the licence check that follows
            // fails with the server's text.
            menu.VM.ModelSelected += (file, experience, _, __) => selected = file;

            menu.VM.TileSelected(menu.Tiles[0].CADFile);

            Assert.Equal(model.Id, selected.Id);
            Assert.False(CheckVisualizationLicence());
            Assert.Equal("All Visualization licences are in use.", Licensing.Error);
            // The checkout names the feature in its form.
            var form = System.Web.HttpUtility.ParseQueryString(Sent("POST", "License/CheckoutUserLicenseFeatureFile").Single().Body);
            Assert.Equal("XR_Visualization", form["Feature"]);
            // Selecting the tile and failing the check made no binary request for the model.
            Assert.Empty(Sent("GET", $"binarymodels/{model.Id}"));
        }
    }
}
