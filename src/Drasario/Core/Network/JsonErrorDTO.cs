
/*
 * Error bodies returned by the server: a nullable functional code and a message, plus a variant
 * that carries the delay to wait before retrying.
 */
namespace Drasario.Core.Network
{
  
  /// <summary>
  /// functionalErrorCode stays null when the body has no code, so callers check HasValue before
  /// using it.
  /// </summary>
  public class JsonErrorDTO
  {
    /// <summary>
    /// The error code of the error send back by the server as Json Response.
    /// </summary>
    public int? functionalErrorCode;

    /// <summary>
    /// The message describing the error.
    /// </summary>
    public string message;
  }

  /// <summary>
  /// Special error to retry after a time to wait send by server.
  /// </summary>
  public class RetryableErrorDTO : JsonErrorDTO
  {
    /// <summary>
    /// The time to wait before retry in milliseconds.
    /// </summary>
    public short retryDelayTimeMs;
  }
}
