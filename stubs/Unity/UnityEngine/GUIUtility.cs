// Stand-in for the Unity engine (UnityEngine.GUIUtility): not the engine; the system clipboard is a string kept in this process.
namespace UnityEngine
{
    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = string.Empty;
    }
}
