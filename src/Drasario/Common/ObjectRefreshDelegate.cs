/*
 * Parameterless callback signature that returns a value typed only as object.
 */
namespace Drasario.Common
{
    public delegate object ObjectRefreshDelegate();
}
