// Stand-in for Unity.Mathematics' float3 (three floats with component-wise arithmetic) and the few math
// functions the Splines stand-in computes with; converts implicitly to and from UnityEngine.Vector3, as Unity's
// Mathematics package does.
using System;
using UnityEngine;

namespace Unity.Mathematics
{
    /// <summary>
    /// Holds only part of Unity.Mathematics' float3 operators and only a few of its math functions.
    /// </summary>
    [Serializable]
    public struct float3 : IEquatable<float3>
    {
        public float x;
        public float y;
        public float z;

        public float3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static readonly float3 zero = default;

        public static implicit operator float3(Vector3 v) => new float3(v.x, v.y, v.z);
        public static implicit operator Vector3(float3 v) => new Vector3(v.x, v.y, v.z);

        public static float3 operator +(float3 a, float3 b) => new float3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static float3 operator -(float3 a, float3 b) => new float3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float3 operator -(float3 a) => new float3(-a.x, -a.y, -a.z);
        public static float3 operator *(float3 a, float3 b) => new float3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float3 operator *(float3 a, float b) => new float3(a.x * b, a.y * b, a.z * b);
        public static float3 operator *(float a, float3 b) => b * a;
        public static float3 operator /(float3 a, float b) => new float3(a.x / b, a.y / b, a.z / b);

        public bool Equals(float3 other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object obj) => obj is float3 other && Equals(other);
        /// <summary>
        /// Hashes with HashCode.Combine, so hash values differ from those of Unity.Mathematics,
        /// which hashes through math.hash.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"float3({x}f, {y}f, {z}f)";
    }

    public static class math
    {
        public static float dot(float3 a, float3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float length(float3 v) => (float)Math.Sqrt(dot(v, v));
        public static float distance(float3 a, float3 b) => length(b - a);
        /// <summary>The normalized vector, or defaultValue when v is too short to normalize.</summary>
        public static float3 normalizesafe(float3 v, float3 defaultValue = default)
        {
            float lengthSquared = dot(v, v);
            return lengthSquared > 1.17549435e-38f ? v / (float)Math.Sqrt(lengthSquared) : defaultValue;
        }
    }
}
