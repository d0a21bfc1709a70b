// Stand-in for the Cintoo SDK's Cintoo.Viewer.Scene types: the workzone opened from a project and the
// meshes in it (scans and models) with their parts, as the SDK streams them in.
using System.Collections.Generic;
using Cintoo.Data;

namespace Cintoo.Viewer.Scene
{
    /// <summary>A scan or a model of a workzone.</summary>
    public abstract class Mesh
    {
        public string id = string.Empty;
        public string name = string.Empty;
        public uint nbMeshParts;
        public Pose originalPose;
    }

    public class Scan : Mesh { }

    /// <summary>The look of one material of a model.</summary>
    public class ModelMaterial
    {
        public Optional<Color<float>> diffuseColor;
        public Optional<Color<float>> specularColor;
        public Optional<float> transparency;
    }

    public class Model : Mesh
    {
        public List<ModelMaterial> materials = new List<ModelMaterial>();
    }

    /// <summary>One streamed piece of a mesh: its vertices and the primitives that join them.</summary>
    public class MeshPart
    {
        public enum PrimitiveType { TRIANGLES, LINES }

        public string meshId = string.Empty;
        public uint id;
        public List<Vertex> vertices = new List<Vertex>();
        public List<uint> primitiveIndices = new List<uint>();
        public PrimitiveType primitiveType;
        public uint? materialId;
        public uint colorId;
        public int lod;
    }

    /// <summary>The part of a project that is opened for viewing.</summary>
    public class Workzone
    {
    }
}
