/*
 * Empty marker attribute based on IPrettyAttribute; subclasses add their own options.
 */
namespace Drasario.Common
{
    public class FoldoutModuleAttribute : IPrettyAttribute
    {
    }
}
