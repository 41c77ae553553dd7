/*
 * Checks a token with the accounts service and returns either the parsed ValidateTokenResponseDTO
 * or a TokenInfoError inside a ServiceResponse. Perform wraps the stored token in a
 * ValidateTokenRequestDTO and posts it as JSON. The inherited TryGetNetworkError is given the
 * first chance to answer. After that, success, HTTP protocol errors and any remaining result are
 * mapped in that order.
 */
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Libraries.Network;
using UnityEngine;
using UnityEngine.Networking;

namespace Drasario.GCU3.Network
{
    public class TokenInfoRequest : AbstractDorvoliaAccessRequest
    {
        private const string API_URL = "https://accounts-service.example/v2/auth/validateToken";
        private string _token;

        public TokenInfoRequest(string token) : base(true)
        {
            // Stored as given; nothing here checks for null or an empty token before it is sent.
            _token = token;
        }

        public async Task<ServiceResponse<ValidateTokenResponseDTO, TokenInfoError>> Perform()
        {
            //Prepare Request Body
            var requestBody = new ValidateTokenRequestDTO()
            {
                token = _token
            };
            // The token goes in the JSON body of a POST rather than in the URL, so JsonUtility's
            // field serialization decides the body's shape.
            var jsonBody = JsonUtility.ToJson(requestBody);

            //Create the request
            using (UnityWebRequest request = new UnityWebRequest(API_URL, UnityWebRequest.kHttpVerbPOST))
            {
                PrepareBodyRequest(request, jsonBody);
                await request.SendWebRequest();

                // When the helper reports true, its response is returned at once and the result
                // checks below are skipped.
                if (TryGetNetworkError(request, out ServiceResponse<ValidateTokenResponseDTO, TokenInfoError> serviceResponse))
                    return serviceResponse;

                if (request.result == UnityWebRequest.Result.Success)
                {
                    IDrasarioLogger.LogDebug<GCU3Tags.Network>("TokenInfo request success!");
                    // On success the body is deserialized straight into ValidateTokenResponseDTO
                    // and returned as the data of the response.
                    var resultResponse = JsonUtility.FromJson<ValidateTokenResponseDTO>(request.downloadHandler.text);
                    return new ServiceResponse<ValidateTokenResponseDTO, TokenInfoError>(resultResponse);
                }
                else if (request.result == UnityWebRequest.Result.ProtocolError)
                {
                    IDrasarioLogger.LogDebug<GCU3Tags.Network>("TokenInfo request failed: " + request.error);
                    // 500 maps to UNEXPECTED_ERROR and 400 to BODY_MALFORMED. Every other status,
                    // including 401 or 404, is reported as UNKNOWN without the body being read.
                    if (request.responseCode == 500)
                    {
                        return new ServiceResponse<ValidateTokenResponseDTO, TokenInfoError>(TokenInfoError.UNEXPECTED_ERROR);
                    }
                    else if (request.responseCode == 400)
                    {
                        return new ServiceResponse<ValidateTokenResponseDTO, TokenInfoError>(TokenInfoError.BODY_MALFORMED);
                    }
                    else
                    {
                        return new ServiceResponse<ValidateTokenResponseDTO, TokenInfoError>(TokenInfoError.UNKNOWN);
                    }
                }
                else
                {
                    // Any other result, not caught by TryGetNetworkError, is logged at error level
                    // together with the raw body.
                    IDrasarioLogger.LogError<GCU3Tags.Network>("TokenInfo request failed: " + request.error);
                    IDrasarioLogger.LogError<GCU3Tags.Network>(request.downloadHandler.text);
                    return new ServiceResponse<ValidateTokenResponseDTO, TokenInfoError>(TokenInfoError.UNKNOWN);
                }
            }
        }

        private static string ParameterizedRessourcePath(string token)
        {
            var parameterPart = "?token=" + token;
            return API_URL + parameterPart;
        }

        /// <summary>
        /// Implicit numbering makes UNKNOWN the value 0 and therefore the enum's default.
        /// </summary>
        public enum TokenInfoError
        {
            UNKNOWN,
            BODY_MALFORMED,
            UNEXPECTED_ERROR
        }
    }
}
