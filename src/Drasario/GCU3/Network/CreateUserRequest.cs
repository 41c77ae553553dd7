/*
 * Creates an account by POSTing the JSON-serialized CreateUserRequestDTO to the user endpoint. No
 * authorization header is added here. The base-class network check runs first. A success is parsed
 * into a CreateUserResponseDTO. Unlike the other requests, an HTTP error is not classified by
 * status: its body is parsed as a code/reason DTO, and ErrorCode turns that code string into a
 * CreateUserError.
 */
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Libraries.Network;
using UnityEngine;
using UnityEngine.Networking;

namespace Drasario.GCU3.Network
{
    public class CreateUserRequest : AbstractDorvoliaAccessRequest
    {
        private const string API_URL = "https://account-service.example/v2/user";

        private CreateUserRequestDTO _requestBody;

        public CreateUserRequest(CreateUserRequestDTO requestDTO) : base(true)
        {
            _requestBody = requestDTO;
        }

        public async Task<ServiceResponse<CreateUserResponseDTO, CreateUserError>> Perform()
        {
            // JsonUtility serializes only the fields it supports on the DTO, and that string is
            // the whole request body.
            var json = JsonUtility.ToJson(_requestBody);
            using var request = new UnityWebRequest(API_URL, "POST");
            PrepareBodyRequest(request, json);

            await request.SendWebRequest();

            // A response from the base check is returned before any result handling.
            if (TryGetNetworkError(request, out ServiceResponse<CreateUserResponseDTO, CreateUserError> error))
            {
                return error;
            }

            if (request.result == UnityWebRequest.Result.Success)
            {
                IDrasarioLogger.LogDebug<GCU3Tags.Network>("TokenInfo request success!");
                // A successful body is read directly into CreateUserResponseDTO; any field missing
                // from the JSON keeps its default value.
                return new ServiceResponse<CreateUserResponseDTO, CreateUserError>(JsonUtility.FromJson<CreateUserResponseDTO>(request.downloadHandler.text));
            }
            else if (request.result == UnityWebRequest.Result.ProtocolError)
            {
                IDrasarioLogger.LogDebug<GCU3Tags.Network>("TokenInfo request failed: " + request.error);
                // Every protocol error, whatever its status, is expected to carry a code/reason
                // body. If the body is empty or not JSON, the parse fails or message is null, and
                // the error is reported as UNKNOWN.
                DorvoliaCodeReasonErrorResponseDTO errorResponse = null;
                try
                {
                    // JsonUtility.FromJson throws ArgumentException on text that is not valid
                    // JSON; that case is caught below so that it becomes UNKNOWN instead of
                    // throwing out of Perform.
                    errorResponse = JsonUtility.FromJson<DorvoliaCodeReasonErrorResponseDTO>(request.downloadHandler.text);
                }
                catch (System.ArgumentException)
                {
                    IDrasarioLogger.LogDebug<GCU3Tags.Network>("TokenInfo error body could not be parsed: " + request.downloadHandler.text);
                }
                // The status code is never examined, so a 500 whose body carries "email_exists"
                // still yields EMAIL_EXISTS. The null-conditional chain passes null to ErrorCode
                // when the body or its message is absent.
                return new ServiceResponse<CreateUserResponseDTO, CreateUserError>(ErrorCode(errorResponse?.message?.code), null);
            }
            else
            {
                IDrasarioLogger.LogError<GCU3Tags.Network>("TokenInfo request failed: " + request.error);
                IDrasarioLogger.LogError<GCU3Tags.Network>(request.downloadHandler.text);
                return new ServiceResponse<CreateUserResponseDTO, CreateUserError>(CreateUserError.UNKNOWN, null);
            }
        }

        /// <summary>
        /// Maps the service's error code string to the enum. For example, "min_age" gives MIN_AGE.
        /// A null or unrecognized code hits the default case, is logged, and becomes UNKNOWN.
        /// </summary>
        private CreateUserError ErrorCode(string errorCode)
        {
            switch (errorCode)
            {
                case "forbidden_chars":
                    return CreateUserError.FORBIDEN_CHARS;
                case "email_exists":
                    return CreateUserError.EMAIL_EXISTS;
                case "username_exists":
                    return CreateUserError.USERNAME_EXISTS;
                case "min_age":
                    return CreateUserError.MIN_AGE;
                case "legals":
                    return CreateUserError.LEGALS;
                default:
                    IDrasarioLogger.LogDebug<GCU3Tags.Network>("Unknown error code for CreatUserReqest: " + errorCode);
                    return CreateUserError.UNKNOWN;
            }
        }

        /// <summary>
        /// UNKNOWN is value 0, so default(CreateUserError) is UNKNOWN.
        /// </summary>
        public enum CreateUserError
        {
            UNKNOWN,
            FORBIDEN_CHARS,
            EMAIL_EXISTS,
            USERNAME_EXISTS,
            MIN_AGE,
            LEGALS
        }
    }
}
