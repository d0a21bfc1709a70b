using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using SharpGLTF.Schema2;
using UnityEngine;
using UnityEngine.Rendering;
using XR.Assembly;
using XR.CADLoad;
using XR.External;
using XR.ModelLoad;
using XR.UndoRedo;
using GltfMaterial = SharpGLTF.Schema2.Material;
using GltfMesh = SharpGLTF.Schema2.Mesh;
using NVector3 = System.Numerics.Vector3;
using NVector4 = System.Numerics.Vector4;
using UMaterial = UnityEngine.Material;

namespace XR.Tests.Tools
{
    /// <summary>
    /// A model loaded as the program loads one: the loader's objects, its node view models, its CAD assembly and
    /// the assembly manager that holds it.
    /// </summary>
    public sealed class LoadedModel
    {
        public Transform Container;
        public Transform Root;
        public CADFile File;
        public CADAssembly Assembly;
        public Dictionary<string, MeshNodeViewModel> Components;

        public MeshNodeViewModel Node(string instanceName) => Components[instanceName];
        public Transform Part(string name) => FindDeep(Root, name);

        static Transform FindDeep(Transform t, string name)
        {
            if (t.name == name) return t;
            foreach (Transform child in t)
            {
                var found = FindDeep(child, name);
                if (found != null) return found;
            }
            return null;
        }
    }

    /// <summary>
    /// The scene pieces the tools tests share: a small binary glTF model written with SharpGLTF, loaded through the
    /// program's ModelLoadFactory and joined the way BaseLoadManager and VRStart join a main model; and plain uGUI
    /// widgets for the serialized fields of a prefab that a test only draws with.
    /// </summary>
    public static class ToolsScene
    {
        /// <summary>
        /// Writes "Pump.glb": scene Pump with Body (a 1 m cube, "Steel"), Cover (1 x 0.2 x 1 box, 1 m up, "Paint")
        /// and Fixings, a group of two bolts (0.1 m cubes, "Steel"). Lengths are in metres, as glTF has them.
        /// </summary>
        public static string WritePumpGlb(string folder)
        {
            var model = ModelRoot.CreateModel();
            var scene = model.UseScene("Pump");

            var steel = Material(model, "Steel", new NVector4(0.6f, 0.6f, 0.6f, 1f), 1f, 0.2f);
            var paint = Material(model, "Paint", new NVector4(0.8f, 0.1f, 0.1f, 1f), 0f, 0.5f);

            var body = scene.CreateNode("Body");
            body.Mesh = Box(model, "BodyMesh", new NVector3(1f, 1f, 1f), steel);

            var cover = scene.CreateNode("Cover");
            cover.Mesh = Box(model, "CoverMesh", new NVector3(1f, 0.2f, 1f), paint);
            cover.LocalMatrix = System.Numerics.Matrix4x4.CreateTranslation(0f, 1f, 0f);

            var fixings = scene.CreateNode("Fixings");
            var boltMesh = Box(model, "BoltMesh", new NVector3(0.1f, 0.1f, 0.1f), steel);
            var bolt1 = fixings.CreateNode("Bolt1");
            bolt1.Mesh = boltMesh;
            bolt1.LocalMatrix = System.Numerics.Matrix4x4.CreateTranslation(0.4f, 0.55f, 0.4f);
            var bolt2 = fixings.CreateNode("Bolt2");
            bolt2.Mesh = boltMesh;
            bolt2.LocalMatrix = System.Numerics.Matrix4x4.CreateTranslation(-0.4f, 0.55f, 0.4f);

            string path = Path.Combine(folder, "Pump.glb");
            model.SaveGLB(path);
            return path;
        }

        static GltfMaterial Material(ModelRoot model, string name, NVector4 colour, float metallic, float roughness)
        {
            var material = model.CreateMaterial(name);
            material.InitializePBRMetallicRoughness();
            var baseColour = material.FindChannel("BaseColor").Value;
            baseColour.Color = colour;
            var metallicRoughness = material.FindChannel("MetallicRoughness").Value;
            metallicRoughness.SetFactor("MetallicFactor", metallic);
            metallicRoughness.SetFactor("RoughnessFactor", roughness);
            return material;
        }

        static GltfMesh Box(ModelRoot model, string name, NVector3 size, GltfMaterial material)
        {
            var h = size / 2f;
            var corners = new NVector3[8];
            for (int i = 0; i < 8; i++)
            {
                corners[i] = new NVector3((i & 1) == 0 ? -h.X : h.X, (i & 2) == 0 ? -h.Y : h.Y, (i & 4) == 0 ? -h.Z : h.Z);
            }
            // Two triangles a face, wound counter-clockwise seen from outside.
            var indices = new uint[]
            {
                0, 4, 6, 0, 6, 2,   // -X
                1, 3, 7, 1, 7, 5,   // +X
                0, 1, 5, 0, 5, 4,   // -Y
                2, 6, 7, 2, 7, 3,   // +Y
                0, 2, 3, 0, 3, 1,   // -Z
                4, 5, 7, 4, 7, 6,   // +Z
            };

            var positionBytes = new byte[corners.Length * 12];
            for (int i = 0; i < corners.Length; i++)
            {
                BitConverter.GetBytes(corners[i].X).CopyTo(positionBytes, i * 12);
                BitConverter.GetBytes(corners[i].Y).CopyTo(positionBytes, i * 12 + 4);
                BitConverter.GetBytes(corners[i].Z).CopyTo(positionBytes, i * 12 + 8);
            }
            var indexBytes = new byte[indices.Length * 4];
            for (int i = 0; i < indices.Length; i++)
            {
                BitConverter.GetBytes(indices[i]).CopyTo(indexBytes, i * 4);
            }

            var positions = model.CreateAccessor();
            positions.SetVertexData(model.UseBufferView(positionBytes, 0, null, 0, BufferMode.ARRAY_BUFFER), 0, corners.Length,
                new SharpGLTF.Memory.AttributeFormat(DimensionType.VEC3, EncodingType.FLOAT, false));
            var triangles = model.CreateAccessor();
            triangles.SetIndexData(model.UseBufferView(indexBytes, 0, null, 0, BufferMode.ELEMENT_ARRAY_BUFFER), 0, indices.Length,
                IndexEncodingType.UNSIGNED_INT);

            var mesh = model.CreateMesh(name);
            var primitive = mesh.CreatePrimitive();
            primitive.SetVertexAccessor("POSITION", positions);
            primitive.SetIndexAccessor(triangles);
            primitive.Material = material;
            return mesh;
        }

        /// <summary>
        /// Loads the file under the container as the program loads a main model: ModelLoadFactory with the
        /// templates LoadManager.Start hands it, then BaseLoadManager's joins (a MeshNodeViewModel on each node that
        /// has bounds and is no mesh, the CADAssembly, AssemblyManager.ManageAssembly, AssignMonoBehaviours), then
        /// what VRStart.LoadModel/MonitorModelLoad do (clear the previous model and undo history, set the base CAD
        /// file, move the objects to the CADModel layer). The scene needs an awake AssemblyDictionary.
        /// </summary>
        public static LoadedModel LoadModel(string glbPath, Transform container, float timeoutSeconds = 20)
        {
            // The scene's objects have started (a model is picked frames after the scene opens).
            FrameLoop.Step();
            // VRStart.LoadModel: the previous model and history go.
            AssemblyDictionary.Instance.Clear();
            AssemblyManager.Instance.Clear();
            UndoManager.Instance.Clear();

            if (ApplicationManager.Instance.MetaDataDisplay == null) MetaDataPanel();
            var file = new CADFile(Guid.NewGuid(), Path.GetFileName(glbPath), DateTime.UtcNow, new FileInfo(glbPath).Length, null);
            ApplicationManager.Instance.SetCurrentBaseCADFile(file);

            int hiddenLayer = LayerMask.NameToLayer("Hidden");
            var opaque = new UMaterial(Shader.Find("Universal Render Pipeline/Lit")) { name = "Opaque" };
            var transparent = new UMaterial(Shader.Find("Universal Render Pipeline/Lit")) { name = "Transparent" };
            ModelLoadFactory.Instance.Initialise(opaque, transparent, null, null, hiddenLayer, 1, false, ShadowCastingMode.On, true,
                LightProbeUsage.BlendProbes, ReflectionProbeUsage.Simple);

            var load = ModelLoadFactory.Instance.CreateModelFromFileAsync(container, glbPath, ApplicationManager.Instance.IsDoubleSided, false, false,
                CancellationToken.None, null);
            var limit = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            while (!load.IsCompleted)
            {
                if (DateTime.UtcNow > limit) throw new TimeoutException("the model did not load");
                FrameLoop.Step();
                Thread.Sleep(1);
            }
            var result = load.Result;
            if (!result.hasCompletedSuccessfully) throw new InvalidOperationException(result.errorMessage);

            file.UnitScale = result.unitScale;
            file.Diameter = result.modelDiameter;

            // BaseLoadManager.CreateMeshNodeVMs
            foreach (var obj in result.nodeBounds.AllBoundsObjects)
            {
                if (result.nodeBounds.TryGetBounds(obj, out var data) && !data.isLeaf)
                {
                    var meshVM = obj.AddComponent<MeshNodeViewModel>();
                    meshVM.RendererBounds = data.rendererBounds;
                    meshVM.MeshBounds = data.meshBounds;
                    meshVM.CentreR = data.centre;
                    meshVM.GlobalScale = Vector3.one * data.scale;
                }
            }
            var assembly = new CADAssembly(result.assemblyDefinition);
            AssemblyManager.Instance.ManageAssembly(container.gameObject, file);
            assembly.AssignMonoBehaviours(AssemblyManager.Instance.GetAllComponents(), AssemblyManager.Instance.CadFile);

            // VRStart.MonitorModelLoad: BaseLoadManager.SetModelLayers moves the hidden layer to the model layer.
            var layers = new GameObject("LoadManager");
            layers.SetActive(false);
            var loadManager = layers.AddComponent<LoadManager>();
            EngineTest.SetField(loadManager, "_hiddenLayer", hiddenLayer);
            EngineTest.SetField(loadManager, "_modelLayer", LayerMask.NameToLayer("CADModel"));
            loadManager.SetModelLayers(AssemblyManager.Instance.Root.transform);
            UnityEngine.Object.DestroyImmediate(layers);

            var components = new Dictionary<string, MeshNodeViewModel>();
            AssemblyManager.Instance.GetAllComponents(components);
            return new LoadedModel
            {
                Container = container,
                Root = AssemblyManager.Instance.Root.transform,
                File = file,
                Assembly = assembly,
                Components = components
            };
        }

        /// <summary>
        /// What the start-up scene leaves running for the tools that talk to the web service: the licensing manager,
        /// the web client pointed at the service (WebClientManager.Create, as a new connection does), and the file
        /// cache that StartUpManager registers, using a server cache of its own as it does once connected.
        /// </summary>
        public static FileCacheManager Services(FakeWebService service)
        {
            new GameObject("LicensingManager").AddComponent<XR.General.LicensingManager>();
            FrameLoop.Step();
            WebClientManager.Create(service.BaseUrl);
            var cache = new TutorialSupportedCacheManager(ApplicationManager.XR_COMMON_FOLDER_PATH);
            XR.General.Managers.Add<FileCacheManager>(cache);
            cache.ChangeServerCache(Guid.NewGuid(), "fake-service");
            return cache;
        }

        /// <summary>A zip of the given entries, as the service holds an experience package.</summary>
        public static byte[] Zip(params (string name, string text)[] entries)
        {
            using var stream = new MemoryStream();
            using (var zip = new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Create, true))
            {
                foreach (var (name, text) in entries)
                {
                    using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                    writer.Write(text);
                }
            }
            return stream.ToArray();
        }

        /// <summary>
        /// The VRStart of the start scene, woken but not started: its Awake hooks the pointer's select and gaze and the
        /// metadata request into ApplicationManager as the program does, while its Start, which opens the model
        /// selection and would clear a loaded model, is not run (the component stays disabled).
        /// </summary>
        public static VRStart VRStart(Transform modelContainer, ControllerOverlayViewModel overlay, XR.Visibility.HideShowManager hideShow = null,
            XR.MetaData.MetaDataManager metaData = null)
        {
            var go = new GameObject("VRStart");
            go.SetActive(false);
            var start = go.AddComponent<VRStart>();
            start.enabled = false;
            EngineTest.SetField(start, "modelContainer", modelContainer);
            EngineTest.SetField(start, "overlayVM", overlay);
            EngineTest.SetField(start, "_hideShowManager", hideShow);
            EngineTest.SetField(start, "dataPanelManager", metaData);
            go.SetActive(true);
            return start;
        }

        /// <summary>
        /// The CoreUI scene's metadata panel with its row prefabs and its filtering panel, registered as
        /// CoreUISceneManager registers it (ApplicationManager.SetMetaDataPanel). It is left asleep and not
        /// initialised: waking it needs the interaction menu (a test with the player rig wakes it).
        /// </summary>
        public static XR.MetaData.MetaDataPanelViewModel MetaDataPanel()
        {
            var panelObject = new GameObject("MetaDataPanel");
            panelObject.SetActive(false);
            var panel = panelObject.AddComponent<XR.MetaData.MetaDataPanelViewModel>();
            var filteringObject = new GameObject("MetaDataFilteringPanel");
            filteringObject.SetActive(false);
            filteringObject.transform.SetParent(panelObject.transform, false);
            var filtering = filteringObject.AddComponent<XR.MetaData.MetaDataFilteringPanel>();
            EngineTest.SetField(filtering, "_rowCategoryPrefab", Prefab<XR.MetaData.FilteringRowCategory>("FilteringCategoryRow"));
            EngineTest.SetField(filtering, "_rowDataPrefab", Prefab<XR.MetaData.FilteringRowData>("FilteringDataRow"));
            Widgets(filtering);
            EngineTest.SetField(panel, "_metaDataFilteringPanel", filtering);
            EngineTest.SetField(panel, "_categoryPrefab", Prefab<XR.MetaData.CategoryPanelViewModel>("CategoryRow"));
            EngineTest.SetField(panel, "_itemPrefab", Prefab<XR.MetaData.ItemPanelViewModel>("ItemRow"));
            Widgets(panel);
            ApplicationManager.Instance.SetMetaDataPanel(panel);
            return panel;
        }

        static GameObject _prefabs;

        /// <summary>
        /// The root object of a prefab: active itself, as a prefab asset is, so its copies wake where they are put, but
        /// kept under an inactive holder, so the prefab itself never wakes.
        /// </summary>
        public static GameObject PrefabObject(string name)
        {
            if (_prefabs == null)
            {
                _prefabs = new GameObject("Prefabs");
                _prefabs.SetActive(false);
            }
            var go = new GameObject(name);
            go.transform.SetParent(_prefabs.transform, false);
            return go;
        }

        /// <summary>A prefab with the component and its widgets.</summary>
        public static T Prefab<T>(string name) where T : Component => Add<T>(PrefabObject(name));

        /// <summary>
        /// Fills each empty serialized field of an engine, uGUI or TextMeshPro type (GameObject, a component, a
        /// Material), or of one of the project's own plain widgets (XR.UI, Solrelia.UI, Solrelia.Panels: toggles,
        /// scrollers, input fields, title bars; no managers), with a fresh object under the component, as a prefab's own widgets would be. The
        /// project's widgets get theirs in turn. Other project types are left for the test to wire.
        /// </summary>
        public static void Widgets(Component component) => Widgets(component, 3);

        static void Widgets(Component component, int depth)
        {
            for (var t = component.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    var current = f.GetValue(component);
                    if (current != null && !(current is UnityEngine.Object o && o == null)) continue;
                    if (f.FieldType.IsArray && current == null)
                    {
                        f.SetValue(component, Array.CreateInstance(f.FieldType.GetElementType(), 0));
                        continue;
                    }
                    if (f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(List<>) && current == null)
                    {
                        f.SetValue(component, Activator.CreateInstance(f.FieldType));
                        continue;
                    }
                    var type = Concrete(f.FieldType);
                    if (type == null) continue;
                    object value = null;
                    if (type == typeof(GameObject))
                    {
                        value = Child(component, f.Name);
                    }
                    else if (type == typeof(Transform))
                    {
                        value = Child(component, f.Name).transform;
                    }
                    else if (typeof(Component).IsAssignableFrom(type))
                    {
                        if (!IsEngineType(type) && depth == 0) continue;
                        var made = Child(component, f.Name).AddComponent(type);
                        if (!IsEngineType(type)) Widgets(made, depth - 1);
                        value = made;
                    }
                    else if (type == typeof(UMaterial))
                    {
                        value = new UMaterial(Shader.Find("Universal Render Pipeline/Lit")) { name = f.Name };
                    }
                    if (value != null) f.SetValue(component, value);
                }
            }
        }

        /// <summary>Adds a component to the (inactive) object and gives it its widgets.</summary>
        public static T Add<T>(GameObject go) where T : Component
        {
            var component = go.AddComponent<T>();
            Widgets(component);
            return component;
        }

        static GameObject Child(Component parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        static bool IsEngineType(Type type) => type.Assembly == typeof(GameObject).Assembly
            || type.Assembly == typeof(UnityEngine.UI.Image).Assembly || type.Assembly == typeof(TMPro.TMP_Text).Assembly;

        static bool IsProjectWidget(Type type) => type.Assembly == typeof(ApplicationManager).Assembly && type.Namespace != null
            && (type.Namespace == "XR.UI" || type.Namespace == "Solrelia.UI" || type.Namespace == "Solrelia.Panels")
            && typeof(MonoBehaviour).IsAssignableFrom(type)
            && type.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) == null
            && type.GetField("Instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) == null;

        /// <summary>The type to make for a field: itself, or for an abstract one a plain concrete kind.</summary>
        static Type Concrete(Type type)
        {
            if (type == typeof(TMPro.TMP_Text)) return typeof(TMPro.TextMeshProUGUI);
            if (type == typeof(Renderer)) return typeof(MeshRenderer);
            if (type == typeof(Collider)) return typeof(BoxCollider);
            if (type == typeof(UnityEngine.UI.Graphic) || type == typeof(UnityEngine.UI.MaskableGraphic)) return typeof(UnityEngine.UI.Image);
            if (type == typeof(UnityEngine.UI.Selectable)) return typeof(UnityEngine.UI.Button);
            if (type == typeof(GameObject) || type == typeof(UMaterial)) return type;
            if (IsEngineType(type)) return type.IsAbstract ? null : type;
            if (!IsProjectWidget(type)) return null;
            if (!type.IsAbstract) return type;
            foreach (var candidate in type.Assembly.GetTypes())
            {
                if (!candidate.IsAbstract && type.IsAssignableFrom(candidate) && candidate.Namespace == type.Namespace) return candidate;
            }
            return null;
        }

        /// <summary>The parts of a multipart/form-data request the program sent: each form field's name and content.</summary>
        public static Dictionary<string, byte[]> FormParts(FakeWebService.Request request)
        {
            var parts = new Dictionary<string, byte[]>();
            string contentType = request.Headers["Content-Type"];
            string boundary = "--" + contentType.Substring(contentType.IndexOf("boundary=", StringComparison.Ordinal) + 9).Trim('"');
            byte[] body = request.BodyBytes;
            var latin = System.Text.Encoding.GetEncoding("ISO-8859-1");
            string text = latin.GetString(body);
            int at = text.IndexOf(boundary, StringComparison.Ordinal);
            while (at >= 0)
            {
                int start = at + boundary.Length;
                if (text.Length >= start + 2 && text.Substring(start, 2) == "--") break;
                int headersEnd = text.IndexOf("\r\n\r\n", start, StringComparison.Ordinal);
                int next = text.IndexOf(boundary, headersEnd, StringComparison.Ordinal);
                string headers = text.Substring(start, headersEnd - start);
                var name = System.Text.RegularExpressions.Regex.Match(headers, "name=\"?([^\";\r\n]+)\"?").Groups[1].Value;
                int contentStart = headersEnd + 4;
                int contentEnd = next - 2; // the CRLF before the boundary
                var content = new byte[contentEnd - contentStart];
                Array.Copy(body, contentStart, content, 0, content.Length);
                parts[name] = content;
                at = next;
            }
            return parts;
        }
    }
}
