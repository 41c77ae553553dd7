/*
 * Logs a player in by POSTing the ILoginRequest's JSON to the in-game login endpoint, without an
 * authorization header. The base-class network check runs first. A success is parsed into a
 * DorvoliaBaseResponseDTO, and HTTP errors are mapped by status code. A 401 alone gets a second
 * step: its body is parsed as a code/reason DTO, and UnauthorizedErrorCode refines the error into
 * a specific cause.
 */
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Libraries.Network;
using UnityEngine;
using UnityEngine.Networking;

namespace Drasario.GCU3.Network
{
    public class InGameLoginRequest : AbstractDorvoliaAccessRequest
    {
        private const string PLATFORME = "/steam";
        /// <summary>
        /// Because of the compile-time platform suffix, the login endpoint always ends in "/steam".
        /// </summary>
        private const string API_URL = "https://account-service.example/v2/user/ingame/login" + PLATFORME;

        private ILoginRequest _request;

        public InGameLoginRequest(ILoginRequest request) : base(true)
        {
            _request = request;
        }

        /// <summary>
        /// Each call serializes the login request again and uses a fresh UnityWebRequest, which is
        /// disposed when the method returns.
        /// </summary>
        public async Task<ServiceResponse<DorvoliaBaseResponseDTO, InGameLoginError>> Perform()
        {
            var json = _request.ToJson();
            using var request = new UnityWebRequest(API_URL, "POST");
            PrepareBodyRequest(request, json);

            await request.SendWebRequest();

            // A response from the base check is returned unchanged, skipping the branches below.
            if (TryGetNetworkError(request, out ServiceResponse<DorvoliaBaseResponseDTO, InGameLoginError> error))
            {
                return error;
            }

            if (request.result == UnityWebRequest.Result.Success)
            {
                IDrasarioLogger.LogDebug<GCU3Tags.Network>("TokenInfo request success!");
                return new ServiceResponse<DorvoliaBaseResponseDTO, InGameLoginError>(JsonUtility.FromJson<DorvoliaBaseResponseDTO>(request.downloadHandler.text));
            }
            else if (request.result == UnityWebRequest.Result.ProtocolError)
            {
                IDrasarioLogger.LogDebug<GCU3Tags.Network>("TokenInfo request failed: " + request.error);
                // The statuses are checked in the order 500, 404, 401, 400. For example, 404
                // yields UNKNOWN_USER, and a status such as 403 ends as UNKNOWN.
                if (request.responseCode == 500)
                {
                    return new ServiceResponse<DorvoliaBaseResponseDTO, InGameLoginError>(InGameLoginError.UNEXPECTED_ERROR, null);
                }
                if (request.responseCode == 404)
                {
                    return new ServiceResponse<DorvoliaBaseResponseDTO, InGameLoginError>(InGameLoginError.UNKNOWN_USER, null);
                }
                if (request.responseCode == 401)
                {
                    // Only the 401 branch reads the error body, and it takes the code from
                    // message.code.
                    var errorResponse = JsonUtility.FromJson<DorvoliaCodeReasonErrorResponseDTO>(request.downloadHandler.text);
                    return new ServiceResponse<DorvoliaBaseResponseDTO, InGameLoginError>(UnauthorizedErrorCode(errorResponse.message.code), null);
                }
                if (request.responseCode == 400)
                {
                    return new ServiceResponse<DorvoliaBaseResponseDTO, InGameLoginError>(InGameLoginError.BODY_MALFORMED, null);
                }
                return new ServiceResponse<DorvoliaBaseResponseDTO, InGameLoginError>(InGameLoginError.UNKNOWN, null);
            }
            else
            {
                // This branch handles any non-success, non-protocol result left after the base
                // check, logging the error and the body at error level.
                IDrasarioLogger.LogError<GCU3Tags.Network>("TokenInfo request failed: " + request.error);
                IDrasarioLogger.LogError<GCU3Tags.Network>(request.downloadHandler.text);
                return new ServiceResponse<DorvoliaBaseResponseDTO, InGameLoginError>(InGameLoginError.UNKNOWN, null);
            }
        }

        /// <summary>
        /// Maps the 401 error codes. For example, "inactive_account" gives INACTIVE_ACCOUNT. Any
        /// other code, null included, gives UNAUTHORIZED rather than UNKNOWN, so an unrecognized
        /// 401 is still reported as an auth failure.
        /// </summary>
        private InGameLoginError UnauthorizedErrorCode(string errorCode)
        {
            switch (errorCode)
            {
                case "invalid_credentials":
                    return InGameLoginError.INVALID_CREDENTIALS;
                case "not_confirmed":
                    return InGameLoginError.NOT_CONFIRMED;
                case "inactive_account":
                    return InGameLoginError.INACTIVE_ACCOUNT;
                default:
                    IDrasarioLogger.LogDebug<GCU3Tags.Network>("Unknown error code for CreatUserReqest: " + errorCode);
                    return InGameLoginError.UNAUTHORIZED;
            }
        }

        /// <summary>
        /// UNKNOWN is value 0, so default(InGameLoginError) is UNKNOWN. In this class, UNKNOWN_USER
        /// comes only from a 404, and INVALID_CREDENTIALS, NOT_CONFIRMED and INACTIVE_ACCOUNT come
        /// only from 401 codes.
        /// </summary>
        public enum InGameLoginError
        {
            UNKNOWN,
            BODY_MALFORMED,
            UNAUTHORIZED,
            INVALID_CREDENTIALS,
            NOT_CONFIRMED,
            INACTIVE_ACCOUNT,
            UNKNOWN_USER,
            UNEXPECTED_ERROR,
            INVALID_TICKET,
            UNASSOCIATED
        }
    }
}
