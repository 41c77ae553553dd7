/*
 * Signs a user in by posting an AuthenticateRequestDTO as JSON to the account service. Perform
 * serialises the body, sends it and turns the reply into a ServiceResponse holding either the
 * parsed DorvoliaBaseResponseDTO or an AuthenticateUserError. Most protocol errors map straight
 * from the status code. A 401 is different: its body is read and the reason code is passed to
 * UnauthorizedErrorCode for a finer value.
 */
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Libraries.Network;
using UnityEngine;
using UnityEngine.Networking;

namespace Drasario.GCU3.Network
{
    /// <summary>
    /// Signs in with an e-mail and a password. The reply's payload is the session token; a 401 is
    /// refined using the reason code in the body.
    /// </summary>
    public class AuthenticateRequest : AbstractDorvoliaAccessRequest
    {
        private const string API_URL = UrlPaths.DORVOLIA_BASE_PATH + UrlPaths.USER + UrlPaths.AUTHENTICATE;

        private AuthenticateRequestDTO _requestBody;

        public AuthenticateRequest(AuthenticateRequestDTO requestDTO) : base(true)
        {
            _requestBody = requestDTO;
        }

        public async Task<ServiceResponse<DorvoliaBaseResponseDTO, AuthenticateUserError>> Perform()
        {
            // The body is serialised before the request exists, and JsonUtility writes only the
            // DTO's serialisable public fields.
            var json = JsonUtility.ToJson(_requestBody);
            using var request = new UnityWebRequest(API_URL, UnityWebRequest.kHttpVerbPOST);
            // The JSON body is attached before SendWebRequest because a request can't be altered
            // once it has been sent.
            PrepareBodyRequest(request, json);

            await request.SendWebRequest();

            if (TryGetNetworkError(request, out ServiceResponse<DorvoliaBaseResponseDTO, AuthenticateUserError> error))
            {
                return error;
            }

            if (request.result == UnityWebRequest.Result.Success)
            {
                IDrasarioLogger.LogDebug<GCU3Tags.Network>("Authenticate request success!");
                return new ServiceResponse<DorvoliaBaseResponseDTO, AuthenticateUserError>(JsonUtility.FromJson<DorvoliaBaseResponseDTO>(request.downloadHandler.text));
            }
            if (request.result == UnityWebRequest.Result.ProtocolError)
            {
                IDrasarioLogger.LogDebug<GCU3Tags.Network>("Authenticate request failed: " + request.error);
                if (request.responseCode == 500)
                {
                    return new ServiceResponse<DorvoliaBaseResponseDTO, AuthenticateUserError>(AuthenticateUserError.UNEXPECTED_ERROR, null);
                }
                if (request.responseCode == 401)
                {
                    // The null-conditional chain below covers a reply with no message object or no
                    // code. In that case the null falls to the default case and yields
                    // UNAUTHORIZED.
                    var errorResponse = JsonUtility.FromJson<DorvoliaCodeReasonErrorResponseDTO>(request.downloadHandler.text);
                    return new ServiceResponse<DorvoliaBaseResponseDTO, AuthenticateUserError>(UnauthorizedErrorCode(errorResponse?.message?.code), null);
                }
                if (request.responseCode == 400)
                {
                    return new ServiceResponse<DorvoliaBaseResponseDTO, AuthenticateUserError>(AuthenticateUserError.BODY_MALFORMED, null);
                }
                // Any other status, such as 403 or 404, is reported as UNKNOWN.
                return new ServiceResponse<DorvoliaBaseResponseDTO, AuthenticateUserError>(AuthenticateUserError.UNKNOWN, null);
            }

            // Results other than Success or ProtocolError that TryGetNetworkError let through end
            // here and are logged together with the raw body.
            IDrasarioLogger.LogError<GCU3Tags.Network>("Authenticate request failed: " + request.error);
            IDrasarioLogger.LogError<GCU3Tags.Network>(request.downloadHandler.text);
            return new ServiceResponse<DorvoliaBaseResponseDTO, AuthenticateUserError>(AuthenticateUserError.UNKNOWN, null);
        }

        /// <summary>
        /// A 401 whose reason is not listed is still an authentication failure: UNAUTHORIZED.
        /// </summary>
        private AuthenticateUserError UnauthorizedErrorCode(string errorCode)
        {
            // Matching is exact and case-sensitive, so "Invalid_Credentials" would fall to the
            // default case.
            switch (errorCode)
            {
                case "invalid_credentials":
                    return AuthenticateUserError.INVALID_CREDENTIALS;
                case "not_confirmed":
                    return AuthenticateUserError.NOT_CONFIRMED;
                case "inactive_account":
                    return AuthenticateUserError.INACTIVE_ACCOUNT;
                default:
                    // With a null code the logged message just ends after the colon, because
                    // string concatenation treats null as empty.
                    IDrasarioLogger.LogDebug<GCU3Tags.Network>("Unknown error code for AuthenticateRequest: " + errorCode);
                    return AuthenticateUserError.UNAUTHORIZED;
            }
        }

        public enum AuthenticateUserError
        {
            /// <summary>
            /// It is zero and so the enum's default, and it is also returned for every unmapped
            /// status.
            /// </summary>
            UNKNOWN,
            BODY_MALFORMED,
            UNAUTHORIZED,
            INVALID_CREDENTIALS,
            NOT_CONFIRMED,
            INACTIVE_ACCOUNT,
            UNEXPECTED_ERROR
        }
    }
}
