/*
 * Callback signature that takes an asynchronous resource reference and returns nothing.
 */
namespace Drasario.Common
{
    public delegate void LoadDelegate(IAsyncRef resourceRef);
}
