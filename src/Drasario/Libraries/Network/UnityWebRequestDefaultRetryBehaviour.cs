/*
 * Decides retries for a Unity request: it allows one only with a positive response code plus
 * either a connection error or a 5xx code.
 */
using UnityEngine;
using UnityEngine.Networking;

namespace Drasario.Libraries.Network
{
    public struct UnityWebRequestDefaultRetryBehaviour : IRequestRetryBehaviour
    {
        private UnityHttpRequest _unityHttpClient;
        public UnityWebRequestDefaultRetryBehaviour(UnityHttpRequest unityHttpRequest)
        {
            _unityHttpClient = unityHttpRequest;
        }

        public bool IsRetriable()
        {
            var result = _unityHttpClient.UnityWebRequest;
            // For example, 503 is retried, 404 is not, and a code of 0 is never retried.
            return result != null && result.responseCode > 0 
                   && (result.result == UnityWebRequest.Result.ConnectionError || 
                       (result.responseCode >= 500 && result.responseCode < 600));
        }
    }
}
