// Stand-in for the Cintoo SDK's Cintoo.Data types: the plain data of scans and models as the SDK hands
// them over (vertices with optional normal, colour and intensity; colours; optional values; poses).
namespace Cintoo.Data
{
    public class Vector3<T>
    {
        public T x;
        public T y;
        public T z;

        public Vector3() { }
    }

    public class Color<T>
    {
        public T red;
        public T green;
        public T blue;

        public Color() { }
    }

    /// <summary>A value that may be absent.</summary>
    public struct Optional<T>
    {
        public bool hasValue;
        public T value;
    }

    /// <summary>One vertex of a mesh part; normal, color and intensity are null where the source has none.</summary>
    public class Vertex
    {
        public Vector3<float> position = new Vector3<float>();
        public Vector3<float> normal;
        public Color<byte> color;
        public ushort? intensity;
    }

    /// <summary>Where a scan or model was placed when it was imported.</summary>
    public class Pose
    {
    }
}
