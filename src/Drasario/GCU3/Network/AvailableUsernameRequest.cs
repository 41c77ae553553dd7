/*
 * Asks the account service whether a username is available, by sending a GET with the username
 * escaped into the query string. The request is prepared by the base class's access-token helper
 * and then awaited. The base-class network check runs before the result is examined. A success is
 * parsed into a bool DTO, and HTTP errors map to AvailableUsernameError by status code.
 */
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Libraries.Network;
using UnityEngine;
using UnityEngine.Networking;

namespace Drasario.GCU3.Network
{
    public class AvailableUsernameRequest : AbstractDorvoliaAccessRequest
    {
        private const string API_URL = "https://account-service.example/v2/user/isUsernameAvailable";
        private string _usernameParameter;

        public AvailableUsernameRequest(string username) : base(true)
        {
            _usernameParameter = username;
        }

        public async Task<ServiceResponse<DorvoliaBoolResponseDTO, AvailableUsernameError>> Perform()
        {
            // The URL is built per call from the stored username, and the using declaration
            // disposes the request once Perform finishes.
            using var request = UnityWebRequest.Get(ParameterizedRessourcePath(_usernameParameter));
            PreparRequestWithAccessToken(request);
            await request.SendWebRequest();

            // A response from the base check is returned as is, before the result is inspected.
            if (TryGetNetworkError(request, out ServiceResponse<DorvoliaBoolResponseDTO, AvailableUsernameError> error))
            {
                return error;
            }

            if (request.result == UnityWebRequest.Result.Success)
            {
                IDrasarioLogger.LogDebug<GCU3Tags.Network>("TokenInfo request success!");
                return new ServiceResponse<DorvoliaBoolResponseDTO, AvailableUsernameError>(JsonUtility.FromJson<DorvoliaBoolResponseDTO>(request.downloadHandler.text));
            }
            else if (request.result == UnityWebRequest.Result.ProtocolError)
            {
                IDrasarioLogger.LogDebug<GCU3Tags.Network>("TokenInfo request failed: " + request.error);
                // Only 500 and 400 are told apart here. Any other status, 401 included, becomes
                // UNKNOWN.
                if (request.responseCode == 500)
                {
                    return new ServiceResponse<DorvoliaBoolResponseDTO, AvailableUsernameError>(AvailableUsernameError.UNEXPECTED_ERROR, null);
                }
                if (request.responseCode == 400)
                {
                    return new ServiceResponse<DorvoliaBoolResponseDTO, AvailableUsernameError>(AvailableUsernameError.BODY_MALFORMED, null);
                }
                return new ServiceResponse<DorvoliaBoolResponseDTO, AvailableUsernameError>(AvailableUsernameError.UNKNOWN, null);
            }
            else
            {
                // This covers result kinds other than Success and ProtocolError that reach this
                // point; they are logged at error level and reported as UNKNOWN.
                IDrasarioLogger.LogError<GCU3Tags.Network>("TokenInfo request failed: " + request.error);
                IDrasarioLogger.LogError<GCU3Tags.Network>(request.downloadHandler.text);
                return new ServiceResponse<DorvoliaBoolResponseDTO, AvailableUsernameError>(AvailableUsernameError.UNKNOWN, null);
            }
        }

        /// <summary>
        /// Builds the full GET address. For example, "a&amp;b" becomes API_URL + "?username=a%26b",
        /// so reserved characters cannot break the query.
        /// </summary>
        private static string ParameterizedRessourcePath(string username)
        {
            string parameterString = "?username=" + UnityWebRequest.EscapeURL(username);
            return API_URL + parameterString;
        }

        /// <summary>
        /// This enum has no unauthorized value, so an auth failure cannot be reported separately
        /// from UNKNOWN.
        /// </summary>
        public enum AvailableUsernameError
        {
            UNKNOWN,
            BODY_MALFORMED,
            UNEXPECTED_ERROR
        }
    }
}
