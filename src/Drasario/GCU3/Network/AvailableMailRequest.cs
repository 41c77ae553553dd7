/*
 * Asks the account service whether an e-mail address is still free. The address given to the
 * constructor is escaped into a GET query and Perform sends it. The reply becomes a
 * ServiceResponse carrying either a parsed DorvoliaBoolResponseDTO or an AvailableMailError.
 */
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Libraries.Network;
using UnityEngine;
using UnityEngine.Networking;

namespace Drasario.GCU3.Network
{
    /// <summary>
    /// Asks whether an e-mail address is still free for a new account (payload true when it is).
    /// </summary>
    public class AvailableMailRequest : AbstractDorvoliaAccessRequest
    {
        private const string API_URL = UrlPaths.DORVOLIA_BASE_PATH + UrlPaths.USER + UrlPaths.AVAILABLE_EMAIL;
        private string _emailParameter;

        public AvailableMailRequest(string email) : base(true)
        {
            _emailParameter = email;
        }

        public async Task<ServiceResponse<DorvoliaBoolResponseDTO, AvailableMailError>> Perform()
        {
            using var request = UnityWebRequest.Get(ParameterizedRessourcePath(_emailParameter));
            // This is set up before SendWebRequest because the request can't be changed after it
            // is sent.
            PreparRequestWithAccessToken(request);
            await request.SendWebRequest();

            if (TryGetNetworkError(request, out ServiceResponse<DorvoliaBoolResponseDTO, AvailableMailError> error))
            {
                return error;
            }

            if (request.result == UnityWebRequest.Result.Success)
            {
                IDrasarioLogger.LogDebug<GCU3Tags.Network>("AvailableMailRequest success!");
                // The parsed payload is returned unchanged, so callers read availability from the
                // DTO, not from the status code.
                return new ServiceResponse<DorvoliaBoolResponseDTO, AvailableMailError>(JsonUtility.FromJson<DorvoliaBoolResponseDTO>(request.downloadHandler.text));
            }
            if (request.result == UnityWebRequest.Result.ProtocolError)
            {
                IDrasarioLogger.LogDebug<GCU3Tags.Network>("AvailableMailRequest failed: " + request.error);
                // Only 500 and 400 are mapped. Unlike the confirmation check, a 404 has no value
                // of its own here and becomes UNKNOWN.
                if (request.responseCode == 500)
                {
                    return new ServiceResponse<DorvoliaBoolResponseDTO, AvailableMailError>(AvailableMailError.UNEXPECTED_ERROR, null);
                }
                if (request.responseCode == 400)
                {
                    return new ServiceResponse<DorvoliaBoolResponseDTO, AvailableMailError>(AvailableMailError.BODY_MALFORMED, null);
                }
                return new ServiceResponse<DorvoliaBoolResponseDTO, AvailableMailError>(AvailableMailError.UNKNOWN, null);
            }

            // Any remaining result lands here and is logged at error level together with the raw
            // reply body.
            IDrasarioLogger.LogError<GCU3Tags.Network>("AvailableMailRequest failed: " + request.error);
            IDrasarioLogger.LogError<GCU3Tags.Network>(request.downloadHandler.text);
            return new ServiceResponse<DorvoliaBoolResponseDTO, AvailableMailError>(AvailableMailError.UNKNOWN, null);
        }

        private static string ParameterizedRessourcePath(string email)
        {
            // Escaped so '+', '&' or '=' in an address don't break or add query parameters.
            return API_URL + "?email=" + UnityWebRequest.EscapeURL(email);
        }

        public enum AvailableMailError
        {
            /// <summary>
            /// It is zero, the enum's default, and is the catch-all for any unmapped outcome.
            /// </summary>
            UNKNOWN,
            BODY_MALFORMED,
            UNEXPECTED_ERROR
        }
    }
}
