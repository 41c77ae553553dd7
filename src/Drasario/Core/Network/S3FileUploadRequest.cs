/*
 * Uploads raw bytes with a PUT to a given URL outside the application request executor, so no
 * queue, Time header, token or signature is involved. The HTTP request is built once in the
 * constructor with a 30 second timeout and three transport retries. Perform returns a boolean
 * RequestResult.
 */
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Libraries.Network;

namespace Drasario.Core.Network
{
  public class S3FileUploadRequest
  {
    private const int REQUEST_TIMEOUT_SECONDS = 30;
    private const int REQUEST_RETRY_COUNT = 3;
    
    private AbstractHttpRequest _httpRequest;

    private IHttpResult _error;
    protected IHttpResult Error { get => _error; set => _error = value; }

    public S3FileUploadRequest(string url)
    {
      _httpRequest = Singleton<INetworkManager>.Instance.NewHttpRequestInstance(
        RequestConfiguration.Upload,
        url);

      _httpRequest.CallingClassName = GetType().Name;
      _httpRequest.TimeoutSeconds = REQUEST_TIMEOUT_SECONDS;
      _httpRequest.RetryCount = REQUEST_RETRY_COUNT;
    }

    public async Task<RequestResult<bool>> Perform(byte[] data)
    {
      if (Singleton<INetworkManager>.Instance == null)
      {
        Logger.LogError(GetType().Name, "You should have a Network Manager in your application to use Application Requests!");
        throw new ApplicationNetworkException("Network manager must be instantiated to use application request");
      }

      if (Singleton<INetworkManager>.Instance.OfflineMode)
      {
        Logger.Log(GetType().Name, "offline mode : do not perform request");
        // Offline mode reports success without sending anything.
        return new RequestResult<bool>(true);
      }

      // The data is set as the raw body on every call.
      _httpRequest.RequestData = data;
      
      await _httpRequest.Put();

      if (!_httpRequest.IsSuccess)
      {
        // On failure the error is built from the status code and response text before the result
        // is made.
        ParseError();
      }

      RequestResult<bool> result = null;
      if (!_httpRequest.IsSuccess)
      {
        result =  new RequestResult<bool>(_error);
      }
      else
      {
        result =  new RequestResult<bool>(true);
      }
      return result;
    }
    
    /// <summary>
    /// Overridable to build a different error; Perform calls it only for failed uploads.
    /// </summary>
    protected virtual void ParseError()
    {
      _error = new HttpResult(_httpRequest.ResponseCode, _httpRequest.ResponseDataAsString);
    } 
    
    protected virtual short GetRetryDelayTimeMs()
    {
      return 3000;
    }
  }
}
