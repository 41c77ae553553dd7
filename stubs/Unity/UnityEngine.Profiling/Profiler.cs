// Stand-in for the Unity engine (UnityEngine.Profiling.Profiler): not the engine; no profiler is connected, samples
// do nothing, and an object's runtime memory size reads 0 (no native memory behind it).
namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static void BeginSample(string name) { }
        public static void EndSample() { }
        public static long GetRuntimeMemorySizeLong(Object o) => 0;
    }
}
