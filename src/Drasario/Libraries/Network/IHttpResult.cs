/*
 * Exposes a result's HTTP status code and its message text.
 */
namespace Drasario.Libraries.Network
{
    public interface IHttpResult
    {
        int HttpCode { get; }
        string Message { get; }
    }
}
