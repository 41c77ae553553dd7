/*
 * Checks with the account service whether an e-mail address belongs to a confirmed account. The
 * constructor stores the address, and Perform puts it into a GET query, sends the request and maps
 * the outcome to a ServiceResponse. On success that response holds a parsed
 * DorvoliaBoolResponseDTO; otherwise it holds one AccountConfirmationVerificationError value. Each
 * instance holds a single address and shares no state, and DorvoliaService creates a new one for
 * every call.
 */
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Libraries.Network;
using UnityEngine;
using UnityEngine.Networking;

namespace Drasario.GCU3.Network
{
    /// <summary>
    /// Asks whether the account of an e-mail address has been confirmed (payload true when it is); a 404 means no account has that address.
    /// </summary>
    public class AccountConfirmationVerificationRequest : AbstractDorvoliaAccessRequest
    {
        private const string API_URL = UrlPaths.DORVOLIA_BASE_PATH + UrlPaths.USER + UrlPaths.ACCOUNT_CONFIRMATION_VERIFICATION;
        private string _emailParameter;

        public AccountConfirmationVerificationRequest(string email) : base(true)
        {
            _emailParameter = email;
        }

        public async Task<ServiceResponse<DorvoliaBoolResponseDTO, AccountConfirmationVerificationError>> Perform()
        {
            // The using declaration keeps the request alive until Perform returns, so every branch
            // below can still read downloadHandler.text before the request is disposed.
            using var request = UnityWebRequest.Get(ParameterizedRessourcePath(_emailParameter));
            // This runs before SendWebRequest because a UnityWebRequest can't be altered once it
            // has been sent.
            PreparRequestWithAccessToken(request);
            await request.SendWebRequest();

            // This is checked before result is examined, so whatever TryGetNetworkError reports
            // skips the status mapping below.
            if (TryGetNetworkError(request, out ServiceResponse<DorvoliaBoolResponseDTO, AccountConfirmationVerificationError> error))
            {
                return error;
            }

            if (request.result == UnityWebRequest.Result.Success)
            {
                IDrasarioLogger.LogDebug<GCU3Tags.Network>("AccountConfirmationVerificationRequest success!");
                // JsonUtility fills only the fields whose names match the reply, and a field
                // absent from the body keeps its default value.
                return new ServiceResponse<DorvoliaBoolResponseDTO, AccountConfirmationVerificationError>(JsonUtility.FromJson<DorvoliaBoolResponseDTO>(request.downloadHandler.text));
            }
            if (request.result == UnityWebRequest.Result.ProtocolError)
            {
                IDrasarioLogger.LogDebug<GCU3Tags.Network>("AccountConfirmationVerificationRequest failed: " + request.error);
                // Status codes are tested one at a time, and any other protocol error, for example
                // 403, ends as UNKNOWN.
                if (request.responseCode == 500)
                {
                    return new ServiceResponse<DorvoliaBoolResponseDTO, AccountConfirmationVerificationError>(AccountConfirmationVerificationError.UNEXPECTED_ERROR, null);
                }
                if (request.responseCode == 404)
                {
                    return new ServiceResponse<DorvoliaBoolResponseDTO, AccountConfirmationVerificationError>(AccountConfirmationVerificationError.NOT_FOUND, null);
                }
                if (request.responseCode == 400)
                {
                    return new ServiceResponse<DorvoliaBoolResponseDTO, AccountConfirmationVerificationError>(AccountConfirmationVerificationError.BODY_MALFORMED, null);
                }
                return new ServiceResponse<DorvoliaBoolResponseDTO, AccountConfirmationVerificationError>(AccountConfirmationVerificationError.UNKNOWN, null);
            }

            // This is reached for any result that is neither Success nor ProtocolError and was not
            // caught by TryGetNetworkError. Both the error and the raw body are logged at error
            // level.
            IDrasarioLogger.LogError<GCU3Tags.Network>("AccountConfirmationVerificationRequest failed: " + request.error);
            IDrasarioLogger.LogError<GCU3Tags.Network>(request.downloadHandler.text);
            return new ServiceResponse<DorvoliaBoolResponseDTO, AccountConfirmationVerificationError>(AccountConfirmationVerificationError.UNKNOWN, null);
        }

        private static string ParameterizedRessourcePath(string email)
        {
            // Escaped so '+', '&' or '=' in an address don't break or add query parameters.
            return API_URL + "?email=" + UnityWebRequest.EscapeURL(email);
        }

        public enum AccountConfirmationVerificationError
        {
            /// <summary>
            /// As the first member it is zero, the enum's default value.
            /// </summary>
            UNKNOWN,
            BODY_MALFORMED,
            NOT_FOUND,
            UNEXPECTED_ERROR
        }
    }
}
