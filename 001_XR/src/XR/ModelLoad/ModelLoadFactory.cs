/*
 * Turns a model file into a tree of GameObjects under a container and returns the structure,
 * bounds and triangle counts of what it built. CreateModelFromFileAsync checks its inputs, reads
 * the file on a worker thread under a semaphore that limits concurrent reads, then hands the data
 * to a ModelBuild. The ModelBuild creates the nodes, meshes, materials and bounds on the calling
 * thread. Initialise supplies the template materials, layer and renderer settings; without it,
 * renderer settings keep their defaults, one read runs at a time and materials come from the
 * fallback shader. Meshes and materials of every load gather in one list until Clear destroys
 * them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;

namespace XR.ModelLoad
{
    /// <summary>
    /// Loads model files (binary glTF) into the scene: the file is read off the main thread, then
    /// the objects are built under the given container on the calling (main) thread. Each node of
    /// the file becomes a node object and each mesh part a "MESH_" object below it holding a
    /// MeshFilter, MeshRenderer and MeshCollider; a node that has both a mesh and child nodes gets
    /// its mesh in a child node of its own, so a node holds either nodes or meshes. Meshes and
    /// materials made here are kept until Clear.
    /// </summary>
    public class ModelLoadFactory
    {
        /// <summary>
        /// Mesh objects' names start with this prefix; UniqueName strips it from node names, so
        /// only mesh objects carry it.
        /// </summary>
        public const string MESH_OBJECT_PREFIX = "MESH_";
        private const string FALLBACK_SHADER_NAME = "Universal Render Pipeline/Lit";
        /// <summary>
        /// The root's scale, which the diameter is also multiplied by; at 1 the file's metres
        /// become Unity units unchanged.
        /// </summary>
        private const float UNIT_SCALE = 1f; // glTF lengths are in metres

        /// <summary>
        /// One shared instance; the private constructor keeps it the only one.
        /// </summary>
        public static ModelLoadFactory Instance { get; } = new ModelLoadFactory();

        /// <summary>
        /// Every Mesh and Material made by any load, shared by the renderers and colliders built
        /// from them, kept until Clear.
        /// </summary>
        private readonly List<UnityEngine.Object> _createdAssets = new List<UnityEngine.Object>();

        private Material _opaqueMaterial;
        private Material _transparentMaterial;
        private Material _pointCloudMaterial;
        private Action<bool> _pointCloudListener;
        private int _hiddenLayer;
        /// <summary>
        /// One read at a time until Initialise replaces this with its own limit.
        /// </summary>
        private SemaphoreSlim _readLimit = new SemaphoreSlim(1, 1);
        private ShadowCastingMode _shadowCastingMode = ShadowCastingMode.On;
        private bool _receiveShadows = true;
        private LightProbeUsage _lightProbeUsage = LightProbeUsage.BlendProbes;
        private ReflectionProbeUsage _reflectionProbeUsage = ReflectionProbeUsage.Simple;

        public bool IsInitialised { get; private set; }

        private ModelLoadFactory() { }

        /// <summary>
        /// Sets the template materials and renderer settings used for every load, the layer new
        /// objects start on, the listener told whether a loaded model holds point clouds, and how
        /// many files may be read at once. Transparent parts always use the transparent template
        /// (order-independent transparency is not offered, so useOitTransparency changes nothing).
        /// </summary>
        public void Initialise(Material opaqueMaterial, Material transparentMaterial, Material pointCloudMaterial, Action<bool> pointCloudListener,
            int hiddenLayer, int taskLimit, bool useOitTransparency, ShadowCastingMode shadowCastingMode, bool bReceiveShadows,
            LightProbeUsage lightProbeUsage, ReflectionProbeUsage reflectionProbeUsage)
        {
            _opaqueMaterial = opaqueMaterial;
            _transparentMaterial = transparentMaterial;
            _pointCloudMaterial = pointCloudMaterial;
            _pointCloudListener = pointCloudListener;
            _hiddenLayer = hiddenLayer;
            // A limit of zero or less becomes 1, e.g. taskLimit 0 allows one read at a time.
            int limit = Math.Max(1, taskLimit);
            _readLimit = new SemaphoreSlim(limit, limit);
            _shadowCastingMode = shadowCastingMode;
            _receiveShadows = bReceiveShadows;
            _lightProbeUsage = lightProbeUsage;
            _reflectionProbeUsage = reflectionProbeUsage;
            IsInitialised = true;
        }

        /// <summary>
        /// Destroys the meshes and materials made by earlier loads.
        /// </summary>
        public void Clear()
        {
            // Renderers and colliders built by earlier loads share these assets and lose their
            // meshes and materials; the GameObjects themselves are not destroyed here. Destroy
            // must be called on the main thread.
            foreach (var asset in _createdAssets)
            {
                // Unity objects already destroyed elsewhere compare equal to null and are skipped.
                if (asset != null)
                {
                    UnityEngine.Object.Destroy(asset);
                }
            }

            _createdAssets.Clear();
        }

        /// <summary>
        /// Loads the file under the container. A file that cannot be read, a cancelled load or a
        /// model with nothing in it give a result whose hasCompletedSuccessfully is false, with the
        /// reason in errorMessage; nothing is left under the container then. Visibility models are
        /// a relic: isVisibilityModel changes nothing.
        /// </summary>
        public async Task<ModelLoadResult> CreateModelFromFileAsync(Transform container, string file, bool forceDoubleSided, bool isVisibilityModel,
            bool ignoreSpecular, CancellationToken cancelToken, EventHandler<LoadProgressEventArgs> progressHandler)
        {
            // Progress can arrive from the worker thread while the file is read and from the
            // calling thread while objects are built; without a handler nothing is reported.
            void Report(LoadStage stage, double progress) => progressHandler?.Invoke(this, new LoadProgressEventArgs(stage, progress));

            if (container == null)
            {
                return ModelLoadResult.Failed("No container was given for the model.");
            }

            if (string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                return ModelLoadResult.Failed("The model file was not found.");
            }

            ModelData data;
            try
            {
                // Waiting for a read slot can be cancelled too, which throws before a slot is
                // taken, so the finally below releases only a slot that was taken.
                await _readLimit.WaitAsync(cancelToken);
                try
                {
                    // The reader touches no Unity objects, so it can run on the thread pool;
                    // Unity's synchronisation context resumes this method on the calling thread
                    // after the await.
                    data = await Task.Run(() => GlbModelReader.Read(file, cancelToken, Report), cancelToken);
                }
                finally
                {
                    _readLimit.Release();
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation during the wait or the read ends here, before anything is created
                // under the container.
                return ModelLoadResult.Failed("Cancelled");
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[ModelLoad] {file}: {e.GetType().Name}: {e.Message}");
                return ModelLoadResult.Failed($"The model file could not be read: {e.Message}");
            }

            // The token can be cancelled after the read completes but before the build starts;
            // nothing has been created yet, so the container stays untouched.
            if (cancelToken.IsCancellationRequested)
            {
                return ModelLoadResult.Failed("Cancelled");
            }

            // No parts means the file had no meshes or every primitive lacked positions.
            if (data.Meshes.Count == 0)
            {
                return ModelLoadResult.Failed("The model is empty");
            }

            var build = new ModelBuild(this, data, forceDoubleSided, ignoreSpecular);
            var result = build.Create(container, Report);
            // The listener hears, after the build, whether this model holds point parts.
            _pointCloudListener?.Invoke(data.HasPoints);
            return result;
        }

        /// <summary>
        /// The objects, meshes and materials of one load, made on the main thread.
        /// </summary>
        private sealed class ModelBuild
        {
            private readonly ModelLoadFactory _factory;
            private readonly ModelData _data;
            private readonly bool _forceDoubleSided;
            private readonly bool _ignoreSpecular;
            /// <summary>
            /// Unity meshes and materials are made on first use at the same indices as data.Meshes
            /// and data.Materials; a null entry has not been made yet.
            /// </summary>
            private readonly Mesh[] _meshes;
            private readonly Material[] _materials;
            private Material _defaultMaterial;
            private Material _pointMaterial;
            /// <summary>
            /// Names taken in this one model, so names are unique per load, not across loads.
            /// </summary>
            private readonly HashSet<string> _usedNames = new HashSet<string>();
            private readonly NodeBounds _nodeBounds = new NodeBounds();
            private AssemblyDefinition _assembly;
            /// <summary>
            /// Triangles summed over every mesh object placed, so a file mesh placed by three nodes
            /// counts three times.
            /// </summary>
            private int _trianglesInstanced;
            private int _nodesBuilt;
            /// <summary>
            /// The number of file nodes, used as the denominator of build progress.
            /// </summary>
            private int _nodeCount;

            public ModelBuild(ModelLoadFactory factory, ModelData data, bool forceDoubleSided, bool ignoreSpecular)
            {
                _factory = factory;
                _data = data;
                _forceDoubleSided = forceDoubleSided;
                _ignoreSpecular = ignoreSpecular;
                _meshes = new Mesh[data.Meshes.Count];
                _materials = new Material[data.Materials.Count];
            }

            public ModelLoadResult Create(Transform container, Action<LoadStage, double> report)
            {
                report(LoadStage.Building, 0);
                // The Max keeps the progress division from dividing by zero when the scene has no
                // nodes.
                _nodeCount = Math.Max(1, CountNodes(_data.RootNodes));

                // The root object is named after the scene and scaled by UNIT_SCALE; the file's
                // top-level nodes are built below it.
                var root = CreateObject(UniqueName(_data.RootName), container);
                root.transform.localScale = Vector3.one * UNIT_SCALE;
                _assembly = new AssemblyDefinition(root.name);

                var childNames = new List<string>();
                foreach (var node in _data.RootNodes)
                {
                    childNames.Add(BuildNode(node, root.transform, report).name);
                }
                // The root is added last because its child list needs the unique names its
                // children got while being built.
                _assembly.AddNode(root.name, root.name, childNames.ToArray());

                // Bounds are worked out once the whole tree exists, as they are read from the
                // finished MeshFilters; the root's bounds are in its space before its own scale.
                Bounds rootBounds = AddBounds(root.transform, UNIT_SCALE);

                // Each file mesh part counts once, however many nodes place it: a 100-triangle
                // part placed twice gives trianglesDefined 100 and trianglesInstanced 200.
                int trianglesDefined = 0;
                foreach (var mesh in _data.Meshes)
                {
                    trianglesDefined += mesh.TriangleCount;
                }

                report(LoadStage.Building, 100);

                // modelDiameter is the diagonal of the root's bounds times UNIT_SCALE, e.g. bounds
                // of 3 × 4 × 0 give 5.
                return new ModelLoadResult
                {
                    hasCompletedSuccessfully = true,
                    modelRoot = root.transform,
                    unitScale = UNIT_SCALE,
                    modelDiameter = rootBounds.size.magnitude * UNIT_SCALE,
                    nodeBounds = _nodeBounds,
                    assemblyDefinition = _assembly,
                    trianglesDefined = trianglesDefined,
                    trianglesInstanced = _trianglesInstanced
                };
            }

            private GameObject BuildNode(ModelNodeData node, Transform parent, Action<LoadStage, double> report)
            {
                // The node's name is taken before its children are built, so a parent keeps the
                // plain name and a child of the same name becomes e.g. "Bolt (2)".
                var nodeObject = CreateObject(UniqueName(node.Name), parent);
                nodeObject.transform.localPosition = node.Position;
                nodeObject.transform.localRotation = node.Rotation;
                nodeObject.transform.localScale = node.Scale;

                var childNames = new List<string>();
                // Children are built depth first, and each adds its own entry to the structure
                // before its parent's entry is added.
                foreach (var child in node.Children)
                {
                    childNames.Add(BuildNode(child, nodeObject.transform, report).name);
                }

                if (node.MeshParts.Count > 0)
                {
                    // A node with both meshes and child nodes gets an extra "<name> Mesh" node for
                    // its mesh objects, listed after its child nodes; a node without children
                    // holds its mesh objects directly.
                    if (node.Children.Count > 0)
                    {
                        // Child nodes come first, so node indices match the product structure.
                        var meshNode = CreateObject(UniqueName(nodeObject.name + " Mesh"), nodeObject.transform);
                        AddMeshObjects(node, meshNode.transform);
                        // The mesh node has no children in the structure, as mesh objects are kept
                        // out of it.
                        _assembly.AddNode(meshNode.name, meshNode.name, new string[0]);
                        childNames.Add(meshNode.name);
                    }
                    else
                    {
                        AddMeshObjects(node, nodeObject.transform);
                    }
                }

                // Mesh objects never enter childNames, so the structure lists nodes only.
                _assembly.AddNode(nodeObject.name, nodeObject.name, childNames.ToArray());

                _nodesBuilt++;
                // Progress counts file nodes, e.g. 5 of 20 built gives 25; the extra mesh nodes
                // are not counted.
                report(LoadStage.Building, 100.0 * _nodesBuilt / _nodeCount);
                return nodeObject;
            }

            private void AddMeshObjects(ModelNodeData node, Transform parent)
            {
                for (int i = 0; i < node.MeshParts.Count; i++)
                {
                    int meshIndex = node.MeshParts[i];
                    ModelMeshData meshData = _data.Meshes[meshIndex];
                    // The parent's name follows the prefix, with an index when there are several
                    // parts: a node named Wheel with two parts gives MESH_Wheel_0 and
                    // MESH_Wheel_1. These names do not pass through UniqueName.
                    string name = MESH_OBJECT_PREFIX + parent.name + (node.MeshParts.Count > 1 ? "_" + i : string.Empty);

                    var meshObject = CreateObject(name, parent);
                    // Nodes that place the same file mesh share one Mesh.
                    Mesh mesh = GetMesh(meshIndex);
                    meshObject.AddComponent<MeshFilter>().sharedMesh = mesh;

                    var renderer = meshObject.AddComponent<MeshRenderer>();
                    renderer.sharedMaterial = GetMaterial(meshData);
                    renderer.shadowCastingMode = _factory._shadowCastingMode;
                    renderer.receiveShadows = _factory._receiveShadows;
                    renderer.lightProbeUsage = _factory._lightProbeUsage;
                    renderer.reflectionProbeUsage = _factory._reflectionProbeUsage;

                    // Only triangle parts get a MeshCollider; point and line parts are drawn but
                    // not collided with.
                    if (meshData.Topology == MeshTopology.Triangles)
                    {
                        meshObject.AddComponent<MeshCollider>().sharedMesh = mesh;
                    }

                    _trianglesInstanced += meshData.TriangleCount;
                }
            }

            /// <summary>
            /// Works out the bounds of the object and everything below it in its local space, records
            /// them, and returns them.
            /// </summary>
            private Bounds AddBounds(Transform nodeTransform, float scale)
            {
                // found lets the first child's bounds replace the zero bounds at the origin, so a
                // model away from the origin is not stretched to include it.
                bool found = false;
                var bounds = new Bounds(Vector3.zero, Vector3.zero);

                foreach (Transform child in nodeTransform)
                {
                    Bounds childBounds;
                    var filter = child.GetComponent<MeshFilter>();
                    if (filter != null)
                    {
                        // A mesh object's entry is its mesh bounds in its own space, recorded with
                        // the scale of the node above it.
                        childBounds = filter.sharedMesh.bounds;
                        _nodeBounds.Add(child.gameObject, MakeData(true, childBounds, scale));
                    }
                    else
                    {
                        // Only the X scale is carried down, as the recorded scale is a single
                        // uniform value.
                        float childScale = scale * child.localScale.x;
                        childBounds = AddBounds(child, childScale);
                        // A childless node with empty bounds adds nothing to its parent; a node
                        // with children but empty bounds still adds a point at its position.
                        if (childBounds.size == Vector3.zero && child.childCount == 0)
                        {
                            continue;
                        }
                    }

                    // The child's bounds are moved into this node's space through the child's
                    // local position, rotation and scale.
                    Bounds inNodeSpace = TransformBounds(childBounds, Matrix4x4.TRS(child.localPosition, child.localRotation, child.localScale));
                    if (!found)
                    {
                        bounds = inNodeSpace;
                        found = true;
                    }
                    else
                    {
                        bounds.Encapsulate(inNodeSpace);
                    }
                }

                // Every node gets an entry, an empty one included, which has zero bounds at its
                // origin.
                _nodeBounds.Add(nodeTransform.gameObject, MakeData(false, bounds, scale));
                return bounds;
            }

            private static NodeBoundsData MakeData(bool isLeaf, Bounds bounds, float scale)
            {
                return new NodeBoundsData
                {
                    isLeaf = isLeaf,
                    meshBounds = bounds,
                    rendererBounds = bounds,
                    centre = bounds.center,
                    scale = scale
                };
            }

            private static Bounds TransformBounds(Bounds bounds, Matrix4x4 matrix)
            {
                // The result starts as a point at the moved centre and grows to hold all eight
                // moved corners, giving an axis-aligned box around the turned box.
                var result = new Bounds(matrix.MultiplyPoint3x4(bounds.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i pick the sign on X, Y and Z: i = 5 (binary 101) gives
                    // the corner at +X, -Y, +Z.
                    var corner = bounds.center + Vector3.Scale(bounds.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    result.Encapsulate(matrix.MultiplyPoint3x4(corner));
                }

                return result;
            }

            private Mesh GetMesh(int meshIndex)
            {
                if (_meshes[meshIndex] != null)
                {
                    return _meshes[meshIndex];
                }

                ModelMeshData data = _data.Meshes[meshIndex];
                var mesh = new Mesh { name = data.Name };
                // Parts of more than 65535 vertices, e.g. 70000, use 32-bit indices; the format is
                // set before the vertices so Unity accepts that many.
                mesh.indexFormat = data.Vertices.Length > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16;
                mesh.vertices = data.Vertices;
                // UVs and colours are set only with one entry per vertex, as Unity takes no other
                // length; an absent attribute, an empty array, is skipped this way.
                if (data.UV.Length == data.Vertices.Length)
                {
                    mesh.uv = data.UV;
                }
                if (data.Colours.Length == data.Vertices.Length)
                {
                    mesh.colors = data.Colours;
                }
                // The indices go in before normals are worked out, since RecalculateNormals uses
                // the triangles; points and lines without normals stay without them.
                mesh.SetIndices(data.Indices, data.Topology, 0);
                if (data.Normals.Length == data.Vertices.Length)
                {
                    mesh.normals = data.Normals;
                }
                else if (data.Topology == MeshTopology.Triangles)
                {
                    mesh.RecalculateNormals();
                }
                // AddBounds later reads these bounds from the shared mesh.
                mesh.RecalculateBounds();

                _meshes[meshIndex] = mesh;
                // Made once per file mesh part and recorded for Clear.
                _factory._createdAssets.Add(mesh);
                return mesh;
            }

            private Material GetMaterial(ModelMeshData meshData)
            {
                // Every point part of a load shares one material from the point-cloud template, or
                // from the opaque one when none was given; the file's material values are not
                // applied to it.
                if (meshData.Topology == MeshTopology.Points)
                {
                    if (_pointMaterial == null)
                    {
                        _pointMaterial = NewMaterial(_factory._pointCloudMaterial ?? _factory._opaqueMaterial, "Point Cloud");
                    }

                    return _pointMaterial;
                }

                // A part with no file material, or an index past the list, shares one default
                // material: white, not metallic, smoothness 0.5.
                if (meshData.MaterialIndex < 0 || meshData.MaterialIndex >= _materials.Length)
                {
                    if (_defaultMaterial == null)
                    {
                        _defaultMaterial = NewMaterial(_factory._opaqueMaterial, "Default");
                        SetCommonProperties(_defaultMaterial, new ModelMaterialData { Name = "Default", Metallic = 0f, Smoothness = 0.5f });
                    }

                    return _defaultMaterial;
                }

                // One material per file material, made on first use, so file materials that no
                // part uses are never made.
                if (_materials[meshData.MaterialIndex] == null)
                {
                    ModelMaterialData data = _data.Materials[meshData.MaterialIndex];
                    // Transparent file materials use the transparent template, or the opaque one
                    // when none was given.
                    var material = NewMaterial(data.Transparent ? _factory._transparentMaterial ?? _factory._opaqueMaterial : _factory._opaqueMaterial, data.Name);
                    SetCommonProperties(material, data);
                    _materials[meshData.MaterialIndex] = material;
                }

                return _materials[meshData.MaterialIndex];
            }

            private void SetCommonProperties(Material material, ModelMaterialData data)
            {
                material.color = data.BaseColour;
                // The colour is written both as the main colour and as _BaseColor, the name URP's
                // shaders use.
                material.SetColor("_BaseColor", data.BaseColour);
                material.SetFloat("_Metallic", data.Metallic);
                material.SetFloat("_Smoothness", data.Smoothness);
                // _Cull 0 draws both faces, 2 the front faces only.
                material.SetFloat("_Cull", _forceDoubleSided || data.DoubleSided ? 0f : 2f);

                if (_ignoreSpecular)
                {
                    // Specular highlights are turned off through both the float and the keyword.
                    material.SetFloat("_SpecularHighlights", 0f);
                    material.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
                }
            }

            private Material NewMaterial(Material template, string name)
            {
                // Without a template, the material is built on the fallback shader found by name.
                var material = template != null ? new Material(template) : new Material(Shader.Find(FALLBACK_SHADER_NAME));
                material.name = name;
                _factory._createdAssets.Add(material);
                return material;
            }

            private GameObject CreateObject(string name, Transform parent)
            {
                var gameObject = new GameObject(name);
                // Every new object starts on the layer given to Initialise, 0 until then.
                gameObject.layer = _factory._hiddenLayer;
                // With false the object is not kept at its world position, so the local transform
                // set afterwards is relative to the parent.
                gameObject.transform.SetParent(parent, false);
                return gameObject;
            }

            /// <summary>
            /// Node names key the product structure, so they are made unique within the model; ':'
            /// separates names in instance paths and is replaced.
            /// </summary>
            private string UniqueName(string name)
            {
                // Blank names become Node; others are trimmed and ':' becomes '_', e.g. " Part:A "
                // gives Part_A.
                string baseName = string.IsNullOrWhiteSpace(name) ? "Node" : name.Trim().Replace(':', '_');
                // A leading MESH_ is removed so that no node name looks like a mesh object's:
                // MESH_Bolt becomes Bolt, and MESH_ alone becomes Node below.
                if (baseName.StartsWith(MESH_OBJECT_PREFIX))
                {
                    baseName = baseName.Substring(MESH_OBJECT_PREFIX.Length);
                }
                if (baseName.Length == 0)
                {
                    baseName = "Node";
                }

                string unique = baseName;
                // Add fails on a taken name, so suffixes are tried from 2 upward: a third Bolt
                // becomes "Bolt (3)", and each suffixed name is taken once chosen.
                for (int n = 2; !_usedNames.Add(unique); n++)
                {
                    unique = baseName + " (" + n + ")";
                }

                return unique;
            }

            private static int CountNodes(List<ModelNodeData> nodes)
            {
                // Counts the file's nodes at every depth; mesh nodes added during the build are
                // not included.
                int count = nodes.Count;
                foreach (var node in nodes)
                {
                    count += CountNodes(node.Children);
                }

                return count;
            }
        }
    }
}
