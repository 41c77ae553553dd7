// Stand-in for the Unity engine (UnityEngine.SleepTimeout): not the engine; the values Screen.sleepTimeout takes.
namespace UnityEngine
{
    public sealed class SleepTimeout
    {
        public const int NeverSleep = -1;
    }
}
