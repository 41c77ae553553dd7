/*
 * Defines the request lifecycle that ApplicationRequestExecutor drives. The executor sends through
 * SendHttp and calls ParseResponse or ParseError. It then calls one of SuccessResult, ErrorResult
 * or OfflineResult to build the RequestResult, and finally MarkComplete. The generic subclass owns
 * the AbstractHttpRequest and rebuilds it from ServerUrl plus Endpoint while keeping its body. It
 * also counts retry attempts against the network manager's limit and decides in Perform whether to
 * run at once or through the executor's queue. The Security flags set at construction decide later
 * which headers and checks the executor applies.
 */
using System;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Libraries.Network;
using Newtonsoft.Json;

namespace Drasario.Core.Network
{
  /// <summary>
  /// Header names used by the executor when it stamps, authenticates and signs requests and when it
  /// reads the response signature.
  /// </summary>
  public static class ApplicationRequestConst
  {
    public static readonly string AUTHORIZATION_HEADER_NAME = "Authorization";
    public static readonly string TIME_HEADER_NAME = "Time";
    public static readonly string SIGNATURE_HEADER_NAME = "Signature";
  }

  public abstract class ApplicationRequest
  {
    private bool _isCompleted = false;
    /// <summary>
    /// Set by MarkComplete; QueuedExecution polls it to know when a queued request has finished.
    /// </summary>
    public bool IsCompleted { get => _isCompleted; protected set => _isCompleted = value; }

    private AbstractHttpRequest _httpRequest;
    public AbstractHttpRequest HttpRequest { get => _httpRequest; protected set => _httpRequest = value; }

    private SecurityLevel _securityLevel;
    /// <summary>
    /// Flags read by the executor: any value other than None needs a signed-in user, and the
    /// Authentified, Integrity and ResponseSignature bits each switch on one header or check.
    /// </summary>
    public SecurityLevel Security { get => _securityLevel; protected set => _securityLevel = value; }

    private IHttpResult _error;
    /// <summary>
    /// Filled by ParseError with the HTTP code and raw body; ErrorResult copies it into the result.
    /// </summary>
    public IHttpResult Error { get => _error; protected set => _error = value; }

    public abstract Task SendHttp();
    public abstract void ParseResponse();
    public abstract void ParseError();
    public abstract void OfflineResult();
    public abstract void ErrorResult();
    public abstract void SuccessResult();
    public abstract bool CanRetry();
    public abstract Task PrepareForRetry();
    public abstract void MarkComplete();

    /// <summary>
    /// No-op here; JSON requests override it to report their parsed functional error code.
    /// </summary>
    internal virtual void TriggerFunctionalError()
    {
    }

    /// <summary>
    /// Called by the executor only when a failed HTTP request reports a connection error.
    /// </summary>
    internal virtual void TriggerConnectionError()
    {
      Singleton<INetworkManager>.Instance.RaiseConnectionError();
    }
  }

  /// <summary>
  /// An HTTP request to be performed on the server. The only way to perform an HTTP request is to call the PerformRequest method
  /// on an instance of a RuntimeRequest.
  /// There are three different possibilities to perform an HTTP Request.
  /// The firt is to create a new instance of RuntimeRequest and call the PerformRequest method to directly perform the request without caring about security.
  /// The second is to make sure there is no logged in user by calling ApplicationAccess.Logout() then create a new instance of RuntimeRequest and call the PerformRequest method to perform the request without any security on it.
  /// The third is to create a new instance of RuntimeRequest and set the security level to All then call the PerformRequest method to perform the request. 
  /// Using this technique will automatically include our authentication headers and request time on the request.
  /// If a InputType is provided you can set it on the RequestData and it will be converted to a json string that will be added to the HTTP request RequestData.
  /// You can check the structure of the server response in the ResponseData HttResult field of the request.
  /// In case of failure you can access the error with the HTTPError field of the request.
  /// <para>InputType : The request data (can be anything if there is no request data).
  /// OutputType : The response data type.
  /// ErrorType : The type expected as an error if the request fails.</para>
  /// </summary>
  public abstract class ApplicationRequest<InputType, OutputType> : ApplicationRequest
  {
    private InputType _requestData;
    private OutputType _responseData = default(OutputType);

    /// <summary>
    /// Retries already done; CanRetry compares it with the network manager's RequestRetryCount and
    /// PrepareForRetry increments it.
    /// </summary>
    private byte _retryCount = 0;
    /// <summary>
    /// Null until one of the result methods runs; every executor path sets it before MarkComplete
    /// reads it.
    /// </summary>
    private RequestResult<OutputType> _result = null;
    /// <summary>
    /// When true, Perform skips the executor queue and runs the request at once.
    /// </summary>
    private bool _allowDirectExecution = false;
    private RequestConfiguration _requestConfiguration;
    /// <summary>
    /// Appended to ServerUrl when the URL is built; null means the bare ServerUrl is used.
    /// </summary>
    public abstract string Endpoint {get;}

    /// <summary>
    /// Supplies the result returned instead of contacting the server when the network manager is in
    /// offline mode.
    /// </summary>
    public abstract OutputType BuildOfflineResponse();

    public ApplicationRequest() : this(RequestConfiguration.Default)
    {
    }
    
    /// <summary>
    /// Chains through the default constructor, so the HTTP request is already built before the
    /// given level replaces All.
    /// </summary>
    public ApplicationRequest(SecurityLevel securityLevel) : this()
    {
      Security = securityLevel;
    }
    
    public ApplicationRequest(SecurityLevel securityLevel, RequestConfiguration requestConfiguration) : this(requestConfiguration)
    {
      Security = securityLevel;
      _requestConfiguration = requestConfiguration;    
    }

    /// <summary>
    /// Every other constructor ends up here. The URL is built from Endpoint while the base
    /// constructor runs. A subclass whose Endpoint returns a field set in its own constructor
    /// therefore still sees null here, and the URL is just ServerUrl.
    /// </summary>
    public ApplicationRequest
(RequestConfiguration requestConfiguration)
    {
      Security = SecurityLevel.All;
      _requestConfiguration = requestConfiguration;    
                              
      var url = BuildEndpointUrl();    
                                   
      NewHttpRequest(url);            
    }                               

    /// <summary>
    /// Builds a first request from Endpoint, then replaces it with one aimed at ServerUrl plus the
    /// given endpoint, so the explicit endpoint wins.
    /// </summary>
    public ApplicationRequest(RequestConfiguration requestConfiguration, string endpoint) : this(requestConfiguration)
    {
      _requestConfiguration = requestConfiguration;    
      NewHttpRequest(Singleton<INetworkManager>.Instance.ServerUrl + endpoint);
    }

    /// <summary>
    /// Set by ParseResponse implementations; SuccessResult wraps whatever was stored last.
    /// </summary>
    protected OutputType ResponseData { set => _responseData = value; }
    
    protected bool AllowDirectExecution { set => _allowDirectExecution = value; }
    public RequestResult<OutputType> Result => _result;

    public virtual InputType RequestData { get => _requestData; set => _requestData = value; }

    /// <summary>
    /// Captures the HTTP status code and the raw response text as the error, whatever the body
    /// holds.
    /// </summary>
    public override void ParseError()
    {
      Error = new HttpResult(HttpRequest.ResponseCode, HttpRequest.ResponseDataAsString);
    }

    /// <summary>
    /// Default transport is POST; upload requests override this to send multipart parts.
    /// </summary>
    public override async Task SendHttp()
    {
      await HttpRequest.Post();
    }

    public override void ErrorResult()
    {
      _result = new RequestResult<OutputType>(Error);
    }

    public override void SuccessResult()
    {
      _result = new RequestResult<OutputType>(_responseData);
    }

    public override bool CanRetry()
    {
      // Example: with RequestRetryCount 3, retries are allowed at counts 0, 1 and 2, giving at
      // most four attempts in all. IsRetryable is false by default, so plain requests never retry
      // here.
      return IsRetryable() && _retryCount < Singleton<INetworkManager>.Instance.RequestRetryCount;
    }

    public override async Task PrepareForRetry()
    {
      // Counted before the delay so the log shows the attempt about to run, such as 1/3.
      _retryCount++;
      Logger.Log(GetType().Name, $"Retrying request {_retryCount}/{Singleton<INetworkManager>.Instance.RequestRetryCount}");
      
      // Waits the subclass's delay, 5000 ms by default, before the executor sends again.
      await Task.Delay(GetRetryDelayTimeMs());
    }

    public override void OfflineResult()
    {
      var offlineResponse = BuildOfflineResponse();
      Logger.Log(GetType().Name, "Returning Offline Response: " + offlineResponse);
      _result = new RequestResult<OutputType>(offlineResponse);
    }

    public override void MarkComplete()
    {
      // Set first so a caller waiting in QueuedExecution is released even if error handling
      // follows.
      IsCompleted = true;
      if (!Result.IsSuccess)
      {
        // Any failed result goes to the network manager's HTTP error handler with the code cast to
        // uint; Result and its Error must be set by this point.
        Singleton<INetworkManager>.Instance.HttpErrorHandler.HandleError(this, (uint)Result.Error.HttpCode, Result.Error.Message);
      }
    }

    public async Task<RequestResult<OutputType>> Perform()
    {
      // With the route API on, an unauthenticated request needs a routed host before it can be
      // sent, so one is loaded first.
      if (Singleton<INetworkManager>.Instance.UseRouteApi && Security == SecurityLevel.None && string.IsNullOrEmpty(Singleton<INetworkManager>.Instance.RoutedHost))
      {
        await Singleton<INetworkManager>.Instance.LoadRouteUrl(default);
        if (string.IsNullOrEmpty(Singleton<INetworkManager>.Instance.RoutedHost))
        {
          // No routed host could be obtained: the request completes as a failure without being
          // sent, taking its error from the current HTTP request.
          ParseError();
          ErrorResult();
          MarkComplete();
          return _result;
        }
        // Rebuilds the HTTP request from the current ServerUrl after the route load;
        // NewHttpRequest keeps the already serialized body.
        var url = BuildEndpointUrl();
        NewHttpRequest(url);
      }

      // Offline mode runs directly because PerformRequest answers offline requests without
      // contacting the server. Otherwise requests go through the queue one at a time.
      if (_allowDirectExecution || Singleton<INetworkManager>.Instance.OfflineMode)
      {
        await Singleton<ApplicationRequestExecutor>.Instance.ExecuteNow(this);
      }
      else
      {
        await Singleton<ApplicationRequestExecutor>.Instance.QueuedExecution(this);
      }

      // Both paths await completion, so _result has been set by now.
      return _result;
    }

    /// <summary>
    /// Opt-in hook for the request-level retries checked in CanRetry.
    /// </summary>
    protected virtual bool IsRetryable()
    {
      return false;
    }

    /// <summary>
    /// The return type is short, so delays top out at 32767 ms.
    /// </summary>
    protected virtual short GetRetryDelayTimeMs()
    {
      return 5000;
    }

    private void NewHttpRequest(string fullUrl)
    {
      // The body lives on the HTTP request, so it is carried over when the request object is
      // replaced. Headers are not carried over; the executor adds them at send time.
      var savedRequestData = HttpRequest?.RequestData;
      HttpRequest = Singleton<INetworkManager>.Instance.NewHttpRequestInstance(_requestConfiguration, fullUrl);
      HttpRequest.CallingClassName = GetType().Name;
      HttpRequest.RequestData = savedRequestData;
    }

    private string BuildEndpointUrl()
    {
      var url = Singleton<INetworkManager>.Instance.ServerUrl;

      // Falls back to the bare ServerUrl when Endpoint is null.
      if (Endpoint != null)
      {
        url = Singleton<INetworkManager>.Instance.ServerUrl + Endpoint;
      }
      
      return url;

    }
  }
}
