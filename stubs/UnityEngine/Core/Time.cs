// Stand-in for Unity's UnityEngine.Time: frame time advances by a fixed step (FrameLoop), so runs repeat exactly.
namespace UnityEngine
{
    public static class Time
    {
        public const float FrameStep = 1f / 60f;

        public static float time { get; internal set; }
        public static double timeAsDouble => time;
        public static float deltaTime { get; internal set; } = FrameStep;
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; } = FrameStep;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup => unscaledTime;
        internal static float LevelLoadTime { get; set; }
    }
}
