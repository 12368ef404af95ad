// Stand-in for UnityEngine.Time: advanced by the engine loop (Engine.Frame). Game time runs at
// Engine.SpeedFactor game seconds per real second; "unscaled"/"realtime" values ignore timeScale but
// follow the speed factor, so tests can fast-forward real-time waits too.
namespace UnityEngine
{
    public static partial class Time
    {
        internal static float s_time, s_deltaTime, s_unscaledTime, s_unscaledDeltaTime, s_fixedTime;
        internal static int s_frameCount;
        private static float s_timeScale = 1f;

        public static float time => s_time;
        public static float deltaTime => s_deltaTime;
        public static float unscaledTime => s_unscaledTime;
        public static float unscaledDeltaTime => s_unscaledDeltaTime;
        public static float realtimeSinceStartup => s_unscaledTime;
        public static double realtimeSinceStartupAsDouble => s_unscaledTime;
        internal static float s_levelLoadTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount => s_frameCount;
        public static float timeScale { get => s_timeScale; set => s_timeScale = value < 0f ? 0f : value; }

        internal static void ResetStatics()
        {
            s_time = s_deltaTime = s_unscaledTime = s_unscaledDeltaTime = s_fixedTime = s_levelLoadTime = 0f;
            s_frameCount = 0; s_timeScale = 1f; fixedDeltaTime = 0.02f;
        }
    }
}
