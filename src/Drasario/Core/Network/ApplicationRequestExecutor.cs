/*
 * Runs application requests through the network manager, either at once or one at a time from a
 * FIFO queue that Update drains. Each send stamps a strictly increasing millisecond Time header
 * and optionally adds the session token and a SHA-256 signature. When asked, it also checks the
 * response signature, then lets the request parse and build its own result. A 401 on an
 * authenticated request triggers a re-login and a resend, and other failures may retry after a
 * delay. Every ending path marks the request complete and frees the queue slot.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Drasario.Common;
using Newtonsoft.Json;

namespace Drasario.Core.Network
{

  /// <summary>
  /// This class is internaly used by RuntimeRequest to perform the request. You should always use RuntimeRequest to send a request.
  /// </summary>
  public class ApplicationRequestExecutor : Singleton<ApplicationRequestExecutor>
  {
    private const int INITIAL_QUEUE_CAPACITY = 16;
    /// <summary>
    /// Mixed into every signature between the request time and the data.
    /// </summary>
    private const string SIGNATURE_SECRET_SALT = "SIGNATURE_SALT_PLACEHOLDER";

    /// <summary>
    /// Last Time header value handed out; RequestNewTimestamp keeps values strictly increasing.
    /// </summary>
    private long _lastUsedTimestamp;
    public long LastRequestTime => _lastRequestTime;

    /// <summary>
    /// Wall-clock milliseconds when the most recent request was sent, exposed through
    /// LastRequestTime.
    /// </summary>
    private long _lastRequestTime = 0;

    /// <summary>
    /// Requests waiting for Update; only one of them runs at a time.
    /// </summary>
    private Queue<ApplicationRequest> _requestsQueue = new Queue<ApplicationRequest>(INITIAL_QUEUE_CAPACITY);

    /// <summary>
    /// Request dequeued by Update; while non-null it blocks the next dequeue, and PerformRequest
    /// clears it on every exit path.
    /// </summary>
    private ApplicationRequest _currentRunningRequest = null;

    private long RequestNewTimestamp()
    {
      // Example: last value 1000 and the clock at 1000 gives 1001, a second call still at 1000
      // gives 1002, and a clock of 1005 gives 1005, so two requests never share a Time value.
      if (DrasarioTime.UtcNowAsUnixMilliseconds <= _lastUsedTimestamp)
      {
        _lastUsedTimestamp++;
      }
      else
      {
        _lastUsedTimestamp = DrasarioTime.UtcNowAsUnixMilliseconds;
      }

      return _lastUsedTimestamp;
    }

    /// <summary>
    /// Runs when DrasarioTime reinitializes its reference, so values taken from the old clock do
    /// not keep pushing new timestamps ahead.
    /// </summary>
    private void ResetTimestamps()
    {
      _lastUsedTimestamp = 0;
      _lastRequestTime = 0;
    }

    /// <summary>
    /// Creates the request with its parameterless constructor and queues it.
    /// </summary>
    public async Task<RequestType> QueuedExecution<RequestType>() where RequestType : ApplicationRequest, new()
    {
      return await QueuedExecution(new RequestType());
    }

    public async Task<RequestType> QueuedExecution<RequestType>(RequestType request) where RequestType : ApplicationRequest
    {
      _requestsQueue.Enqueue(request);

      // Polls once per yield until MarkComplete sets IsCompleted; the work itself is started by
      // Update.
      while (!request.IsCompleted)
      {
        await Task.Yield();
      }

      return request;
    }

    public async Task<RequestType> ExecuteNow<RequestType>() where RequestType : ApplicationRequest, new()
    {
      return await PerformRequest<RequestType>(new RequestType());
    }

    /// <summary>
    /// Runs at once, bypassing the queue; the request is never recorded as the running one, so
    /// queued work may run alongside it.
    /// </summary>
    public async Task<RequestType> ExecuteNow<RequestType>(RequestType request) where RequestType : ApplicationRequest
    {
      return await PerformRequest<RequestType>(request);
    }

    private async Task<RequestType> PerformRequest<RequestType>(RequestType request) where RequestType : ApplicationRequest
    {
      // Throws instead of completing the request, so the caller sees the exception.
      if (Singleton<INetworkManager>.Instance == null)
      {
        Logger.LogError(GetType().Name, "You should have a Network Manager in your application to use Application Requests!");
        throw new ApplicationNetworkException("Network manager must be instantiated to use application request");
      }

      // If we are not logged and this is an authenticated request we just fail, no need to try ;)
      if (!Singleton<INetworkManager>.Instance.IsSignedIn && request.Security != SecurityLevel.None)
      {
        // Any security level other than None needs a signed-in user, so the request fails without
        // being sent, with its error built from the unsent HTTP request.
        Logger.LogError(GetType().Name, "Can't execute application requests, you need to log in first");
        request.ParseError();
        request.ErrorResult();
        request.MarkComplete();
        // Each exit clears the running slot only when this request came from the queue, letting
        // Update start the next one.
        if (_currentRunningRequest == request)
        {
          _currentRunningRequest = null;
        }
        return request;
      }

      if (Singleton<INetworkManager>.Instance.OfflineMode)
      {
        // Offline mode answers with the subclass's offline response and sends nothing.
        request.OfflineResult();
        request.MarkComplete();
        if (_currentRunningRequest == request)
        {
          _currentRunningRequest = null;
        }
        return request;
      }

      // The Time header must exist before sending because SendApplicationRequest parses it for the
      // signature; each recursive retry or resend gets a fresh value here.
      AddRequestTime(request);
      await SendApplicationRequest(request);


      // We are logged in & and we have an Authentication error
      if (!request.HttpRequest.IsSuccess && request.Error != null && request.Error.HttpCode == 401 &&
          (request.Security & SecurityLevel.Authentified) > 0)
      {
        // The whole request is rerun after a successful re-login, which also refreshes the
        // Authorization header with the new session token.
        var isLogginSuccess = await RestLoginService.Instance.Login();
        if (isLogginSuccess)
        {
          return await PerformRequest(request);
        }
        else
        {
          // A failed re-login completes the request as an error and then throws, so the caller
          // gets an exception instead of the result.
          request.ErrorResult();
          request.MarkComplete();
          if (_currentRunningRequest == request)
          {
            _currentRunningRequest = null;
          }
          throw new ApplicationNetworkException("Can't relog on server!");
        }
      }
      else if (!request.HttpRequest.IsSuccess)
      {
        // The error result is stored before checking retries so it stays in place when no retry
        // happens.
        request.ErrorResult();
        // For functionnal errors we have a retry "Behaviour",
        // if the server throw a retryable functionnal error, we retry after a "time to wait" send in the error DTO by the server.
        if (request.CanRetry())
        {
          // Retries rerun the full path while this request keeps the running slot, so the queue
          // waits for it.
          await request.PrepareForRetry();
          return await PerformRequest(request);
        }

        // Connection errors also notify the network manager; the functional error hook runs for
        // every failure and does nothing unless overridden.
        if (request.HttpRequest.IsConnectionError)
        {
          request.TriggerConnectionError();
        }
        request.TriggerFunctionalError();
      }
      else
      {
        // Wraps whatever ParseResponse stored during the send.
        request.SuccessResult();
      }

      request.MarkComplete();
      if (_currentRunningRequest == request)
      {
        _currentRunningRequest = null;
      }
      return request;
    }

    protected override void Awake()
    {
      base.Awake();

      // Subscribed for the executor's lifetime and removed in OnDestroy.
      DrasarioTime.ReferenceInitialized += ResetTimestamps;
    }

    protected override void OnDestroy()
    {
      DrasarioTime.ReferenceInitialized -= ResetTimestamps;
      
      if(_requestsQueue != null)
      {
        _requestsQueue.Clear();
        _requestsQueue = null;
      }
      
      _currentRunningRequest = null;
      
      base.OnDestroy();
    }

    public void Update()
    {
      // Starts at most one queued request per Update call, and only when nothing is running. The
      // task is not awaited; completion is seen through IsCompleted, and PerformRequest frees the
      // slot.
      if (_requestsQueue.Count > 0 && _currentRunningRequest == null)
      {
        _currentRunningRequest = _requestsQueue.Dequeue();
        PerformRequest(_currentRunningRequest);
      }

    }

    private async Task SendApplicationRequest(ApplicationRequest applicationRequest)
    {      
      // Read back from the header set by AddRequestTime, so the request and response signatures
      // use the same time value.
      string requestTime = applicationRequest.HttpRequest.Headers[ApplicationRequestConst.TIME_HEADER_NAME];
      _lastRequestTime = DrasarioTime.UtcNowAsUnixMilliseconds;
      SetAuthentication(applicationRequest);

      // Prepare the signature of the request
      string stringRequestData = "";
      // The body bytes are decoded as UTF-8 for signing; a request without a body signs empty
      // text.
      if (applicationRequest.HttpRequest.RequestData != null)
      {
        stringRequestData = Encoding.UTF8.GetString(applicationRequest.HttpRequest.RequestData);
      }

      // The signature is always computed but only attached when the Integrity flag is set.
      AddSignature(applicationRequest, ComputeSign(stringRequestData, Int64.Parse(requestTime)));

      await applicationRequest.SendHttp();

      if (applicationRequest.HttpRequest.IsSuccess)
      {
        // Check the response signature when the request requires one
        if ((applicationRequest.Security & SecurityLevel.ResponseSignature) > 0)
        {
          // The response signature is compared with one computed over the response text using the
          // same request time.
          var responseSig = applicationRequest.HttpRequest.GetResponseHeader(ApplicationRequestConst.SIGNATURE_HEADER_NAME);
          if (responseSig == null)
          {
            Logger.LogError(GetType().Name, "Missing response signature!");
            // Logs and returns without calling ParseResponse.
            return;
          }

          var computedSig = ComputeSign(applicationRequest.HttpRequest.ResponseDataAsString, Int64.Parse(requestTime));

          if (!responseSig.Equals(computedSig))
          {
            Logger.LogError(GetType().Name, "Wrong response signature! (" + computedSig + ")");
            Logger.LogError(GetType().Name, "time: " + requestTime + " | respBody: " + applicationRequest.HttpRequest.ResponseDataAsString);

            return;
          }

        }

        // Handle the request response
        applicationRequest.ParseResponse();
      }
      else
      {
        // Handle the request error
        applicationRequest.ParseError();
      }
    }

    /// <summary>
    /// Hashes the session token, request time, salt and data, concatenated in that order, and
    /// returns the SHA-256 digest as 64 lowercase hex characters; a byte of 10 becomes "0a".
    /// </summary>
    private string ComputeSign(string data, long requestTime)
    {
      string dataToSign = Singleton<INetworkManager>.Instance.AuthTokenSession
                          + requestTime
                          + SIGNATURE_SECRET_SALT
                          + data;

      using (var crypt = SHA256.Create())
      {
        byte[] bytes = crypt.ComputeHash(Encoding.UTF8.GetBytes(dataToSign));
        var sb = new StringBuilder();
        for (int i = 0; i < bytes.Length; i++)
        {
          sb.Append(bytes[i].ToString("x2"));
        }
        return sb.ToString();
      }
    }

    private void AddRequestTime(ApplicationRequest request)
    {
      request.HttpRequest.SetHeader(ApplicationRequestConst.TIME_HEADER_NAME, RequestNewTimestamp().ToString());
    }

    private void SetAuthentication(ApplicationRequest request)
    {
      // No need to add an authentication token
      if ((request.Security & SecurityLevel.Authentified) == 0)
      {
        return;
      }

      // The token is read at send time, so a resend after re-login carries the new session.
      request.HttpRequest.SetHeader(
        ApplicationRequestConst.AUTHORIZATION_HEADER_NAME,
        Singleton<INetworkManager>.Instance.AuthTokenSession);
    }

    private void AddSignature(ApplicationRequest request, string computedSignature)
    {
      // No need signature on this request
      if ((request.Security & SecurityLevel.Integrity) == 0)
      {
        return;
      }

      request.HttpRequest.SetHeader(ApplicationRequestConst.SIGNATURE_HEADER_NAME, computedSignature);
    }
  }
}
