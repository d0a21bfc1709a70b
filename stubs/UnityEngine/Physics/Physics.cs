// Stand-in for Unity's physics module (UnityEngine.Physics, colliders, Rigidbody, RaycastHit, LayerMask):
// ray and overlap queries test the world bounds of the enabled colliders of active objects (spheres as
// spheres; rays against a non-convex mesh collider test its mesh's triangles and report the triangle hit);
// no simulation runs. Layer names are the project's settings, which are not in the repository:
// Unity's built-in layers keep their numbers and each other name gets the next free user layer when first asked.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    [Serializable]
    public struct LayerMask
    {
        static readonly List<string> s_Names = new List<string>
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", ""
        };
        int m_Mask;

        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            lock (s_Names)
            {
                int i = s_Names.IndexOf(layerName);
                if (i >= 0) return i;
                if (s_Names.Count >= 32) return -1;
                s_Names.Add(layerName);
                return s_Names.Count - 1;
            }
        }
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
        /// <summary>
        /// Always zero here, while Unity gives the texture coordinate of the hit point on a
        /// MeshCollider.
        /// </summary>
        public Vector2 textureCoord => Vector2.zero;
        int m_TriangleIndex;
        /// <summary>The triangle of a mesh collider's mesh that the ray hit; -1 for other colliders.</summary>
        public int triangleIndex { get => collider is MeshCollider ? m_TriangleIndex : -1; internal set => m_TriangleIndex = value; }
    }

    public class Collider : Component
    {
        bool m_Enabled = true;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get; set; }

        /// <summary>The local box of this collider, in its transform's space.</summary>
        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);

        /// <summary>
        /// This box is computed even for a disabled collider or an inactive object, while Unity
        /// then returns an empty bounding box.
        /// </summary>
        public Bounds bounds
        {
            get
            {
                var local = LocalBounds;
                var m = transform.localToWorldMatrix;
                var world = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    var corner = local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    world.Encapsulate(m.MultiplyPoint3x4(corner));
                }
                return world;
            }
        }

        internal bool Active => m_Enabled && gameObject != null && gameObject.activeInHierarchy && !m_Destroyed;

        /// <summary>
        /// Every shape uses its world bounds box, so a sphere or capsule yields a point on that
        /// box. Unity uses the collider's real shape.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!Active || !Intersect(ray, out float distance, out Vector3 normal) || distance > maxDistance) return false;
            hitInfo = new RaycastHit { collider = this, distance = distance, point = ray.GetPoint(distance), normal = normal, triangleIndex = HitTriangle };
            return true;
        }

        /// <summary>The triangle the last Intersect hit, for colliders made of triangles.</summary>
        internal virtual int HitTriangle => -1;

        internal virtual bool Intersect(Ray ray, out float distance, out Vector3 normal)
        {
            var b = bounds;
            normal = -ray.direction;
            if (!b.IntersectRay(ray, out distance)) return false;
            var p = ray.GetPoint(distance) - b.center;
            var e = b.extents;
            float nx = e.x > 0 ? Math.Abs(p.x) / e.x : 0, ny = e.y > 0 ? Math.Abs(p.y) / e.y : 0, nz = e.z > 0 ? Math.Abs(p.z) / e.z : 0;
            if (nx >= ny && nx >= nz) normal = new Vector3(Math.Sign(p.x), 0, 0);
            else if (ny >= nz) normal = new Vector3(0, Math.Sign(p.y), 0);
            else normal = new Vector3(0, 0, Math.Sign(p.z));
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBounds => new Bounds(center, Vector3.one * radius * 2f);
        float WorldRadius { get { var s = transform.lossyScale; return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); } }

        internal override bool Intersect(Ray ray, out float distance, out Vector3 normal)
        {
            Vector3 c = transform.TransformPoint(center);
            float r = WorldRadius;
            Vector3 oc = ray.origin - c;
            float b = Vector3.Dot(oc, ray.direction), q = oc.sqrMagnitude - r * r;
            float disc = b * b - q;
            distance = 0f;
            normal = Vector3.zero;
            if (disc < 0f) return false;
            float sq = (float)Math.Sqrt(disc);
            distance = -b - sq;
            // An origin inside the sphere counts as a hit at distance 0 here. Unity's raycasts do
            // not detect a collider that contains the ray's origin.
            if (distance < 0f) distance = q <= 0f ? 0f : -b + sq;
            if (distance < 0f) return false;
            normal = (ray.GetPoint(distance) - c).normalized;
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override Bounds LocalBounds
        {
            get
            {
                var size = Vector3.one * radius * 2f;
                size[direction] = Math.Max(height, radius * 2f);
                return new Bounds(center, size);
            }
        }
    }

    public class MeshCollider : Collider
    {
        int m_HitTriangle = -1;

        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : base.LocalBounds;
        internal override int HitTriangle => m_HitTriangle;

        /// <summary>A convex collider or a mesh without triangles is its bounds; otherwise the nearest triangle the ray crosses.</summary>
        internal override bool Intersect(Ray ray, out float distance, out Vector3 normal)
        {
            m_HitTriangle = -1;
            int[] triangles = sharedMesh != null ? sharedMesh.triangles : null;
            if (convex || triangles == null || triangles.Length < 3) return base.Intersect(ray, out distance, out normal);

            var m = transform.localToWorldMatrix;
            Vector3[] vertices = sharedMesh.vertices;
            distance = float.MaxValue;
            normal = Vector3.zero;
            for (int t = 0; t + 2 < triangles.Length; t += 3)
            {
                Vector3 a = m.MultiplyPoint3x4(vertices[triangles[t]]);
                Vector3 b = m.MultiplyPoint3x4(vertices[triangles[t + 1]]);
                Vector3 c = m.MultiplyPoint3x4(vertices[triangles[t + 2]]);
                // Moller-Trumbore, both faces.
                Vector3 e1 = b - a, e2 = c - a;
                Vector3 p = Vector3.Cross(ray.direction, e2);
                float det = Vector3.Dot(e1, p);
                // Both signs of det are kept, so back faces are hit as well. Unity's queries skip
                // back faces unless Physics.queriesHitBackfaces is on, and it is off by default.
                if (Math.Abs(det) < 1e-12f) continue;
                float inv = 1f / det;
                Vector3 s0 = ray.origin - a;
                float u = Vector3.Dot(s0, p) * inv;
                if (u < 0f || u > 1f) continue;
                Vector3 q = Vector3.Cross(s0, e1);
                float v = Vector3.Dot(ray.direction, q) * inv;
                if (v < 0f || u + v > 1f) continue;
                float d = Vector3.Dot(e2, q) * inv;
                if (d < 0f || d >= distance) continue;
                distance = d;
                m_HitTriangle = t / 3;
                normal = Vector3.Cross(e1, e2).normalized;
                if (Vector3.Dot(normal, ray.direction) > 0f) normal = -normal;
            }
            return m_HitTriangle >= 0;
        }
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        public static bool queriesHitTriggers { get; set; } = true;

        static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction triggers)
        {
            bool hitTriggers = triggers == QueryTriggerInteraction.Collide || (triggers == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            return Object.FindObjectsOfType<Collider>().Where(c => c.Active && (layerMask & (1 << c.gameObject.layer)) != 0 && (hitTriggers || !c.isTrigger));
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in Colliders(layerMask, queryTriggerInteraction))
                if (c.Raycast(ray, out var hit, maxDistance)) hits.Add(hit);
            // Hits are sorted nearest first here, while Unity's RaycastAll returns its hits in no
            // set order.
            return hits.OrderBy(h => h.distance).ToArray();
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var all = RaycastAll(ray, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = all.FirstOrDefault();
            return all.Length > 0;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Colliders(layerMask, queryTriggerInteraction).Where(c => c.bounds.SqrDistance(position) <= radius * radius).ToArray();
    }
}
