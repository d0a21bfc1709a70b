// Part of the UnityEngine.GameObject stand-in: CreatePrimitive builds Unity's built-in shapes (unit cube,
// 0.5-radius sphere, 2-high capsule and cylinder, 10x10 plane, unit quad) with a MeshFilter holding the shared
// built-in mesh, a MeshRenderer with the default material and the collider Unity gives each shape.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class GameObject
    {
        static readonly Dictionary<PrimitiveType, Mesh> s_PrimitiveMeshes = new Dictionary<PrimitiveType, Mesh>();
        static Material s_DefaultMaterial;

        /// <summary>
        /// The meshes are built here rather than taken from Unity's built-in assets, so their
        /// vertex counts and layout differ. The sphere, for example, has 13 rings of 25 vertices
        /// (325), where Unity's built-in sphere has 515.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var mesh = PrimitiveMesh(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            if (s_DefaultMaterial == null) s_DefaultMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Lit" };
            go.AddComponent<MeshRenderer>().sharedMaterial = s_DefaultMaterial;
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            return go;
        }

        static Mesh PrimitiveMesh(PrimitiveType type)
        {
            if (s_PrimitiveMeshes.TryGetValue(type, out var cached) && cached != null) return cached;
            var mesh = type switch
            {
                PrimitiveType.Cube => Cube(),
                PrimitiveType.Quad => Grid(1, 1f, false),
                PrimitiveType.Plane => Grid(10, 10f, true),
                PrimitiveType.Sphere => Revolve(Arc(0f, 0f, 0.5f, -90f, 90f, 12)),
                PrimitiveType.Capsule => Revolve(Concat(Arc(0f, -0.5f, 0.5f, -90f, 0f, 6), Arc(0f, 0.5f, 0.5f, 0f, 90f, 6))),
                _ => Revolve(new[] { new Vector2(0f, -1f), new Vector2(0.5f, -1f), new Vector2(0.5f, 1f), new Vector2(0f, 1f) })
            };
            mesh.name = type.ToString();
            mesh.RecalculateBounds();
            s_PrimitiveMeshes[type] = mesh;
            return mesh;
        }

        static Mesh Cube()
        {
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            foreach (var n in new[] { Vector3.forward, Vector3.back, Vector3.up, Vector3.down, Vector3.right, Vector3.left })
            {
                Vector3 u = Math.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
                Vector3 v = Vector3.Cross(n, u);
                int start = vertices.Count;
                for (int i = 0; i < 4; i++)
                {
                    float a = (i & 1) == 0 ? -0.5f : 0.5f, b = (i & 2) == 0 ? -0.5f : 0.5f;
                    vertices.Add(n * 0.5f + u * a + v * b);
                    normals.Add(n);
                    uvs.Add(new Vector2(a + 0.5f, b + 0.5f));
                }
                triangles.AddRange(new[] { start, start + 1, start + 2, start + 2, start + 1, start + 3 });
            }
            var mesh = new Mesh { vertices = vertices.ToArray(), normals = normals.ToArray(), uv = uvs.ToArray() };
            mesh.triangles = triangles.ToArray();
            return mesh;
        }

        /// <summary>A square grid of cells, in the XZ plane facing up (plane) or in the XY plane facing -Z (quad).</summary>
        static Mesh Grid(int cells, float size, bool horizontal)
        {
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            for (int j = 0; j <= cells; j++)
                for (int i = 0; i <= cells; i++)
                {
                    float x = size * ((float)i / cells - 0.5f), y = size * ((float)j / cells - 0.5f);
                    vertices.Add(horizontal ? new Vector3(-x, 0f, -y) : new Vector3(x, y, 0f));
                    normals.Add(horizontal ? Vector3.up : Vector3.back);
                    uvs.Add(new Vector2((float)i / cells, (float)j / cells));
                }
            for (int j = 0; j < cells; j++)
                for (int i = 0; i < cells; i++)
                {
                    int a = j * (cells + 1) + i, b = a + 1, c = a + cells + 1, d = c + 1;
                    triangles.AddRange(new[] { a, c, b, b, c, d });
                }
            var mesh = new Mesh { vertices = vertices.ToArray(), normals = normals.ToArray(), uv = uvs.ToArray() };
            mesh.triangles = triangles.ToArray();
            return mesh;
        }

        /// <summary>Points of a circular arc in the (radius, height) plane, from one angle to another (degrees).</summary>
        static Vector2[] Arc(float cx, float cy, float r, float from, float to, int steps)
        {
            var points = new Vector2[steps + 1];
            for (int i = 0; i <= steps; i++)
            {
                float a = (from + (to - from) * i / steps) * Mathf.Deg2Rad;
                points[i] = new Vector2(cx + r * Mathf.Cos(a), cy + r * Mathf.Sin(a));
            }
            return points;
        }

        static Vector2[] Concat(Vector2[] a, Vector2[] b)
        {
            var all = new Vector2[a.Length + b.Length];
            a.CopyTo(all, 0);
            b.CopyTo(all, a.Length);
            return all;
        }

        /// <summary>Turns a profile of (radius, height) points around the Y axis.</summary>
        static Mesh Revolve(Vector2[] profile)
        {
            const int segments = 24;
            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            for (int p = 0; p < profile.Length; p++)
                for (int s = 0; s <= segments; s++)
                {
                    float a = 2f * Mathf.PI * s / segments;
                    vertices.Add(new Vector3(profile[p].x * Mathf.Cos(a), profile[p].y, profile[p].x * Mathf.Sin(a)));
                    uvs.Add(new Vector2((float)s / segments, (float)p / (profile.Length - 1)));
                }
            for (int p = 0; p < profile.Length - 1; p++)
                for (int s = 0; s < segments; s++)
                {
                    int a = p * (segments + 1) + s, b = a + 1, c = a + segments + 1, d = c + 1;
                    triangles.AddRange(new[] { a, c, b, b, c, d });
                }
            var mesh = new Mesh { vertices = vertices.ToArray(), uv = uvs.ToArray() };
            mesh.triangles = triangles.ToArray();
            mesh.RecalculateNormals();
            return mesh;
        }
    }
}
