/*
 * Turns a .glb file into plain lists of nodes, mesh parts and materials that the loader later
 * builds into Unity objects. Read opens the file with SharpGLTF and reads every material. It then
 * reads every file mesh once into one shared list of parts, and last walks the scene's node tree,
 * where each node refers to its mesh's parts by index into that list. Positions, normals,
 * rotations, UVs and triangle windings are converted to Unity conventions while reading, so later
 * code uses the data as it stands. Progress goes out through the callback, and the cancellation
 * token is checked between meshes and at each node.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SharpGLTF.Schema2;
using UnityEngine;
using Gltf = SharpGLTF.Schema2;
using NumericsMatrix4x4 = System.Numerics.Matrix4x4;
using NumericsQuaternion = System.Numerics.Quaternion;
using NumericsVector3 = System.Numerics.Vector3;

namespace XR.ModelLoad
{
    /// <summary>
    /// One node of the model as read from the file, already in Unity's left-handed axes.
    /// </summary>
    internal sealed class ModelNodeData
    {
        /// <summary>
        /// The file's node name as given, which may be null or blank; the factory makes it usable
        /// and unique.
        /// </summary>
        public string Name;
        /// <summary>
        /// These defaults stand for rotation and scale when the node's matrix cannot be split into
        /// scale, rotation and translation; then only Position is set.
        /// </summary>
        public Vector3 Position = Vector3.zero;
        public Quaternion Rotation = Quaternion.identity;
        public Vector3 Scale = Vector3.one;
        /// <summary>Indices into ModelData.Meshes of the mesh parts drawn at this node.</summary>
        public readonly List<int> MeshParts = new List<int>();
        public readonly List<ModelNodeData> Children = new List<ModelNodeData>();
    }

    /// <summary>
    /// One drawable part of a file mesh (a glTF primitive): its vertex and index data.
    /// </summary>
    internal sealed class ModelMeshData
    {
        public string Name;
        public Vector3[] Vertices;
        /// <summary>
        /// Normals, UV and Colours are empty arrays when the primitive lacks that attribute;
        /// otherwise they hold as many entries as the file's accessor.
        /// </summary>
        public Vector3[] Normals;
        public Vector2[] UV;
        public Color[] Colours;
        /// <summary>
        /// Three indices per triangle, two per line segment or one per point, each checked to lie
        /// within Vertices.
        /// </summary>
        public int[] Indices;
        public MeshTopology Topology;
        /// <summary>
        /// The file material's logical index, which is also its index in ModelData.Materials; -1
        /// means the primitive has none.
        /// </summary>
        public int MaterialIndex = -1;
        /// <summary>
        /// Only triangle parts count; point and line parts give 0.
        /// </summary>
        public int TriangleCount => Topology == MeshTopology.Triangles ? Indices.Length / 3 : 0;
    }

    internal sealed class ModelMaterialData
    {
        public string Name;
        /// <summary>
        /// Without a metallic-roughness channel these defaults stand: fully metallic and smoothness
        /// 0, the same as roughness 1.
        /// </summary>
        public Color BaseColour = Color.white;
        public float Metallic = 1f;
        public float Smoothness = 0f;
        public bool Transparent;
        public bool DoubleSided;
    }

    internal sealed class ModelData
    {
        public string RootName;
        /// <summary>
        /// Top-level nodes of the scene; the same part index can appear under several nodes.
        /// </summary>
        public readonly List<ModelNodeData> RootNodes = new List<ModelNodeData>();
        public readonly List<ModelMeshData> Meshes = new List<ModelMeshData>();
        public readonly List<ModelMaterialData> Materials = new List<ModelMaterialData>();
        /// <summary>
        /// True when any part is a point list; the factory passes it to its point-cloud listener.
        /// </summary>
        public bool HasPoints => Meshes.Any(m => m.Topology == MeshTopology.Points);
    }

    /// <summary>
    /// Reads a model file in binary glTF (.glb) form into plain data, converting from glTF's
    /// right-handed axes to Unity's left-handed ones (X is mirrored). Runs off the main thread:
    /// nothing here touches Unity objects.
    /// </summary>
    internal static class GlbModelReader
    {
        public static ModelData Read(string filePath, CancellationToken cancelToken, Action<LoadStage, double> reportProgress)
        {
            reportProgress(LoadStage.Reading, 0);

            ModelRoot gltf;
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // TryFix lets SharpGLTF repair what it can; a file it still cannot read throws,
                // and the factory reports that as an unreadable file.
                gltf = ModelRoot.ReadGLB(stream, new ReadSettings { Validation = SharpGLTF.Validation.ValidationMode.TryFix });
            }

            cancelToken.ThrowIfCancellationRequested();
            // Reading reports only its start and its end, 0 and 100.
            reportProgress(LoadStage.Reading, 100);

            // The file's default scene is used, or its first scene when none is marked; a file
            // with no scene fails.
            Scene scene = gltf.DefaultScene ?? gltf.LogicalScenes.FirstOrDefault();
            if (scene == null)
            {
                throw new InvalidDataException("the file holds no scene");
            }

            // The scene name becomes the root object's name, falling back to the file name without
            // extension, e.g. Models/Pump.glb gives Pump.
            var data = new ModelData
            {
                RootName = !string.IsNullOrWhiteSpace(scene.Name) ? scene.Name : Path.GetFileNameWithoutExtension(filePath)
            };

            // Materials are added in logical order, so a primitive's material logical index
            // indexes data.Materials directly.
            foreach (var material in gltf.LogicalMaterials)
            {
                data.Materials.Add(ReadMaterial(material));
            }

            // Each file mesh is read once, however many nodes place it.
            var meshParts = new Dictionary<int, List<int>>();
            int meshCount = gltf.LogicalMeshes.Count;
            for (int m = 0; m < meshCount; m++)
            {
                cancelToken.ThrowIfCancellationRequested();
                var mesh = gltf.LogicalMeshes[m];
                // Parts are listed per mesh, keyed by the mesh's logical index; primitives without
                // positions are dropped, so a mesh can map to fewer parts than it has primitives,
                // or to none.
                var parts = new List<int>();
                foreach (var primitive in mesh.Primitives)
                {
                    var part = ReadPrimitive(mesh, primitive);
                    if (part != null)
                    {
                        parts.Add(data.Meshes.Count);
                        data.Meshes.Add(part);
                    }
                }

                meshParts[mesh.LogicalIndex] = parts;
                // Progress runs per mesh, e.g. after the second of four meshes it is 50; with no
                // meshes the loop never runs, so nothing is divided by zero.
                reportProgress(LoadStage.Meshes, 100.0 * (m + 1) / meshCount);
            }

            foreach (var node in scene.VisualChildren)
            {
                data.RootNodes.Add(ReadNode(node, meshParts, cancelToken));
            }

            return data;
        }

        private static ModelNodeData ReadNode(Gltf.Node node, Dictionary<int, List<int>> meshParts, CancellationToken cancelToken)
        {
            cancelToken.ThrowIfCancellationRequested();

            var nodeData = new ModelNodeData { Name = node.Name };

            NumericsMatrix4x4 local = node.LocalMatrix;
            if (NumericsMatrix4x4.Decompose(local, out NumericsVector3 scale, out NumericsQuaternion rotation, out NumericsVector3 translation))
            {
                nodeData.Position = ToUnityPosition(translation);
                // Mirroring X keeps the rotation's X component and negates Y and Z, so a turn of
                // 30° about Y in the file becomes a turn of -30° about Y.
                nodeData.Rotation = new Quaternion(rotation.X, -rotation.Y, -rotation.Z, rotation.W);
                // A per-axis scale is the same on both sides of the X mirror, so it is copied
                // unchanged.
                nodeData.Scale = new Vector3(scale.X, scale.Y, scale.Z);
            }
            else
            {
                // A matrix that is not a rotation, scale and translation keeps its translation only.
                nodeData.Position = ToUnityPosition(local.Translation);
            }

            // The node takes every part of its mesh by index into data.Meshes, so several nodes
            // can share the same parts.
            if (node.Mesh != null && meshParts.TryGetValue(node.Mesh.LogicalIndex, out List<int> parts))
            {
                nodeData.MeshParts.AddRange(parts);
            }

            // Children are read depth first in file order, which is the order the product
            // structure later lists them in.
            foreach (var child in node.VisualChildren)
            {
                nodeData.Children.Add(ReadNode(child, meshParts, cancelToken));
            }

            return nodeData;
        }

        private static ModelMeshData ReadPrimitive(Gltf.Mesh mesh, MeshPrimitive primitive)
        {
            var positionAccessor = primitive.GetVertexAccessor("POSITION");
            // A primitive without positions yields no part and is left out of its mesh's parts.
            if (positionAccessor == null || positionAccessor.Count == 0)
            {
                return null;
            }

            // Unnamed meshes are named by logical index, e.g. Mesh3; every part of a mesh gets the
            // mesh's name.
            var part = new ModelMeshData
            {
                Name = string.IsNullOrEmpty(mesh.Name) ? "Mesh" + mesh.LogicalIndex : mesh.Name,
                MaterialIndex = primitive.Material != null ? primitive.Material.LogicalIndex : -1
            };

            part.Vertices = positionAccessor.AsVector3Array().Select(ToUnityPosition).ToArray();

            var normalAccessor = primitive.GetVertexAccessor("NORMAL");
            // Normals are directions, and mirroring X converts them the same way as positions, by
            // negating X.
            part.Normals = normalAccessor != null ? normalAccessor.AsVector3Array().Select(ToUnityPosition).ToArray() : new Vector3[0];

            // glTF puts the texture origin at the top left, Unity at the bottom left.
            var uvAccessor = primitive.GetVertexAccessor("TEXCOORD_0");
            // For example a coordinate of (0.4, 0.25) becomes (0.4, 0.75).
            part.UV = uvAccessor != null ? uvAccessor.AsVector2Array().Select(uv => new Vector2(uv.X, 1f - uv.Y)).ToArray() : new Vector2[0];

            var colourAccessor = primitive.GetVertexAccessor("COLOR_0");
            part.Colours = colourAccessor != null ? colourAccessor.AsColorArray(1f).Select(c => new Color(c.X, c.Y, c.Z, c.W)).ToArray() : new Color[0];

            switch (primitive.DrawPrimitiveType)
            {
                case Gltf.PrimitiveType.POINTS:
                    part.Topology = MeshTopology.Points;
                    part.Indices = primitive.GetPointIndices().ToArray();
                    break;
                case Gltf.PrimitiveType.LINES:
                case Gltf.PrimitiveType.LINE_LOOP:
                case Gltf.PrimitiveType.LINE_STRIP:
                    part.Topology = MeshTopology.Lines;
                    // Each segment the primitive yields becomes two consecutive indices, the pairs
                    // Unity's Lines topology expects.
                    part.Indices = primitive.GetLineIndices().SelectMany(l => new[] { l.Item1, l.Item2 }).ToArray();
                    break;
                default:
                    // Mirroring X turns the faces inside out, so each triangle's winding is reversed.
                    part.Topology = MeshTopology.Triangles;
                    // A triangle (a, b, c) is stored as (a, c, b).
                    part.Indices = primitive.GetTriangleIndices().SelectMany(t => new[] { t.Item1, t.Item3, t.Item2 }).ToArray();
                    break;
            }

            int vertexCount = part.Vertices.Length;
            // An index outside the vertex array fails here with the mesh named; the factory turns
            // the exception into a failed load.
            if (part.Indices.Any(i => i < 0 || i >= vertexCount))
            {
                throw new InvalidDataException("mesh " + part.Name + " refers to a vertex it does not have");
            }

            return part;
        }

        private static ModelMaterialData ReadMaterial(Gltf.Material material)
        {
            var data = new ModelMaterialData
            {
                Name = string.IsNullOrEmpty(material.Name) ? "Material" + material.LogicalIndex : material.Name,
                Transparent = material.Alpha == AlphaMode.BLEND,
                DoubleSided = material.DoubleSided
            };

            // A channel the material lacks leaves the default above in place.
            var baseColour = material.FindChannel("BaseColor");
            if (baseColour.HasValue)
            {
                var c = baseColour.Value.Color;
                data.BaseColour = new Color(c.X, c.Y, c.Z, c.W);
            }

            var metallicRoughness = material.FindChannel("MetallicRoughness");
            if (metallicRoughness.HasValue)
            {
                data.Metallic = metallicRoughness.Value.GetFactor("MetallicFactor");
                // Smoothness is one minus roughness, e.g. roughness 0.3 gives smoothness 0.7.
                data.Smoothness = 1f - metallicRoughness.Value.GetFactor("RoughnessFactor");
            }

            return data;
        }

        private static Vector3 ToUnityPosition(NumericsVector3 v)
        {
            // Negating X converts between the two handed axis systems, for points and directions
            // alike.
            return new Vector3(-v.X, v.Y, v.Z);
        }
    }
}
