/*
 * Foldout attribute with three options fixed at construction by private setters. The property
 * initializers repeat the constructor's defaults, so the constructor's assignments decide the
 * final values.
 */
namespace Drasario.Common
{
    public class OptionalModuleAttribute : FoldoutModuleAttribute
    {
        public bool SpecializedClassChoice { get; private set; } = true;
        public bool Expand { get; private set; } = false;
        public string Label { get; private set; } = null;

        public OptionalModuleAttribute(bool specializedClassChoice = true, bool expand = false, string label = null)
        {
            SpecializedClassChoice = specializedClassChoice;
            Expand = expand;
            Label = label;
        }
    }
}
