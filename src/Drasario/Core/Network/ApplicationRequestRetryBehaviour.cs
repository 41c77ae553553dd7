/*
 * Retry policy attached to each JSON application request's HTTP request. It starts from the
 * default Unity web request decision and vetoes the retry when the parsed error body carries
 * functional code 111.
 */
using Drasario.Common;
using Drasario.Libraries.Network;

namespace Drasario.Core.Network
{
  public struct ApplicationRequestRetryBehaviour<InputType, OutputType, ErrorType> : IRequestRetryBehaviour
    where InputType : JsonDTO, new()
    where OutputType : JsonDTO, new()
    where ErrorType : JsonErrorDTO
  {    
    private JsonApplicationRequest<InputType, OutputType, ErrorType> _jsonApplicationRequest;
    private UnityWebRequestDefaultRetryBehaviour _defaultRetryBehaviour;

    public ApplicationRequestRetryBehaviour(JsonApplicationRequest<InputType, OutputType, ErrorType> jsonApplicationRequest)
    {
      _jsonApplicationRequest = jsonApplicationRequest;
      // The cast requires the request's HttpRequest to be a UnityHttpRequest; any other type
      // throws InvalidCastException.
      _defaultRetryBehaviour = new UnityWebRequestDefaultRetryBehaviour((UnityHttpRequest)jsonApplicationRequest.HttpRequest);
    }
    
    public bool IsRetriable()
    {
      var retriable = _defaultRetryBehaviour.IsRetriable();
      
      // Parsing here also stores Error and FunctionalError on the request as a side effect, and it
      // must happen before the code is read.
      _jsonApplicationRequest.ParseError();

      var functionalError = _jsonApplicationRequest.FunctionalError;
      if (functionalError != null && functionalError.functionalErrorCode.HasValue)
      {
        return retriable && 111 != functionalError.functionalErrorCode.Value;
      }

      return retriable;
    }
  }
}
