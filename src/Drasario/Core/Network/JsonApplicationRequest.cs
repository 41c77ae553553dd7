/*
 * Adds JSON handling to application requests. Setting RequestData serializes the input DTO into
 * the HTTP body. Responses and error bodies are deserialized with the network manager's JSON
 * library, and the parsed functional error drives retry, delay and error reporting. Every
 * constructor attaches the retry behaviour after the base has built the HTTP request.
 */
using System.Text;
using Drasario.Libraries.Network;

namespace Drasario.Core.Network
{
  /// <summary>
  /// Class representing a fully featured application request, encoding and decoding it's input/output to/from JSON to provide them as DTOs
  /// If your application implements a new way to communicate with server than this class is for you.
  /// If you just want to perform a http request use RuntimeRequest instead.
  /// <para>InputType : The request data (can be anything if there is no request data).
  /// OutputType : The response data type.
  /// ErrorType : The type expected as an error if the request fails.</para>
  /// </summary>
  public abstract class JsonApplicationRequest<InputType, OutputType, ErrorType> : ApplicationRequest<InputType, OutputType>
      where InputType : JsonDTO, new()
      where OutputType : JsonDTO, new()
      where ErrorType : JsonErrorDTO
  {
    /// <summary>
    /// Deserialized from the error body by ParseError; null until an error has been parsed.
    /// </summary>
    public ErrorType FunctionalError { get; protected set; }

    public JsonApplicationRequest() : base(RequestConfiguration.Post)
    {
      SetUpHttpRequest();
    }
    
    public JsonApplicationRequest(string endpoint) : base(
        RequestConfiguration.Post,
        endpoint)
    {
      SetUpHttpRequest();
    }
    
    public JsonApplicationRequest(RequestConfiguration configuration) : base(configuration)
    {
      SetUpHttpRequest();
    }
    public JsonApplicationRequest(RequestConfiguration configuration, string endpoint) : base(configuration, endpoint)
    {
      SetUpHttpRequest();
    }

    /// <summary>
    /// Must run after the base constructor has created HttpRequest, which is why each constructor
    /// calls it last.
    /// </summary>
    private void SetUpHttpRequest()
    {
      HttpRequest.CallingClassName = GetType().Name;
      HttpRequest.SetRetriableBehaviour(new ApplicationRequestRetryBehaviour<InputType, OutputType, ErrorType>(this));
    }

    public override InputType RequestData
    {
      set
      {
        base.RequestData = value;
        // A null DTO and a DTO that serializes to null or empty text both clear the body rather
        // than sending an empty string.
        if(base.RequestData != null){
          string jsonData = base.RequestData.ToJsonString();
          if(!string.IsNullOrEmpty(jsonData))
          {
            HttpRequest.RequestData = Encoding.UTF8.GetBytes(jsonData);
          }
          else
          {
            HttpRequest.RequestData = null;
          }
        }
        else
        {
          HttpRequest.RequestData = null;
        }
      }
    }

    public override void ParseResponse()
    {
      // Stores the deserialized response, which SuccessResult later wraps.
      ResponseData = Singleton<INetworkManager>.Instance.JsonLib.ToObject<OutputType>(HttpRequest.ResponseDataAsString);
    }

    public override void ParseError()
    {
      base.ParseError();
      
      // The base keeps the raw code and text, and the error body is parsed as well so functional
      // codes are available.
      FunctionalError = Singleton<INetworkManager>.Instance.JsonLib.ToObject<ErrorType>(HttpRequest.ResponseDataAsString);
    }

    protected override bool IsRetryable()
    {
      // Only functional code 100 enables request-level retry; a missing code never does.
      return FunctionalError != null && FunctionalError.functionalErrorCode == 100;
    }

    protected override short GetRetryDelayTimeMs()
    {
      // The server's delay applies only when the parsed error is a RetryableErrorDTO, which
      // requires ErrorType to be that type or derived from it; otherwise the delay is 5000 ms.
      if (FunctionalError is RetryableErrorDTO retryableError)
      {
        return retryableError.retryDelayTimeMs;
      }

      return base.GetRetryDelayTimeMs();
    }

    internal override void TriggerFunctionalError()
    {
      if (FunctionalError != null && FunctionalError.functionalErrorCode.HasValue)
      {
        // Raised only when a code was parsed.
        Singleton<INetworkManager>.Instance.RaiseFunctionalError((int)FunctionalError.functionalErrorCode);
      }
    }
  }
}
