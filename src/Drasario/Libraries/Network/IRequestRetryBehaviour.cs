/*
 * Defines a single check of whether a request may be retried.
 */
namespace Drasario.Libraries.Network
{
    public interface IRequestRetryBehaviour
    {
        bool IsRetriable();
    }
}
