// Part of the stand-in for the Unity engine: the profiler's memory figures and the audio listener's volume.
namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static long GetAllocatedMemoryForGraphicsDriver() => 0;
        public static long GetTotalAllocatedMemoryLong() => System.GC.GetTotalMemory(false);
    }
}

namespace UnityEngine
{
    public static class AudioListener
    {
        public static float volume { get; set; } = 1f;
    }
}
