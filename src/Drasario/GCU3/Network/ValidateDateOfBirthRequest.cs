/*
 * Checks a date of birth against the accounts service's minimal-age rule and returns a
 * ServiceResponse carrying a ValidateDateOfBirthResponseDTO and, on failure, a
 * ValidateDateOfBirthError. Perform posts the stored DTO as JSON and lets the inherited
 * TryGetNetworkError answer first. A 400 reply is the only case that reads the error body. Its
 * code string is translated by ToErrorCode, and its code and reason are copied into a response
 * DTO, so the caller gets both the enum value and the server's wording.
 */
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Libraries.Network;
using UnityEngine;
using UnityEngine.Networking;

namespace Drasario.GCU3.Network
{
    public sealed class ValidateDateOfBirthRequest : AbstractDorvoliaAccessRequest
    {
        private const string API_URL = "https://accounts-service.example/v2/user/validate/minimalAge";
        /// <summary>
        /// Serialized by JsonUtility when Perform runs, so only the fields JsonUtility can
        /// serialize are sent.
        /// </summary>
        private ValidateDateOfBirthRequestDTO _requestBody;

        public ValidateDateOfBirthRequest(ValidateDateOfBirthRequestDTO requestDTO) : base(true)
        {
            _requestBody = requestDTO;
        }

        public async Task<ServiceResponse<ValidateDateOfBirthResponseDTO, ValidateDateOfBirthError>> Perform()
        {

            //Convert to Json
            var jsonBody = JsonUtility.ToJson(_requestBody);

            //Create the request
            using (UnityWebRequest request = new UnityWebRequest(API_URL, UnityWebRequest.kHttpVerbPOST))
            {
                // The JSON is handed to the inherited PrepareBodyRequest before sending, the same
                // order the other POST and PUT requests here follow.
                PrepareBodyRequest(request, jsonBody);
                await request.SendWebRequest();

                // When the helper returns true, its response ends Perform before the result is
                // checked.
                if (TryGetNetworkError(request, out ServiceResponse<ValidateDateOfBirthResponseDTO, ValidateDateOfBirthError> serviceResponse))
                    return serviceResponse;

                if (request.result == UnityWebRequest.Result.Success)
                {
                    IDrasarioLogger.LogDebug<GCU3Tags.Network>("TokenInfo request success!");
                    var resultResponse = JsonUtility.FromJson<ValidateDateOfBirthResponseDTO>(request.downloadHandler.text);
                    return new ServiceResponse<ValidateDateOfBirthResponseDTO, ValidateDateOfBirthError>(resultResponse);
                }
                else if (request.result == UnityWebRequest.Result.ProtocolError)
                {
                    IDrasarioLogger.LogDebug<GCU3Tags.Network>("TokenInfo request failed: " + request.error);
                    // 500 gives UNEXPECTED_ERROR with no data, 400 is parsed further below, and
                    // any other status gives UNKNOWN.
                    if (request.responseCode == 500)
                    {
                        return new ServiceResponse<ValidateDateOfBirthResponseDTO, ValidateDateOfBirthError>(ValidateDateOfBirthError.UNEXPECTED_ERROR);
                    }
                    else if (request.responseCode == 400)
                    {
                        // The body is read as a DorvoliaCodeReasonErrorResponseDTO whose message
                        // holds code and reason strings. For example, code "min_age" leads to
                        // MIN_AGE, and that same code and reason are repeated in data.
                        var errorResponse = JsonUtility.FromJson<DorvoliaCodeReasonErrorResponseDTO>(request.downloadHandler.text);
                        var validateDateOfBirthResponse = new ValidateDateOfBirthResponseDTO()
                        {
                            data = new ValidateDateOfBirthResponseData()
                            {
                                code = errorResponse.message.code,
                                reason = errorResponse.message.reason
                            }
                        };
                        // This branch passes both the mapped error and the response DTO, while the
                        // other failure branches pass only an error, so it is the only failure
                        // that gives the caller the server's code and reason.
                        return new ServiceResponse<ValidateDateOfBirthResponseDTO, ValidateDateOfBirthError>(ToErrorCode(errorResponse.message.code), validateDateOfBirthResponse);
                    }
                    else
                    {
                        return new ServiceResponse<ValidateDateOfBirthResponseDTO, ValidateDateOfBirthError>(ValidateDateOfBirthError.UNKNOWN);
                    }
                }
                else
                {
                    IDrasarioLogger.LogError<GCU3Tags.Network>("TokenInfo request failed: " + request.error);
                    IDrasarioLogger.LogError<GCU3Tags.Network>(request.downloadHandler.text);
                    return new ServiceResponse<ValidateDateOfBirthResponseDTO, ValidateDateOfBirthError>(ValidateDateOfBirthError.UNKNOWN);
                }
            }
        }

        

        /// <summary>
        /// Matches the server's code exactly and case-sensitively. "Min_Age" or any code not listed
        /// is logged at debug level and becomes UNKNOWN.
        /// </summary>
        private ValidateDateOfBirthError ToErrorCode(string errorCode)
        {
            switch (errorCode)
            {
                case "invalid_date":
                    return ValidateDateOfBirthError.INVALID_DATE;
                case "min_age":
                    return ValidateDateOfBirthError.MIN_AGE;
                case "dob_required":
                    return ValidateDateOfBirthError.DOB_REQUIRED;
                case "country_id_required":
                    return ValidateDateOfBirthError.COUNTRY_ID_REQUIRED;
                default:
                    IDrasarioLogger.LogDebug<GCU3Tags.Network>("Unknown error code for CreatUserReqest: " + errorCode);
                    return ValidateDateOfBirthError.UNKNOWN;
            }
        }

        /// <summary>
        /// UNKNOWN is 0 and so the default. UNEXPECTED_ERROR is set only for a 500 status;
        /// ToErrorCode never returns it.
        /// </summary>
        public enum ValidateDateOfBirthError
        {
            UNKNOWN,
            MIN_AGE,
            INVALID_DATE,
            DOB_REQUIRED,
            COUNTRY_ID_REQUIRED,
            UNEXPECTED_ERROR
        }

    }
}
