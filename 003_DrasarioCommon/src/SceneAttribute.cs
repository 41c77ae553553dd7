namespace Drasario.Common
{
    /// <summary>
    /// Inspector attribute with an option to show or hide the label.
    /// </summary>
    public class SceneAttribute : IPrettyAttribute
    {
        public bool DisplayLabel { get; }

        public SceneAttribute(bool displayLabel = true)
        {
            this.DisplayLabel = displayLabel;
        }
    }
}
