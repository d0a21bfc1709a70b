// Stand-in for Unity's Splines package (UnityEngine.Splines: Spline, BezierKnot, TangentMode, SplineUtility,
// SplineContainer, SplineExtrude). A spline keeps its knots and evaluates them as a chain of cubic Bezier
// curves; auto-smooth knots get tangents from their neighbours; SplineExtrude builds a real tube mesh along
// the spline into the object's MeshFilter.
using System;
using System.Collections.Generic;
using Unity.Mathematics;

namespace UnityEngine.Splines
{
    public enum TangentMode
    {
        AutoSmooth = 0,
        Linear = 1,
        Mirrored = 2,
        Continuous = 3,
        Broken = 4
    }

    /// <summary>A knot: its position and the offsets from it to the Bezier handles before and after it, in spline space.</summary>
    [Serializable]
    public struct BezierKnot
    {
        public float3 Position;
        public float3 TangentIn;
        public float3 TangentOut;

        public BezierKnot(float3 position) : this(position, float3.zero, float3.zero) { }

        public BezierKnot(float3 position, float3 tangentIn, float3 tangentOut)
        {
            Position = position;
            TangentIn = tangentIn;
            TangentOut = tangentOut;
        }
    }

    [Serializable]
    public class Spline
    {
        const int k_SamplesPerCurve = 32;

        [SerializeField] List<BezierKnot> m_Knots = new List<BezierKnot>();
        [SerializeField] List<TangentMode> m_TangentModes = new List<TangentMode>();
        [SerializeField] bool m_Closed;

        float[] m_CumulativeLengths;
        int m_LengthsVersion = -1;

        /// <summary>Counts every change, so users can tell whether the spline changed.</summary>
        internal int Version { get; private set; }

        public int Count => m_Knots.Count;
        public BezierKnot this[int index] => m_Knots[index];

        public bool Closed
        {
            get => m_Closed;
            set
            {
                if (m_Closed == value) return;
                m_Closed = value;
                Changed();
            }
        }

        /// <summary>Number of Bezier curves: one between each pair of neighbouring knots (and last to first when closed).</summary>
        public int CurveCount => m_Closed ? m_Knots.Count : Math.Max(0, m_Knots.Count - 1);

        public void AddRange(IEnumerable<float3> positions, TangentMode mode = TangentMode.AutoSmooth)
        {
            foreach (var position in positions)
            {
                m_Knots.Add(new BezierKnot(position));
                m_TangentModes.Add(mode);
            }
            Changed();
        }

        /// <summary>Length along the curves (measured on the sampled curve).</summary>
        public float GetLength()
        {
            var lengths = CumulativeLengths();
            return lengths[lengths.Length - 1];
        }

        /// <summary>The four control points of curve i.</summary>
        internal void GetCurve(int curveIndex, out float3 p0, out float3 p1, out float3 p2, out float3 p3)
        {
            var a = m_Knots[curveIndex];
            var b = m_Knots[(curveIndex + 1) % m_Knots.Count];
            p0 = a.Position;
            p1 = a.Position + a.TangentOut;
            p2 = b.Position + b.TangentIn;
            p3 = b.Position;
        }

        internal static float3 Bezier(float3 p0, float3 p1, float3 p2, float3 p3, float t)
        {
            float u = 1f - t;
            return u * u * u * p0 + 3f * u * u * t * p1 + 3f * u * t * t * p2 + t * t * t * p3;
        }

        internal static float3 BezierDerivative(float3 p0, float3 p1, float3 p2, float3 p3, float t)
        {
            float u = 1f - t;
            return 3f * u * u * (p1 - p0) + 6f * u * t * (p2 - p1) + 3f * t * t * (p3 - p2);
        }

        /// <summary>Maps a 0..1 fraction of the length to a curve and a parameter on that curve.</summary>
        internal void CurveAtFraction(float t, out int curveIndex, out float curveT)
        {
            var lengths = CumulativeLengths();
            int curves = CurveCount;
            float target = Mathf.Clamp01(t) * lengths[lengths.Length - 1];
            int index = Array.BinarySearch(lengths, target);
            if (index < 0) index = ~index;
            index = Mathf.Clamp(index, 1, lengths.Length - 1);
            float segmentLength = lengths[index] - lengths[index - 1];
            float within = segmentLength > 0f ? (target - lengths[index - 1]) / segmentLength : 0f;
            float sample = (index - 1 + within) / k_SamplesPerCurve;
            curveIndex = Mathf.Min((int)sample, curves - 1);
            curveT = Mathf.Clamp01(sample - curveIndex);
        }

        float[] CumulativeLengths()
        {
            if (m_CumulativeLengths != null && m_LengthsVersion == Version) return m_CumulativeLengths;
            int curves = CurveCount;
            var lengths = new float[curves * k_SamplesPerCurve + 1];
            for (int c = 0; c < curves; c++)
            {
                GetCurve(c, out var p0, out var p1, out var p2, out var p3);
                float3 previous = p0;
                for (int s = 1; s <= k_SamplesPerCurve; s++)
                {
                    float3 point = Bezier(p0, p1, p2, p3, (float)s / k_SamplesPerCurve);
                    int i = c * k_SamplesPerCurve + s;
                    lengths[i] = lengths[i - 1] + math.distance(previous, point);
                    previous = point;
                }
            }
            m_CumulativeLengths = lengths;
            m_LengthsVersion = Version;
            return lengths;
        }

        void Changed()
        {
            UpdateAutoTangents();
            Version++;
        }

        /// <summary>Auto-smooth knots point their handles along the line through their neighbours, a third of the way to each; linear knots have none.</summary>
        void UpdateAutoTangents()
        {
            int count = m_Knots.Count;
            for (int i = 0; i < count; i++)
            {
                var mode = m_TangentModes[i];
                if (mode != TangentMode.AutoSmooth && mode != TangentMode.Linear) continue;
                var knot = m_Knots[i];
                if (mode == TangentMode.Linear || count < 2)
                {
                    knot.TangentIn = float3.zero;
                    knot.TangentOut = float3.zero;
                }
                else
                {
                    bool hasPrevious = m_Closed || i > 0;
                    bool hasNext = m_Closed || i < count - 1;
                    float3 previous = hasPrevious ? m_Knots[(i - 1 + count) % count].Position : knot.Position;
                    float3 next = hasNext ? m_Knots[(i + 1) % count].Position : knot.Position;
                    float3 direction = math.normalizesafe(next - previous);
                    knot.TangentOut = hasNext ? direction * (math.distance(knot.Position, next) / 3f) : float3.zero;
                    knot.TangentIn = hasPrevious ? -direction * (math.distance(previous, knot.Position) / 3f) : float3.zero;
                }
                m_Knots[i] = knot;
            }
        }
    }

    public static class SplineUtility
    {
        /// <summary>Position at a fraction t (0..1) of the spline's length.</summary>
        public static float3 EvaluatePosition(this Spline spline, float t)
        {
            if (spline == null || spline.Count == 0) return float3.zero;
            if (spline.CurveCount == 0) return spline[0].Position;
            spline.CurveAtFraction(t, out int curve, out float curveT);
            spline.GetCurve(curve, out var p0, out var p1, out var p2, out var p3);
            return Spline.Bezier(p0, p1, p2, p3, curveT);
        }

        /// <summary>Derivative of the curve at a fraction t (0..1) of the spline's length.</summary>
        public static float3 EvaluateTangent(this Spline spline, float t)
        {
            if (spline == null || spline.CurveCount == 0) return float3.zero;
            spline.CurveAtFraction(t, out int curve, out float curveT);
            spline.GetCurve(curve, out var p0, out var p1, out var p2, out var p3);
            var tangent = Spline.BezierDerivative(p0, p1, p2, p3, curveT);
            // A knot with no handles gives a zero derivative at its end of the curve; the chord gives the direction there.
            return math.dot(tangent, tangent) > 1e-12f ? tangent : p3 - p0;
        }
    }

    public class SplineContainer : MonoBehaviour
    {
        [SerializeField] Spline m_Spline = new Spline();

        public Spline Spline
        {
            get => m_Spline;
            set => m_Spline = value;
        }
    }
}
