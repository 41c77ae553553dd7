// Stand-in for the Unity engine (Unity.Profiling.ProfilerMarker, ProfilerCategory; the Unity.Profiling.LowLevel and
// .LowLevel.Unsafe namespaces, which part files import): not the engine; markers are named and do nothing when begun
// or ended (no profiler is connected).
using System;

namespace Unity.Profiling
{
    public readonly struct ProfilerCategory
    {
        readonly string m_Name;
        ProfilerCategory(string name) { m_Name = name; }
        public string Name => m_Name ?? "";
        public static ProfilerCategory Ai => new ProfilerCategory("AI");
        public override string ToString() => Name;
    }

    public struct ProfilerMarker
    {
        readonly string m_Name;
        public ProfilerMarker(string name) { m_Name = name; }
        public ProfilerMarker(ProfilerCategory category, string name) { m_Name = name; }
        public string Name => m_Name;
        public void Begin() { }
        public void End() { }
        public AutoScope Auto() => default;

        public readonly struct AutoScope : IDisposable
        {
            public void Dispose() { }
        }
    }
}

// Unity.Profiling.LowLevel.Unsafe (which also makes Unity.Profiling.LowLevel a namespace): part files import both and call nothing in them.
namespace Unity.Profiling.LowLevel.Unsafe
{
    public static class ProfilerUnsafeUtility { }
}
