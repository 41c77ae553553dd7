// Stand-in for the Unity engine (UnityEngine.Profiling.Profiler, CustomSampler, Recorder): not the engine; no
// profiler is connected, samples do nothing; memory figures come from the .NET runtime.
using System;

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static bool supported => false;
        public static bool enabled { get; set; }
        public static bool enableBinaryLog { get; set; }
        public static string logFile { get; set; } = "";
        public static int maxUsedMemory { get; set; }
        public static long usedHeapSizeLong => GC.GetTotalMemory(false);
        public static uint usedHeapSize => (uint)Math.Min(uint.MaxValue, GC.GetTotalMemory(false));
        public static void BeginSample(string name) { }
        public static void BeginSample(string name, Object targetObject) { }
        public static void EndSample() { }
        public static void BeginThreadProfiling(string threadGroupName, string threadName) { }
        public static void EndThreadProfiling() { }
        public static long GetRuntimeMemorySizeLong(Object o) => 0;
        public static long GetMonoHeapSizeLong() => GC.GetTotalMemory(false);
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
        public static long GetTotalReservedMemoryLong() => GC.GetTotalMemory(false);
        public static long GetTotalUnusedReservedMemoryLong() => 0;
        public static long GetAllocatedMemoryForGraphicsDriver() => 0;
        public static long GetTempAllocatorSize() => 0;
    }

    public class Sampler
    {
        internal Sampler() { }
        public bool isValid => true;
        public string name { get; internal set; }
        public Recorder GetRecorder() => new Recorder();
        public static Sampler Get(string name) => new Sampler { name = name };
    }

    public sealed class CustomSampler : Sampler
    {
        CustomSampler() { }
        public static CustomSampler Create(string name, bool collectGpuData = false) => new CustomSampler { name = name };
        public void Begin() { }
        public void Begin(Object targetObject) { }
        public void End() { }
    }

    public sealed class Recorder
    {
        internal Recorder() { }
        public bool isValid => true;
        public bool enabled { get; set; }
        public long elapsedNanoseconds => 0;
        public long gpuElapsedNanoseconds => 0;
        public int sampleBlockCount => 0;
        public int gpuSampleBlockCount => 0;
        public static Recorder Get(string samplerName) => new Recorder();
        public void FilterToCurrentThread() { }
        public void CollectFromAllThreads() { }
    }
}
