/*
 * Sends a POST to the account service's in-game associate endpoint and turns the reply into a
 * service response. The JSON body comes from the ILoginRequest, and the stored token is sent as a
 * bearer authorization header. The base-class network check runs first; after that, a success is
 * parsed as a bool DTO, and HTTP errors are mapped to AccountLinkingError by status code.
 */
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Libraries.Network;
using UnityEngine;
using UnityEngine.Networking;

namespace Drasario.GCU3.Network
{
    public class AccountLinkingRequest : AbstractDorvoliaAccessRequest
    {
        private const string PLATFORME = "/steam";
        /// <summary>
        /// The platform segment is joined at compile time, so the endpoint always ends in "/steam".
        /// </summary>
        private const string API_URL = "https://account-service.example/v2/user/ingame/associate" + PLATFORME;

        private ILoginRequest _request;
        private string _token;

        public AccountLinkingRequest(string token, ILoginRequest request) : base(true)
        {
            _request = request;
            _token = token;
        }

        /// <summary>
        /// Each call builds a new UnityWebRequest that the using declaration disposes when the
        /// method returns, so the same instance can be performed more than once.
        /// </summary>
        public async Task<ServiceResponse<DorvoliaBoolResponseDTO, AccountLinkingError>> Perform()
        {
            var json = _request.ToJson();
            using var request = new UnityWebRequest(API_URL, "POST");
            PrepareBodyRequest(request, json);
            // The header is set after the body is prepared and before sending; an empty token
            // still sends "Bearer " with nothing after it.
            request.SetRequestHeader("Authorization", "Bearer " + _token);

            await request.SendWebRequest();

            // When the base check produces a response, it is returned unchanged and the result
            // branches below are skipped.
            if (TryGetNetworkError(request, out ServiceResponse<DorvoliaBoolResponseDTO, AccountLinkingError> error))
            {
                return error;
            }

            if (request.result == UnityWebRequest.Result.Success)
            {
                IDrasarioLogger.LogDebug<GCU3Tags.Network>("TokenInfo request success!");
                // JsonUtility fills only the fields present in the reply; any missing field keeps
                // its default value.
                return new ServiceResponse<DorvoliaBoolResponseDTO, AccountLinkingError>(JsonUtility.FromJson<DorvoliaBoolResponseDTO>(request.downloadHandler.text));
            }
            else if (request.result == UnityWebRequest.Result.ProtocolError)
            {
                IDrasarioLogger.LogDebug<GCU3Tags.Network>("TokenInfo request failed: " + request.error + "\n" + request.downloadHandler.text);
                // Only 500, 401 and 400 have their own errors. For example, a 404 or 403 falls
                // through to UNKNOWN.
                if (request.responseCode == 500)
                {
                    return new ServiceResponse<DorvoliaBoolResponseDTO, AccountLinkingError>(AccountLinkingError.UNEXPECTED_ERROR, null);
                }
                if (request.responseCode == 401)
                {
                    return new ServiceResponse<DorvoliaBoolResponseDTO, AccountLinkingError>(AccountLinkingError.UNAUTHORIZED, null);
                }
                if (request.responseCode == 400)
                {
                    return new ServiceResponse<DorvoliaBoolResponseDTO, AccountLinkingError>(AccountLinkingError.BODY_MALFORMED, null);
                }
                return new ServiceResponse<DorvoliaBoolResponseDTO, AccountLinkingError>(AccountLinkingError.UNKNOWN, null);
            }
            else
            {
                // This branch handles any result other than Success or ProtocolError that the
                // earlier check let through, and it logs at error level rather than debug.
                IDrasarioLogger.LogError<GCU3Tags.Network>("TokenInfo request failed: " + request.error);
                IDrasarioLogger.LogError<GCU3Tags.Network>(request.downloadHandler.text);
                return new ServiceResponse<DorvoliaBoolResponseDTO, AccountLinkingError>(AccountLinkingError.UNKNOWN, null);
            }
        }

        /// <summary>
        /// UNKNOWN is value 0, so default(AccountLinkingError) is UNKNOWN.
        /// </summary>
        public enum AccountLinkingError
        {
            UNKNOWN,
            BODY_MALFORMED,
            UNAUTHORIZED,
            UNEXPECTED_ERROR
        }
    }
}
