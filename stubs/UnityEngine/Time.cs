// Stand-in for Unity's UnityEngine.Time: frame time values, advanced by StandIn.Frame.
namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity's Time, there is no realtimeSinceStartup, fixedTime or smoothDeltaTime.
    /// </summary>
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }
}
