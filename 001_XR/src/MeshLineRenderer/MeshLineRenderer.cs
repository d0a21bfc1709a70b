/*
 * Builds a drawn line's mesh one point at a time. AddPoint records each comp-space point and, from
 * the second point on, appends geometry to the MeshFilter's mesh through MakeQuad and AddLine,
 * which grow the vertex, UV and triangle arrays. Triangle, Square and Circle lines also collect
 * the points in _splinePositions and place start and end marker objects, with the strip serving as
 * a preview. FinishLine is the closing call: for those three types it clears the preview, destroys
 * the markers and, given at least two points, sweeps a 3-, 4- or 10-sided polygon along the points
 * with SplineExtrude. Start must run before the first point, since it fetches the mesh and hands
 * it to the collider.
 */
using System;
using System.Collections.Generic;
using Solrelia.OpenXR;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Splines;
using XR.Utility;

namespace MeshLineRenderer
{
    /// <summary>
    /// Draws a freehand line from points in comp space. FlatRibbon lines stay a flat strip of quads;
    /// other types draw a temporary strip and are replaced by an extruded spline when finished.
    /// </summary>
    [RequireComponent(typeof(MeshRenderer))]
    [RequireComponent(typeof(MeshFilter))]
    [RequireComponent(typeof(MeshCollider))]
    public class MeshLineRenderer : MonoBehaviour
    {
        /// <summary>
        /// Sideways offset used when the cross product in MakeQuad is zero; it starts as up and is
        /// replaced by each non-zero result.
        /// </summary>
        private Vector3 lastGoodOrientation = Vector3.up;
        private readonly List<Vector3> _points = new List<Vector3>();
        private Mesh ml;

        private MeshCollider meshCollider;
        /// <summary>
        /// Zero until the first AddPoint, and AddPoint reads zero as "no earlier point", so the
        /// first point produces no geometry and only becomes the start of the next segment.
        /// </summary>
        private Vector3 _previousPoint;

        private float lineSize = 0.05f;
        private LineType _type;

        // Spline-specific globals
        private SplineContainer _splineContainer;
        private Spline _spline;
        private SplineExtrude _splineExtrude;
        private Vector3 _previousSplinePoint = Vector3.zero;
        private List<float3> _splinePositions;
        private GameObject _inProgressSplineStartPoint;
        private GameObject _inProgressSplineEndPoint;

        private bool firstQuad = true;

        /// <summary>
        /// Set by FinishLine; once true, AddPoint ignores new points and FinishLine returns at
        /// once.
        /// </summary>
        private bool _hasFinished = false;

        /// <summary>
        /// A new dictionary is built on every access, so callers should cache it in tight loops.
        /// </summary>
        public static Dictionary<LineType, int> LineSideDictionary
        {
            get
            {
                Dictionary<LineType, int> newDict = new Dictionary<LineType, int>();
                newDict.Add(LineType.Triangle, 3);
                newDict.Add(LineType.Square, 4);
                newDict.Add(LineType.Circle, 10);
                return newDict;
            }
        }

        public int LineIndex { get; set; }
        public LineType LineType
        {
            get => _type;
        }

        public float Width
        {
            get => lineSize;
        }

        public Color Colour
        {
            get => gameObject.GetComponent<MeshRenderer>().material.color;
        }

        public Vector3[] Points
        {
            get => _points.ToArray();
        }


        public void SetWidth(float width)
        {
            lineSize = width;
        }

        public void SetType(LineType type)
        {
            _type = type;
        }

        public void AddPoint(Vector3 pointCompSpace)
        {
            if (_hasFinished)
            {
                Debug.LogWarning($"[Tools] attempted to add point to completed line");
                return;
            }
            _points.Add(pointCompSpace);

            if (_previousPoint != Vector3.zero)
            {
                switch (_type)
                {
                    case LineType.FlatRibbon:
                        AddLine(ml, MakeQuad(_previousPoint, pointCompSpace, lineSize, firstQuad));
                        break;
                    case LineType.Triangle:
                    case LineType.Square:
                    case LineType.Circle:
                        AddSplinePoint(pointCompSpace, firstQuad);
                        break;
                }
                firstQuad = false;
            }

            _previousPoint = pointCompSpace;
        }

        public void SetColliderState(bool state)
        {
            meshCollider.enabled = state;
        }

        /// <summary>
        /// Returns points offset by half of w on either side of the segment: [s+, s-, e+, e-] when
        /// all is true, else only [s+, s-]. The offset is perpendicular to both the segment and the
        /// primary controller's forward axis. Example: s=(0,0,0), e=(1,0,0), forward=(0,0,1),
        /// w=0.05 gives direction (0,1,0) and offset 0.025, so q = (0,0.025,0), (0,-0.025,0),
        /// (1,0.025,0), (1,-0.025,0).
        /// </summary>
        Vector3[] MakeQuad(Vector3 s, Vector3 e, float w, bool all)
        {
            w /= 2; //w is the hypotenuse of a right angle triangle for any/which orientation.
            Vector3[] q = new Vector3[all ? 4 : 2];

            Vector3 lineDirection = Vector3.Cross(
                GestureManager.Instance.PrimaryControllerGestureHandler.transform.forward,
                e - s);

            // The cross product is zero when the segment has zero length or runs along the
            // controller's forward axis; the last usable direction is reused then.
            if (lineDirection != Vector3.zero)
            {
                lastGoodOrientation = lineDirection;
            }
            else
            {
                lineDirection = lastGoodOrientation;
            }

            lineDirection.Normalize();

            q[0] = s + lineDirection * w;
            q[1] = s + lineDirection * -w;

            if (all)
            {
                q[2] = e + lineDirection * w;
                q[3] = e + lineDirection * -w;
            }

            return q;
        }

        /// <summary>
        /// Each incoming point is stored twice, one copy for the front faces and one for the back
        /// faces, so RecalculateNormals gives each side its own normals. Every call adds 12
        /// indices: two triangles on the even copies and the same two with reversed winding on the
        /// odd copies. A four-point quad uses only its own new vertices; a two-point one is bridged
        /// to the last four vertices already in the mesh.
        /// </summary>
        void AddLine(Mesh m, Vector3[] quad)
        {
            int vl = m.vertices.Length;

            Vector3[] vs = m.vertices;
            vs = ResizeVertices(vs, 2 * quad.Length);
            for (int i = 0; i < 2 * quad.Length; i += 2)
            {
                vs[vl + i] = quad[i / 2];
                vs[vl + i + 1] = quad[i / 2];
            }

            Vector2[] uvs = m.uv;
            uvs = ResizeUVs(uvs, 2 * quad.Length);

            if (quad.Length == 4)
            {
                uvs[vl] = Vector2.zero;
                uvs[vl + 1] = Vector2.zero;
                uvs[vl + 2] = Vector2.right;
                uvs[vl + 3] = Vector2.right;
                uvs[vl + 4] = Vector2.up;
                uvs[vl + 5] = Vector2.up;
                uvs[vl + 6] = Vector2.one;
                uvs[vl + 7] = Vector2.one;
            }
            else
            {
                // Pairs added after the first quad alternate between v=0 and v=1 rows: vl=8 (8 % 8
                // == 0) gets v=0, vl=12 gets v=1, vl=16 gets v=0 again, continuing from the first
                // quad whose end pair sits at v=1.
                if (vl % 8 == 0)
                {
                    uvs[vl] = Vector2.zero;
                    uvs[vl + 1] = Vector2.zero;
                    uvs[vl + 2] = Vector2.right;
                    uvs[vl + 3] = Vector2.right;
                }
                else
                {
                    uvs[vl] = Vector2.up;
                    uvs[vl + 1] = Vector2.up;
                    uvs[vl + 2] = Vector2.one;
                    uvs[vl + 3] = Vector2.one;
                }
            }

            int tl = m.triangles.Length;
            int[] ts = m.triangles;
            ts = ResizeTriangles(ts, 12);

            //refit quad
            if (quad.Length == 2)
            {
                // Steps back to the previous end pair, so with vl=8 the triangles become (4,6,8),
                // (6,10,8) in front and (9,7,5), (9,11,7) behind.
                vl -= 4;
            }

            ts[tl] = vl;
            ts[tl + 1] = vl + 2;
            ts[tl + 2] = vl + 4;

            ts[tl + 3] = vl + 2;
            ts[tl + 4] = vl + 6;
            ts[tl + 5] = vl + 4;

            ts[tl + 6] = vl + 5;
            ts[tl + 7] = vl + 3;
            ts[tl + 8] = vl + 1;

            ts[tl + 9] = vl + 5;
            ts[tl + 10] = vl + 7;
            ts[tl + 11] = vl + 3;

            m.vertices = vs;
            m.uv = uvs;
            m.triangles = ts;
            m.RecalculateBounds();
            m.RecalculateNormals();
        }

        /// <summary>
        /// Allocates an array ns entries longer and copies the old entries across, leaving the new
        /// tail at default values for the caller to fill; the two helpers below work the same way.
        /// </summary>
        private Vector3[] ResizeVertices(Vector3[] ovs, int ns)
        {
            Vector3[] nvs = new Vector3[ovs.Length + ns];
            for (int i = 0; i < ovs.Length; i++)
            {
                nvs[i] = ovs[i];
            }

            return nvs;
        }

        private Vector2[] ResizeUVs(Vector2[] uvs, int ns)
        {
            Vector2[] nvs = new Vector2[uvs.Length + ns];
            for (int i = 0; i < uvs.Length; i++)
            {
                nvs[i] = uvs[i];
            }

            return nvs;
        }

        int[] ResizeTriangles(int[] ovs, int ns)
        {
            int[] nvs = new int[ovs.Length + ns];
            for (int i = 0; i < ovs.Length; i++)
            {
                nvs[i] = ovs[i];
            }

            return nvs;
        }

        /// <summary>
        /// Draws the same preview strip as FlatRibbon and records the comp-space point; on the
        /// first segment it also records the previous point, so the list starts with the line's
        /// first point. Markers are placed with the world-space value.
        /// </summary>
        private void AddSplinePoint(Vector3 position, bool firstPoint)
        {
            float3 worldSpace = position.CompToWorldSpace();

            //setup spline points
            if (_splinePositions == null)
            {
                _splinePositions = new List<float3>();
            }

            if (firstPoint)
            {
                _splinePositions.Add(new float3(_previousPoint.x, _previousPoint.y, _previousPoint.z));
                _inProgressSplineStartPoint = CreateSplineLineEndMarker();
                _inProgressSplineStartPoint.transform.position = worldSpace;
                _inProgressSplineEndPoint = CreateSplineLineEndMarker();
            }

            AddLine(ml, MakeQuad(_previousPoint, position, lineSize, firstPoint));

            _inProgressSplineEndPoint.transform.position = worldSpace;
            _inProgressSplineEndPoint.transform.LookAt(_previousSplinePoint);
            // The start marker was placed at the world position saved in _previousSplinePoint on
            // the first call, so this matches on the following call and turns the start marker
            // toward the new point.
            if (_inProgressSplineStartPoint.transform.position == _previousSplinePoint)
            {
                _inProgressSplineStartPoint.transform.LookAt(position);
            }
            _previousSplinePoint = worldSpace;

            _splinePositions.Add(new float3(position.x, position.y, position.z));
        }

        public void FinishLine()
        {
            if (_hasFinished)
            {
                return;
            }

            // Non-ribbon lines throw away the preview strip and markers. A spline needs at least
            // two points; with fewer, nothing visible remains.
            if (_type != LineType.FlatRibbon)
            {
                ml.Clear();
                // ml is dropped here; the _hasFinished check in AddPoint keeps later points from
                // reaching AddLine with it.
                ml = null;

                Destroy(_inProgressSplineStartPoint);
                _inProgressSplineStartPoint = null;
                Destroy(_inProgressSplineEndPoint);
                _inProgressSplineEndPoint = null;

                if (_splinePositions != null && _splinePositions.Count > 1)
                {
                    CreateSpline(LineSideDictionary[_type], lineSize, _splinePositions);
                }
            }

            _hasFinished = true;
        }

        /// <summary>
        /// Both components are added to this GameObject. AutoSmooth tangents round the joins
        /// between points, and Radius is half the width so the tube's diameter equals the strip
        /// width, e.g. width 0.05 gives radius 0.025.
        /// </summary>
        private void CreateSpline(int sides, float width, List<float3> linePositions)
        {
            //add necessary components
            _splineContainer = gameObject.AddComponent<SplineContainer>();
            _spline = _splineContainer.Spline;
            _splineExtrude = gameObject.AddComponent<SplineExtrude>();

            _spline.AddRange(linePositions, TangentMode.AutoSmooth);
            _splineExtrude.Container = _splineContainer;
            _splineExtrude.RebuildFrequency = 0; //rebuild only on manual call
            _splineExtrude.Sides = sides;
            _splineExtrude.Radius = width/2;
            _splineExtrude.SegmentsPerUnit = 100;
            _splineExtrude.Rebuild();
        }

        /// <summary>
        /// The marker is scaled uniformly by the line width and gets its own copy of the line's
        /// material; if either renderer is missing, the prefab keeps its material.
        /// </summary>
        private GameObject CreateSplineLineEndMarker()
        {
            //add end marker for spline
            GameObject newMarker = Instantiate(DrawMeshLineManager.Instance.GetSplineLineEndMarker(_type));
            newMarker.transform.localScale = Vector3.one * lineSize;
            MeshRenderer meshRenderer = newMarker.GetComponentInChildren<MeshRenderer>();

            //copy the material from the line being rendered
            MeshRenderer linMeshRenderer = GetComponent<MeshRenderer>();
            if (meshRenderer != null && linMeshRenderer != null)
            {
                meshRenderer.material = new Material(linMeshRenderer.material);
            }

            return newMarker;
        }
        
        // Start is called before the first frame update
        private void Start()
        {
            // MeshFilter.mesh gives this object its own mesh instance, which the collider then
            // shares; AddPoint draws into ml, so points must not be added before Start.
            ml = GetComponent<MeshFilter>().mesh;
            meshCollider = GetComponent<MeshCollider>();
            meshCollider.sharedMesh = ml;
            meshCollider.enabled = false; //default to off
        }
    }

    /// <summary>
    /// XML container for saved lines: each MeshLine is written as a Line element inside a Lines
    /// element.
    /// </summary>
    public class ToolLines
    {
        [System.Xml.Serialization.XmlArray("Lines")]
        [System.Xml.Serialization.XmlArrayItem("Line")]
        // ReSharper disable once CollectionNeverUpdated.Global
        public List<MeshLine> Lines;
    }
}
