// Stand-in for Unity's Splines package UnityEngine.Splines.SplineExtrude: builds a tube mesh of the given
// radius and number of sides along a SplineContainer's spline (rings at SegmentsPerUnit per metre, closed
// with end caps) into this object's MeshFilter. Rebuild builds it at once; with RebuildOnSplineChange and a
// RebuildFrequency above 0 it is also rebuilt (at most that many times a second) when the spline changes.
using System.Collections.Generic;
using Unity.Mathematics;

namespace UnityEngine.Splines
{
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    public class SplineExtrude : MonoBehaviour
    {
        [SerializeField] SplineContainer m_Container;
        [SerializeField] bool m_RebuildOnSplineChange = true;
        [SerializeField] int m_RebuildFrequency = 30;
        [SerializeField] int m_Sides = 8;
        [SerializeField] float m_SegmentsPerUnit = 4f;
        [SerializeField] bool m_Capped = true;
        [SerializeField] float m_Radius = 0.25f;

        Mesh m_Mesh;
        int m_BuiltVersion = -1;
        float m_LastRebuildTime = float.NegativeInfinity;

        public SplineContainer Container { get => m_Container; set => m_Container = value; }
        /// <summary>Most automatic rebuilds a second; 0 leaves rebuilding to Rebuild calls.</summary>
        public int RebuildFrequency { get => m_RebuildFrequency; set => m_RebuildFrequency = Mathf.Max(0, value); }
        public int Sides { get => m_Sides; set => m_Sides = Mathf.Max(3, value); }
        public float SegmentsPerUnit { get => m_SegmentsPerUnit; set => m_SegmentsPerUnit = Mathf.Max(0.0001f, value); }
        public float Radius { get => m_Radius; set => m_Radius = Mathf.Max(0.00001f, value); }

        void Update()
        {
            if (!m_RebuildOnSplineChange || m_RebuildFrequency <= 0 || m_Container == null || m_Container.Spline == null) return;
            if (m_Container.Spline.Version == m_BuiltVersion) return;
            if (Time.time - m_LastRebuildTime < 1f / m_RebuildFrequency) return;
            Rebuild();
        }

        public void Rebuild()
        {
            var filter = GetComponent<MeshFilter>();
            if (filter == null) return;
            if (m_Mesh == null || filter.sharedMesh != m_Mesh)
            {
                m_Mesh = filter.sharedMesh;
                if (m_Mesh == null)
                {
                    m_Mesh = new Mesh { name = "SplineExtrude" };
                    filter.sharedMesh = m_Mesh;
                }
            }
            m_Mesh.Clear();
            m_LastRebuildTime = Time.time;

            var spline = m_Container != null ? m_Container.Spline : null;
            if (spline == null || spline.CurveCount == 0) return;
            m_BuiltVersion = spline.Version;

            float length = spline.GetLength();
            int segments = Mathf.Max(1, Mathf.CeilToInt(m_SegmentsPerUnit * length));
            int sides = Mathf.Max(3, m_Sides);
            bool capped = m_Capped && !spline.Closed;
            var fromContainer = m_Container.transform;
            bool sameSpace = fromContainer == transform;

            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();

            // Ring frames are carried along the spline (parallel transport), so the tube does not twist.
            Vector3 previousTangent = Vector3.zero;
            Vector3 normal = Vector3.zero;
            for (int ring = 0; ring <= segments; ring++)
            {
                float t = (float)ring / segments;
                Vector3 center = spline.EvaluatePosition(t);
                Vector3 tangent = ((Vector3)spline.EvaluateTangent(t)).normalized;
                if (ring == 0)
                {
                    normal = Vector3.Cross(tangent, Mathf.Abs(Vector3.Dot(tangent, Vector3.up)) > 0.99f ? Vector3.right : Vector3.up).normalized;
                }
                else
                {
                    normal = Quaternion.FromToRotation(previousTangent, tangent) * normal;
                    normal = Vector3.ProjectOnPlane(normal, tangent).normalized;
                }
                previousTangent = tangent;
                Vector3 binormal = Vector3.Cross(tangent, normal);

                for (int side = 0; side <= sides; side++)
                {
                    float angle = 2f * Mathf.PI * side / sides;
                    Vector3 outward = normal * Mathf.Cos(angle) + binormal * Mathf.Sin(angle);
                    vertices.Add(ToLocal(center + outward * m_Radius, fromContainer, sameSpace));
                    normals.Add(sameSpace ? outward : transform.InverseTransformDirection(fromContainer.TransformDirection(outward)));
                    uvs.Add(new Vector2((float)side / sides, t * length));
                }
                if (ring > 0)
                {
                    int a = (ring - 1) * (sides + 1), b = ring * (sides + 1);
                    for (int side = 0; side < sides; side++)
                    {
                        // Clockwise seen from outside, Unity's front face.
                        triangles.Add(a + side); triangles.Add(a + side + 1); triangles.Add(b + side);
                        triangles.Add(a + side + 1); triangles.Add(b + side + 1); triangles.Add(b + side);
                    }
                }
            }

            if (capped)
            {
                AddCap(spline, 0f, 0, sides, false, fromContainer, sameSpace, vertices, normals, uvs, triangles);
                AddCap(spline, 1f, segments * (sides + 1), sides, true, fromContainer, sameSpace, vertices, normals, uvs, triangles);
            }

            m_Mesh.SetVertices(vertices);
            m_Mesh.SetNormals(normals);
            m_Mesh.SetUVs(0, uvs);
            m_Mesh.SetTriangles(triangles, 0);
            m_Mesh.RecalculateBounds();
        }

        void AddCap(Spline spline, float t, int ringStart, int sides, bool end, Transform fromContainer, bool sameSpace,
            List<Vector3> vertices, List<Vector3> normals, List<Vector2> uvs, List<int> triangles)
        {
            Vector3 axis = ((Vector3)spline.EvaluateTangent(t)).normalized * (end ? 1f : -1f);
            Vector3 capNormal = sameSpace ? axis : transform.InverseTransformDirection(fromContainer.TransformDirection(axis));
            int center = vertices.Count;
            vertices.Add(ToLocal(spline.EvaluatePosition(t), fromContainer, sameSpace));
            normals.Add(capNormal);
            uvs.Add(new Vector2(0.5f, 0.5f));
            for (int side = 0; side <= sides; side++)
            {
                vertices.Add(vertices[ringStart + side]);
                normals.Add(capNormal);
                float angle = 2f * Mathf.PI * side / sides;
                uvs.Add(new Vector2(0.5f + 0.5f * Mathf.Cos(angle), 0.5f + 0.5f * Mathf.Sin(angle)));
            }
            for (int side = 0; side < sides; side++)
            {
                int a = center + 1 + side, b = center + 2 + side;
                if (end) { triangles.Add(center); triangles.Add(a); triangles.Add(b); }
                else { triangles.Add(center); triangles.Add(b); triangles.Add(a); }
            }
        }

        Vector3 ToLocal(Vector3 splinePoint, Transform fromContainer, bool sameSpace)
            => sameSpace ? splinePoint : transform.InverseTransformPoint(fromContainer.TransformPoint(splinePoint));
    }
}
