// Stand-in for the Unity engine (UnityEngine.Device.Application): not the engine; the device view of
// UnityEngine.Application (no device simulator: the same values).
namespace UnityEngine.Device
{
    public static class Application
    {
        public static RuntimePlatform platform => UnityEngine.Application.platform;
        public static bool isEditor => UnityEngine.Application.isEditor;
        public static SystemLanguage systemLanguage => UnityEngine.Application.systemLanguage;
    }
}
