/*
 * Simple IHttpResult holding an HTTP status code and the raw response text, built by ParseError
 * implementations.
 */
using Drasario.Libraries.Network;

namespace Drasario.Core.Network
{
  public class HttpResult : IHttpResult
  {
    private int _errorCode;
    private string _errorMessage;

    public HttpResult()
    {
    }

    public HttpResult(int errorCode, string message)
    {
      _errorCode = errorCode;
      _errorMessage = message;
    }

    public int HttpCode { get => _errorCode;
      set => _errorCode = value;
    }

    public string Message { get => _errorMessage;
      protected set => _errorMessage = value;
    }

    public override string ToString()
    {
      // Example: code 404 with message "Not Found" prints "Error 404: Not Found".
      return $"Error {_errorCode}: {_errorMessage}";
    }
  }

}
