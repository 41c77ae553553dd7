// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): not the engine; the namespace the game imports. No
// UI Toolkit type is called by the game; a bare VisualElement stands for the namespace.
namespace UnityEngine.UIElements
{
    public class VisualElement
    {
    }
}
