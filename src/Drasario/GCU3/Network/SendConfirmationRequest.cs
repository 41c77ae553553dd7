/*
 * Asks the accounts service to send a confirmation mail to a given address and wraps the outcome
 * in a ServiceResponse with a SendConfirmationError. The address travels as an escaped query
 * parameter on a GET request whose URL ParameterizedRessourcePath builds. The request is prepared
 * with PreparRequestWithAccessToken rather than with a body. After sending, Perform checks the
 * inherited TryGetNetworkError first, then maps success, HTTP protocol errors and any remaining
 * result, in that order.
 */
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Libraries.Network;
using UnityEngine;
using UnityEngine.Networking;

namespace Drasario.GCU3.Network
{
    public class SendConfirmationRequest : AbstractDorvoliaAccessRequest
    {
        private const string API_URL = "https://accounts-service.example/v2/user/sendConfirmMail";
        private string _emailParameter;

        public SendConfirmationRequest(string email) : base(true)
        {
            _emailParameter = email;
        }

        public async Task<ServiceResponse<DorvoliaBaseResponseDTO, SendConfirmationError>> Perform()
        {

            //Create the request
            using (UnityWebRequest request = UnityWebRequest.Get(ParameterizedRessourcePath(_emailParameter)))
            {
                // No body is attached on this path; the GET carries its only input in the query
                // string.
                PreparRequestWithAccessToken(request);
                await request.SendWebRequest();

                // A true return from the inherited helper ends Perform with that helper's
                // response, before the result is inspected.
                if (TryGetNetworkError(request, out ServiceResponse<DorvoliaBaseResponseDTO, SendConfirmationError> serviceResponse))
                    return serviceResponse;

                if (request.result == UnityWebRequest.Result.Success)
                {
                    IDrasarioLogger.LogDebug<GCU3Tags.Network>("TokenInfo request success!");
                    var resultResponse = JsonUtility.FromJson<DorvoliaBaseResponseDTO>(request.downloadHandler.text);
                    return new ServiceResponse<DorvoliaBaseResponseDTO, SendConfirmationError>(resultResponse);
                }
                else if (request.result == UnityWebRequest.Result.ProtocolError)
                {
                    IDrasarioLogger.LogDebug<GCU3Tags.Network>("TokenInfo request failed: " + request.error);
                    // Only 500 and 400 get their own values. Because this enum has no NOT_FOUND, a
                    // 404 or any other status becomes UNKNOWN.
                    if (request.responseCode == 500)
                    {
                        return new ServiceResponse<DorvoliaBaseResponseDTO, SendConfirmationError>(SendConfirmationError.UNEXPECTED_ERROR);
                    }
                    else if (request.responseCode == 400)
                    {
                        return new ServiceResponse<DorvoliaBaseResponseDTO, SendConfirmationError>(SendConfirmationError.BODY_MALFORMED);
                    }
                    else
                    {
                        return new ServiceResponse<DorvoliaBaseResponseDTO, SendConfirmationError>(SendConfirmationError.UNKNOWN);
                    }
                }
                else
                {
                    // Covers every result other than Success or ProtocolError that
                    // TryGetNetworkError did not already return for.
                    IDrasarioLogger.LogError<GCU3Tags.Network>("TokenInfo request failed: " + request.error);
                    IDrasarioLogger.LogError<GCU3Tags.Network>(request.downloadHandler.text);
                    return new ServiceResponse<DorvoliaBaseResponseDTO, SendConfirmationError>(SendConfirmationError.UNKNOWN);
                }
            }
        }

        private static string ParameterizedRessourcePath(string email)
        {
            var parameterPart = "?email=" + UnityWebRequest.EscapeURL(email);
            return API_URL + parameterPart;
        }

        /// <summary>
        /// UNKNOWN is 0 and so the default value; it also stands for every status that has no value
        /// of its own.
        /// </summary>
        public enum SendConfirmationError
        {
            UNKNOWN,
            BODY_MALFORMED,
            UNEXPECTED_ERROR
        }
    }
}
