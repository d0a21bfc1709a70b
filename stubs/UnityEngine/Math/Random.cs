// Stand-in for Unity's UnityEngine.Random: a seeded generator, so runs repeat exactly.
namespace UnityEngine
{
    public static class Random
    {
        static System.Random s_Random = new System.Random(0);
        /// <summary>
        /// NextDouble never returns 1, but Unity's value and Range can return their maximum.
        /// </summary>
        public static float value => (float)s_Random.NextDouble();
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax, float valueMin, float valueMax)
            => Color.HSVToRGB(Range(hueMin, hueMax), Range(saturationMin, saturationMax), Range(valueMin, valueMax));
    }
}
