// Stands in for UnityEngine.Time: the frame clock, advanced by the player loop (UnityStubs.PlayerHost.RunFrame).
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        private static readonly Stopwatch s_realTime = Stopwatch.StartNew();
        private static float s_timeScale = 1f;

        public static float deltaTime { get; private set; }

        public static float unscaledDeltaTime { get; private set; }

        public static float time { get; private set; }

        public static float unscaledTime { get; private set; }

        public static float fixedUnscaledTime { get; private set; }

        public static float fixedDeltaTime { get; set; } = 0.02f;

        public static int frameCount { get; private set; }

        public static float realtimeSinceStartup => (float)s_realTime.Elapsed.TotalSeconds;

        public static float timeScale
        {
            get => s_timeScale;
            set => s_timeScale = value < 0f ? 0f : value;
        }

        internal static void BeginFrame(float unscaledDelta)
        {
            frameCount++;
            unscaledDeltaTime = unscaledDelta;
            deltaTime = unscaledDelta * s_timeScale;
            unscaledTime += unscaledDelta;
            time += deltaTime;
            // Set to the frame's time, unlike Unity, where it moves in fixedDeltaTime steps.
            fixedUnscaledTime = unscaledTime;
        }
    }
}
