/*
 * Attribute holding three flags that are fixed at construction by getter-only properties. By
 * default the label is shown and the other two flags are off.
 */
namespace Drasario.Common
{
    public class SceneAttribute : IPrettyAttribute
    {
        public bool DisplayLabel { get; }

        public bool IsTopologyScene { get; }
        public bool GetValueFromSceneManager { get; }

        public SceneAttribute(bool displayLabel = true, bool isTopologyScene = false, bool getValueFromSceneManager = false)
        {
            this.DisplayLabel = displayLabel;
            this.IsTopologyScene = isTopologyScene;
            this.GetValueFromSceneManager = getValueFromSceneManager;
        }
    }
}
