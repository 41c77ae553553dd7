/*
 * Lets an object supply a title string when asked for one.
 */
namespace Drasario.Common
{
    public interface IEditorTitle
    {
        string GetTitle();
    }
}
