/*
 * Immutable outcome of a request: either success with a response or failure with an IHttpResult,
 * depending on which constructor is used.
 */
using Drasario.Libraries.Network;

namespace Drasario.Core.Network
{
  /// <summary>
  /// Class holding the result of a RuntimeRequest
  /// </summary>
  public class RequestResult<OutputType>
  {
    private OutputType _response;
    public OutputType Response => _response;

    private IHttpResult _error;
    public IHttpResult Error => _error;

    private bool _success;
    public bool IsSuccess => _success;

    /// <summary>
    /// A success can still hold a null or default response.
    /// </summary>
    public RequestResult(OutputType response)
    {
      _error = null;
      _success = true;
      _response = response;
    }

    public RequestResult(IHttpResult error)
    {
      _error = error;
      _success = false;
      // Failures always expose the default OutputType as their response.
      _response = default(OutputType);
    }

  }
}
