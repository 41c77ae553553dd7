// Stand-in for the Unity engine (Unity.Profiling.ProfilerMarker, ProfilerCategory, ProfilerRecorder;
// Unity.Profiling.LowLevel.MarkerFlags; Unity.Profiling.LowLevel.Unsafe.ProfilerUnsafeUtility): not the engine;
// markers are named and do nothing when begun or ended (no profiler is connected).
using System;

namespace Unity.Profiling
{
    public readonly struct ProfilerCategory
    {
        readonly ushort m_CategoryId;
        readonly string m_Name;
        public ProfilerCategory(string categoryName) { m_Name = categoryName; m_CategoryId = 0; }
        public ProfilerCategory(string categoryName, ProfilerCategoryColor color) { m_Name = categoryName; m_CategoryId = 0; }
        ProfilerCategory(ushort id, string name) { m_CategoryId = id; m_Name = name; }
        public string Name => m_Name ?? "";
        public ProfilerCategoryColor Color => ProfilerCategoryColor.Scripts;
        public static ProfilerCategory Render => new ProfilerCategory(0, "Render");
        public static ProfilerCategory Scripts => new ProfilerCategory(1, "Scripts");
        public static ProfilerCategory Gui => new ProfilerCategory(4, "GUI");
        public static ProfilerCategory Physics => new ProfilerCategory(5, "Physics");
        public static ProfilerCategory Animation => new ProfilerCategory(6, "Animation");
        public static ProfilerCategory Ai => new ProfilerCategory(7, "AI");
        public static ProfilerCategory Audio => new ProfilerCategory(8, "Audio");
        public static ProfilerCategory Video => new ProfilerCategory(11, "Video");
        public static ProfilerCategory Particles => new ProfilerCategory(12, "Particles");
        public static ProfilerCategory Lighting => new ProfilerCategory(13, "Lighting");
        public static ProfilerCategory Network => new ProfilerCategory(14, "Network");
        public static ProfilerCategory Loading => new ProfilerCategory(15, "Loading");
        public static ProfilerCategory Other => new ProfilerCategory(16, "Other");
        public static ProfilerCategory Vr => new ProfilerCategory(22, "VR");
        public static ProfilerCategory Memory => new ProfilerCategory(23, "Memory");
        public static ProfilerCategory Internal => new ProfilerCategory(24, "Internal");
        public static ProfilerCategory FileIO => new ProfilerCategory(25, "FileIO");
        public static ProfilerCategory Input => new ProfilerCategory(30, "Input");
        public static ProfilerCategory VirtualTexturing => new ProfilerCategory(31, "VirtualTexturing");
        public static implicit operator ushort(ProfilerCategory category) => category.m_CategoryId;
        public override string ToString() => Name;
    }

    public enum ProfilerCategoryColor : ushort
    {
        Render = 0, Scripts = 1, BurstJobs = 2, Other = 3, Physics = 4, Animation = 5, Audio = 6, AudioJob = 7,
        AudioUpdateJob = 8, Lighting = 9, GC = 10, VSync = 11, Memory = 12, Internal = 13, UI = 14, Build = 15, Input = 16,
    }

    public struct ProfilerMarker
    {
        readonly string m_Name;
        public ProfilerMarker(string name) { m_Name = name; }
        public ProfilerMarker(ProfilerCategory category, string name) { m_Name = name; }
        public ProfilerMarker(string name, LowLevel.MarkerFlags flags) { m_Name = name; }
        public ProfilerMarker(ProfilerCategory category, string name, LowLevel.MarkerFlags flags) { m_Name = name; }
        public IntPtr Handle => IntPtr.Zero;
        public string Name => m_Name;
        public void Begin() { }
        public void Begin(UnityEngine.Object contextUnityObject) { }
        public void End() { }
        public AutoScope Auto() => default;

        public readonly struct AutoScope : IDisposable
        {
            public void Dispose() { }
        }
    }

    public struct ProfilerMarker<TP1> where TP1 : unmanaged
    {
        public ProfilerMarker(string name, string param1Name) { }
        public ProfilerMarker(ProfilerCategory category, string name, string param1Name) { }
        public void Begin(TP1 p1) { }
        public void End() { }
        public ProfilerMarker.AutoScope Auto(TP1 p1) => default;
    }

    public struct ProfilerMarker<TP1, TP2> where TP1 : unmanaged where TP2 : unmanaged
    {
        public ProfilerMarker(string name, string param1Name, string param2Name) { }
        public ProfilerMarker(ProfilerCategory category, string name, string param1Name, string param2Name) { }
        public void Begin(TP1 p1, TP2 p2) { }
        public void End() { }
        public ProfilerMarker.AutoScope Auto(TP1 p1, TP2 p2) => default;
    }

    [Flags]
    public enum ProfilerRecorderOptions { None = 0, StartImmediately = 1, KeepAliveDuringDomainReload = 2, CollectOnlyOnCurrentThread = 4, WrapAroundWhenCapacityReached = 8, SumAllSamplesInFrame = 16, GpuRecorder = 64, Default = 24 }

    public struct ProfilerRecorder : IDisposable
    {
        public ProfilerRecorder(string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default) { Valid = true; }
        public ProfilerRecorder(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default) { Valid = true; }
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default) => new ProfilerRecorder(category, statName, capacity, options);
        public bool Valid { get; private set; }
        public bool IsRunning => false;
        public long CurrentValue => 0;
        public double CurrentValueAsDouble => 0;
        public long LastValue => 0;
        public double LastValueAsDouble => 0;
        public int Count => 0;
        public int Capacity => 0;
        public void Start() { }
        public void Stop() { }
        public void Reset() { }
        public void Dispose() { Valid = false; }
    }
}

namespace Unity.Profiling.LowLevel
{
    [Flags]
    public enum MarkerFlags : ushort
    {
        Default = 0, Script = 2, ScriptInvoke = 32, ScriptDeepProfiler = 64, AvailabilityEditor = 4, Warning = 16,
        Counter = 128, SampleGPU = 256,
    }

    public enum ProfilerMarkerDataType : byte { Int32 = 2, UInt32 = 3, Int64 = 4, UInt64 = 5, Float = 6, Double = 7, String16 = 9, Blob8 = 11 }
}

namespace Unity.Profiling.LowLevel.Unsafe
{
    public struct ProfilerMarkerData
    {
        public byte Type;
        public uint Size;
        public unsafe void* Ptr;
    }

    public static class ProfilerUnsafeUtility
    {
        public const ushort CategoryRender = 0, CategoryScripts = 1, CategoryGUI = 4, CategoryPhysics = 5, CategoryAnimation = 6,
            CategoryAi = 7, CategoryAudio = 8, CategoryVideo = 11, CategoryParticles = 12, CategoryLighting = 13,
            CategoryNetwork = 14, CategoryLoading = 15, CategoryOther = 16, CategoryVr = 22, CategoryAllocation = 23,
            CategoryInternal = 24, CategoryInput = 30, CategoryVirtualTexturing = 31;
        public static IntPtr CreateMarker(string name, ushort categoryId, MarkerFlags flags, int metadataCount) => IntPtr.Zero;
        public static void BeginSample(IntPtr markerPtr) { }
        public static unsafe void BeginSampleWithMetadata(IntPtr markerPtr, int metadataCount, void* metadata) { }
        public static void EndSample(IntPtr markerPtr) { }
        public static ulong Timestamp => (ulong)System.Diagnostics.Stopwatch.GetTimestamp();
    }
}
