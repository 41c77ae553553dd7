/*
 * Asks the account service whether an email address is well formed by posting a JSON body, and
 * turns the reply into a ServiceResponse. A network error reported by the base class's check is
 * returned first. A success body is parsed into the response DTO. HTTP 400 bodies are parsed and
 * their code string is mapped to the error enum, while 500 and every other outcome map to fixed
 * error values.
 */
namespace Drasario.GCU3.Network
{
    using System.Threading.Tasks;
    using Drasario.Common;
    using Drasario.Libraries.Network;
    using UnityEngine;
    using UnityEngine.Networking;

    public sealed class ValidateEmailFormatRequest : AbstractDorvoliaAccessRequest
    {
        #region Enums
        public enum ValidateEmailFormatError
        {
            UNKNOWN,
            EMAIL_INVALID,
            EMAIL_REQUIRED,
            UNEXPECTED_ERROR
        }
        #endregion

        #region Variables
        /// <summary>
        /// The same address that UrlPaths builds from DORVOLIA_BASE_PATH + USER +
        /// VALIDATE_EMAIL_FORMAT, written out in full.
        /// </summary>
        private const string API_URL = "https://account-service.example/v2/user/validate/email";

        private ValidateEmailFormatRequestDTO _requestBody;
        #endregion

        #region Constructor
        public ValidateEmailFormatRequest(ValidateEmailFormatRequestDTO requestDTO) : base(true)
        {
            _requestBody = requestDTO;
        }
        #endregion

        #region Functions
        public async Task<ServiceResponse<ValidateEmailFormatResponseDTO, ValidateEmailFormatError>> Perform()
        {
            string jsonBody = JsonUtility.ToJson(_requestBody);
            // The using block disposes the web request on every return path, including the early
            // network-error return.
            using (UnityWebRequest webRequest = new UnityWebRequest(API_URL, UnityWebRequest.kHttpVerbPOST))
            {
                PrepareBodyRequest(webRequest, jsonBody);
                await webRequest.SendWebRequest();

                // When the base helper reports a network error, its prepared response is returned
                // and nothing below runs.
                if (TryGetNetworkError(webRequest, out ServiceResponse<ValidateEmailFormatResponseDTO, ValidateEmailFormatError> networkErrorResponse)) return networkErrorResponse;

                if (webRequest.result == UnityWebRequest.Result.Success)
                {
                    IDrasarioLogger.LogDebug<GCU3Tags.Network>("TokenInfo request success!");
                    ValidateEmailFormatResponseDTO responseDTO = JsonUtility.FromJson<ValidateEmailFormatResponseDTO>(webRequest.downloadHandler.text);
                    return new ServiceResponse<ValidateEmailFormatResponseDTO, ValidateEmailFormatError>(responseDTO);
                }

                if (webRequest.result == UnityWebRequest.Result.ProtocolError)
                {
                    IDrasarioLogger.LogDebug<GCU3Tags.Network>($"TokenInfo request failed: {webRequest.error}");
                    // Status mapping: 500 gives UNEXPECTED_ERROR with no body. 400 parses the body
                    // and maps its Code, so "email_invalid" becomes EMAIL_INVALID. Any other
                    // protocol status, such as 404, gives UNKNOWN.
                    if (webRequest.responseCode == 500)
                    {
                        return new ServiceResponse<ValidateEmailFormatResponseDTO, ValidateEmailFormatError>(ValidateEmailFormatError.UNEXPECTED_ERROR);
                    }
                    if (webRequest.responseCode == 400)
                    {
                        ValidateEmailFormatResponseDTO validateEmailFormatResponseDTO = JsonUtility.FromJson<ValidateEmailFormatResponseDTO>(webRequest.downloadHandler.text);
                        ValidateEmailFormatError errorCode = ToErrorCode(validateEmailFormatResponseDTO.Code);
                        // The parsed body is kept on the failure response so it can be read
                        // alongside the error code.
                        return new ServiceResponse<ValidateEmailFormatResponseDTO, ValidateEmailFormatError>(errorCode, validateEmailFormatResponseDTO);
                    }
                    return new ServiceResponse<ValidateEmailFormatResponseDTO, ValidateEmailFormatError>(ValidateEmailFormatError.UNKNOWN);
                }

                // Reached for result values other than Success and ProtocolError, such as
                // ConnectionError or DataProcessingError, when the network-error check above did
                // not already return.
                IDrasarioLogger.LogError<GCU3Tags.Network>($"TokenInfo request failed: {webRequest.error}");
                IDrasarioLogger.LogError<GCU3Tags.Network>(webRequest.downloadHandler.text);

                return new ServiceResponse<ValidateEmailFormatResponseDTO, ValidateEmailFormatError>(ValidateEmailFormatError.UNKNOWN);
            }
        }

        /// <summary>
        /// Maps the service's error code strings to the enum. Unrecognised strings, including null,
        /// fall to the default branch and give UNKNOWN with a debug log.
        /// </summary>
        private ValidateEmailFormatError ToErrorCode(string errorCode)
        {
            switch (errorCode)
            {
                case "email_required":
                    return ValidateEmailFormatError.EMAIL_REQUIRED;
                case "email_invalid":
                    return ValidateEmailFormatError.EMAIL_INVALID;
                default:
                    IDrasarioLogger.LogDebug<GCU3Tags.Network>("Unknown error code for ValidateEmailFormatRequest: " + errorCode);
                    return ValidateEmailFormatError.UNKNOWN;
            }
        }
        #endregion
    }
}
