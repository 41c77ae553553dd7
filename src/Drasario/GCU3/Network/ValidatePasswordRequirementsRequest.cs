/*
 * Checks a password against the account service's rules. The constructor keeps the request DTO,
 * and Perform posts it as JSON and maps the reply. Success returns the parsed response DTO and a
 * 500 returns UNEXPECTED_ERROR. A 400 returns both the parsed DTO and one error code, which
 * ToErrorCode picks from the reply's Codes list. Network failures are returned through
 * TryGetNetworkError before any of this.
 */
namespace Drasario.GCU3.Network
{
    using System.Threading.Tasks;
    using Drasario.Common;
    using Drasario.Libraries.Network;
    using UnityEngine;
    using UnityEngine.Networking;

    /// <summary>
    /// Posts a password to the account service and turns the reply into a success or a password
    /// error code.
    /// </summary>
    public sealed class ValidatePasswordRequirementsRequest : AbstractDorvoliaAccessRequest
    {
        #region Enums
        /// <summary>
        /// The values are sequential, not single bits, so OR-ing two of them does not keep both.
        /// For example TOO_SHORT (1) | NO_LOWERCASE (2) gives 3, the same value as NO_UPPERCASE.
        /// </summary>
        public enum ValidatePasswordRequirementsError : byte
        {
            /// <summary>
            /// Zero, the enum default, is used for an empty or unrecognised code list and for
            /// unmapped statuses alike.
            /// </summary>
            UNKNOWN = 0,
            PASSWORD_TOO_SHORT = 1,
            PASSWORD_NO_LOWERCASE = 2,
            PASSWORD_NO_UPPERCASE = 3,
            PASSWORD_NO_DIGIT = 4,
            PASSWORD_NO_SPECIAL_CHARS = 5,
            PASSWORD_REQUIRED = 6,
            UNEXPECTED_ERROR = 7
        }
        #endregion

        #region Variables
        /// <summary>
        /// The full address is fixed here, whereas the other requests build theirs from UrlPaths.
        /// </summary>
        private const string API_URL = "https://account-service.example/v2/user/validate/password";

        private ValidatePasswordRequirementsRequestDTO _requestBody;
        #endregion

        #region Constructor
        public ValidatePasswordRequirementsRequest(ValidatePasswordRequirementsRequestDTO requestDTO) : base(true)
        {
            _requestBody = requestDTO;
        }
        #endregion

        #region Functions
        public async Task<ServiceResponse<ValidatePasswordRequirementsResponseDTO, ValidatePasswordRequirementsError>> Perform()
        {
            string jsonBody = JsonUtility.ToJson(_requestBody);
            // The using block keeps the request undisposed until every branch has read the reply
            // body.
            using (UnityWebRequest webRequest = new UnityWebRequest(API_URL, UnityWebRequest.kHttpVerbPOST))
            {
                PrepareBodyRequest(webRequest, jsonBody);
                await webRequest.SendWebRequest();

                // This is returned first, before result is inspected.
                if (TryGetNetworkError(webRequest, out ServiceResponse<ValidatePasswordRequirementsResponseDTO, ValidatePasswordRequirementsError> networkErrorResponse)) return networkErrorResponse;

                if (webRequest.result == UnityWebRequest.Result.Success)
                {
                    IDrasarioLogger.LogDebug<GCU3Tags.Network>("TokenInfo request success!");
                    ValidatePasswordRequirementsResponseDTO responseDTO = JsonUtility.FromJson<ValidatePasswordRequirementsResponseDTO>(webRequest.downloadHandler.text);
                    return new ServiceResponse<ValidatePasswordRequirementsResponseDTO, ValidatePasswordRequirementsError>(responseDTO);
                }

                if (webRequest.result == UnityWebRequest.Result.ProtocolError)
                {
                    IDrasarioLogger.LogDebug<GCU3Tags.Network>($"TokenInfo request failed: {webRequest.error}");
                    // A 500 is checked before a 400, and any other status, for instance 401,
                    // becomes UNKNOWN with no payload.
                    if (webRequest.responseCode == 500)
                    {
                        return new ServiceResponse<ValidatePasswordRequirementsResponseDTO, ValidatePasswordRequirementsError>(ValidatePasswordRequirementsError.UNEXPECTED_ERROR);
                    }
                    if (webRequest.responseCode == 400)
                    {
                        // The error body is parsed with the same DTO as the success reply, so its
                        // Codes array is available to both the caller and the mapper.
                        ValidatePasswordRequirementsResponseDTO validatePasswordRequirementsResponseDTO = JsonUtility.FromJson<ValidatePasswordRequirementsResponseDTO>(webRequest.downloadHandler.text);
                        // A 400 reply can list several failed rules at once, so the whole Codes
                        // array is passed for mapping.
                        ValidatePasswordRequirementsError errorCode = ToErrorCode(validatePasswordRequirementsResponseDTO.Codes);
                        // Unlike every other failure here, the 400 response carries the parsed DTO
                        // alongside the code, so the caller can show every failed rule and not
                        // only the one that was chosen.
                        return new ServiceResponse<ValidatePasswordRequirementsResponseDTO, ValidatePasswordRequirementsError>(errorCode, validatePasswordRequirementsResponseDTO);
                    }
                    return new ServiceResponse<ValidatePasswordRequirementsResponseDTO, ValidatePasswordRequirementsError>(ValidatePasswordRequirementsError.UNKNOWN);
                }

                // Any other result not caught earlier ends here and is logged at error level
                // together with the raw body.
                IDrasarioLogger.LogError<GCU3Tags.Network>($"TokenInfo request failed: {webRequest.error}");
                IDrasarioLogger.LogError<GCU3Tags.Network>(webRequest.downloadHandler.text);

                return new ServiceResponse<ValidatePasswordRequirementsResponseDTO, ValidatePasswordRequirementsError>(ValidatePasswordRequirementsError.UNKNOWN);
            }
        }

        /// <summary>
        /// Keeps the last listed code, since the values cannot be combined. An empty array returns
        /// UNKNOWN (0), and so does any unrecognised code, which also discards whatever was read before it.
        /// </summary>
        private ValidatePasswordRequirementsError ToErrorCode(string[] errorCodes)
        {
            // This starting value stays UNKNOWN when the loop has nothing to read.
            ValidatePasswordRequirementsError validatePasswordRequirementsError = ValidatePasswordRequirementsError.UNKNOWN;
            // Each recognised code overwrites the previous one. For ["password_too_short",
            // "password_no_digit"] the value becomes 1, then 4, and PASSWORD_NO_DIGIT is returned.
            foreach (string errorCode in errorCodes)
            {
                switch (errorCode)
                {
                    case "password_too_short":
                        validatePasswordRequirementsError = ValidatePasswordRequirementsError.PASSWORD_TOO_SHORT;
                        break;
                    case "password_no_lowercase":
                        validatePasswordRequirementsError = ValidatePasswordRequirementsError.PASSWORD_NO_LOWERCASE;
                        break;
                    case "password_no_uppercase":
                        validatePasswordRequirementsError = ValidatePasswordRequirementsError.PASSWORD_NO_UPPERCASE;
                        break;
                    case "password_no_digit":
                        validatePasswordRequirementsError = ValidatePasswordRequirementsError.PASSWORD_NO_DIGIT;
                        break;
                    // The reply string is singular while the enum name is plural. Matching is
                    // exact and case-sensitive, so "password_no_special_chars" would hit the
                    // default case.
                    case "password_no_special_char":
                        validatePasswordRequirementsError = ValidatePasswordRequirementsError.PASSWORD_NO_SPECIAL_CHARS;
                        break;
                    case "password_required":
                        validatePasswordRequirementsError = ValidatePasswordRequirementsError.PASSWORD_REQUIRED;
                        break;
                    // For ["password_too_short", "x"] the first code sets the value to 1, then "x"
                    // returns UNKNOWN straight away.
                    default:
                        // Stops the loop at the first unrecognised code, so later codes in the
                        // array are never read.
                        IDrasarioLogger.LogDebug<GCU3Tags.Network>("Unknown error code for CreatUserReqest: " + errorCode);
                        return ValidatePasswordRequirementsError.UNKNOWN;
                }
            }

            // This is reached only when every code was recognised. UNEXPECTED_ERROR never comes
            // from this method, only from a 500.
            return validatePasswordRequirementsError;
        }
        #endregion
    }
}
