/*
 * Sends a password-reset request to the accounts service and turns the reply into a
 * ServiceResponse that holds either the parsed body or a PasswordResetError. The caller builds the
 * object with a filled PasswordResetRequestDTO and then awaits Perform. Perform serializes the DTO
 * to JSON and sends it with HTTP PUT. It then checks the outcome in a fixed order: first the
 * inherited TryGetNetworkError, then success, then HTTP protocol errors mapped by status code, and
 * finally any other result, which becomes UNKNOWN.
 */
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Libraries.Network;
using UnityEngine;
using UnityEngine.Networking;

namespace Drasario.GCU3.Network
{
    public class PasswordResetRequest : AbstractDorvoliaAccessRequest
    {
        private const string API_URL = "https://accounts-service.example/v2/user/requestPasswordReset";
        /// <summary>
        /// Kept until Perform runs and serialized with JsonUtility only then, so only the fields
        /// JsonUtility can serialize reach the request body.
        /// </summary>
        private PasswordResetRequestDTO _requestBody;

        public PasswordResetRequest(PasswordResetRequestDTO requestDTO) : base(true)
        {
            _requestBody = requestDTO;
        }

        public async Task<ServiceResponse<DorvoliaBaseResponseDTO, PasswordResetError>> Perform()
        {

            var jsonBody = JsonUtility.ToJson(_requestBody);

            //Create the request
            using (UnityWebRequest request = new UnityWebRequest(API_URL, UnityWebRequest.kHttpVerbPUT))
            {
                PrepareBodyRequest(request, jsonBody);
                // Perform is suspended here until the request finishes; result, responseCode and
                // the download text read below only make sense after this point.
                await request.SendWebRequest();

                // When the inherited helper returns true, its response is returned unchanged and
                // none of the result checks below run.
                if (TryGetNetworkError(request, out ServiceResponse<DorvoliaBaseResponseDTO, PasswordResetError> serviceResponse))
                    return serviceResponse;

                if (request.result == UnityWebRequest.Result.Success)
                {
                    IDrasarioLogger.LogDebug<GCU3Tags.Network>("TokenInfo request success!");
                    var resultResponse = JsonUtility.FromJson<DorvoliaBaseResponseDTO>(request.downloadHandler.text);
                    return new ServiceResponse<DorvoliaBaseResponseDTO, PasswordResetError>(resultResponse);
                }
                else if (request.result == UnityWebRequest.Result.ProtocolError)
                {
                    IDrasarioLogger.LogDebug<GCU3Tags.Network>("TokenInfo request failed: " + request.error);
                    // 500 maps to UNEXPECTED_ERROR, 404 to NOT_FOUND and 400 to BODY_MALFORMED.
                    // Any other status, for example 401 or 409, falls to UNKNOWN. The response
                    // body is not parsed on any of these paths.
                    if (request.responseCode == 500)
                    {
                        return new ServiceResponse<DorvoliaBaseResponseDTO, PasswordResetError>(PasswordResetError.UNEXPECTED_ERROR);
                    }
                    else if (request.responseCode == 404)
                    {
                        return new ServiceResponse<DorvoliaBaseResponseDTO, PasswordResetError>(PasswordResetError.NOT_FOUND);

                    }
                    else if (request.responseCode == 400)
                    {
                        return new ServiceResponse<DorvoliaBaseResponseDTO, PasswordResetError>(PasswordResetError.BODY_MALFORMED);
                    }
                    else
                    {
                        return new ServiceResponse<DorvoliaBaseResponseDTO, PasswordResetError>(PasswordResetError.UNKNOWN);
                    }
                }
                else
                {
                    // Reached for any result that is neither Success nor ProtocolError and was not
                    // already handled by TryGetNetworkError; the raw body is logged at error level
                    // as well.
                    IDrasarioLogger.LogError<GCU3Tags.Network>("TokenInfo request failed: " + request.error);
                    IDrasarioLogger.LogError<GCU3Tags.Network>(request.downloadHandler.text);
                    return new ServiceResponse<DorvoliaBaseResponseDTO, PasswordResetError>(PasswordResetError.UNKNOWN);
                }
            }
        }

        /// <summary>
        /// The values are numbered implicitly from 0, so UNKNOWN is also the enum's default value.
        /// </summary>
        public enum PasswordResetError
        {
            UNKNOWN,
            BODY_MALFORMED,
            NOT_FOUND,
            UNEXPECTED_ERROR
        }
    }
}
