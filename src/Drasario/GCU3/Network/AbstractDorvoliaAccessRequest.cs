using System.Text;
using Drasario.Common;
using UnityEngine.Networking;

namespace Drasario.GCU3.Network
{
    /// <summary>
    /// Base of the account service requests: prepares a request's JSON body, download buffer and
    /// the service's access token, and turns a request that never reached the server into a
    /// network error.
    /// </summary>
    public abstract class AbstractDorvoliaAccessRequest
    {
        private const string ACCESS_TOKEN_VALUE = "YOUR_DORVOLIA_ACCESS_TOKEN";
        private const string ACCESS_TOKEN_HEADER_NAME = "X-Api-Key";
        private const string JSON_CONTENT_TYPE = "application/json";

        private readonly bool _useAccessToken;

        /// <param name="useAccessToken">Whether a request with a body also sends the access token.</param>
        protected AbstractDorvoliaAccessRequest(bool useAccessToken)
        {
            _useAccessToken = useAccessToken;
        }

        /// <summary>
        /// Sends the JSON body in UTF-8 and keeps the reply in a buffer.
        /// </summary>
        protected void PrepareBodyRequest(UnityWebRequest request, string jsonBody)
        {
            request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(jsonBody ?? string.Empty));
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", JSON_CONTENT_TYPE);
            request.SetRequestHeader("Accept", JSON_CONTENT_TYPE);
            if (_useAccessToken)
                request.SetRequestHeader(ACCESS_TOKEN_HEADER_NAME, ACCESS_TOKEN_VALUE);
        }

        /// <summary>
        /// For a request without a body: keeps the reply in a buffer and sends the access token.
        /// </summary>
        protected void PreparRequestWithAccessToken(UnityWebRequest request)
        {
            if (request.downloadHandler == null)
                request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Accept", JSON_CONTENT_TYPE);
            request.SetRequestHeader(ACCESS_TOKEN_HEADER_NAME, ACCESS_TOKEN_VALUE);
        }

        /// <summary>
        /// True, with a network error response, when the request never got a reply from the
        /// server (no connection, or the reply couldn't be read).
        /// </summary>
        protected bool TryGetNetworkError<t_response, t_errorCode>(UnityWebRequest request, out ServiceResponse<t_response, t_errorCode> networkError)
        {
            if (request.result == UnityWebRequest.Result.ConnectionError || request.result == UnityWebRequest.Result.DataProcessingError)
            {
                IDrasarioLogger.LogWarning<GCU3Tags.Network>(GetType().Name, "Request failed before reaching the server: " + request.error);
                networkError = ServiceResponse<t_response, t_errorCode>.NetworkError();
                return true;
            }

            networkError = null;
            return false;
        }
    }
}
