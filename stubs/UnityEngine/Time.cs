// Part of the stand-in for the Unity engine: Time, from a real-time frame clock.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        static Stopwatch clock = Stopwatch.StartNew();
        static float lastUnscaled;

        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;

        internal static void Reset()
        {
            clock = Stopwatch.StartNew();
            time = deltaTime = unscaledTime = unscaledDeltaTime = lastUnscaled = 0f;
            frameCount = 0;
            timeScale = 1f;
        }

        internal static void Tick()
        {
            float now = realtimeSinceStartup;
            unscaledDeltaTime = frameCount == 0 ? 0f : Mathf.Min(now - lastUnscaled, 1f / 3f);
            lastUnscaled = now;
            unscaledTime = now;
            deltaTime = unscaledDeltaTime * timeScale;
            time += deltaTime;
            frameCount++;
        }
    }
}
