/*
 * Posts a JSON string supplied by the caller to the analytics endpoint and returns the reply
 * parsed as a DorvoliaBaseResponseDTO. Unlike the other requests here, it maps no errors: success
 * or failure only changes the debug log line.
 */
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Libraries.Network;
using UnityEngine;
using UnityEngine.Networking;

namespace Drasario.GCU3.Network
{
    public class SendAnalyticsRequest : AbstractDorvoliaAccessRequest
    {
        private const string API_URL = "https://accounts-service.example/v2/analytics";
        private string _jsonBody;

        public SendAnalyticsRequest(string jsonBody) : base(true)
        {
            _jsonBody = jsonBody;
        }

        public async Task<DorvoliaBaseResponseDTO> Perform()
        {

            //Create the request
            using (UnityWebRequest request = new UnityWebRequest(API_URL, UnityWebRequest.kHttpVerbPOST))
            {
                // The string is passed on unchanged; nothing here checks that it is valid JSON.
                PrepareBodyRequest(request, _jsonBody);
                await request.SendWebRequest();

                if (request.result == UnityWebRequest.Result.Success)
                {
                    IDrasarioLogger.LogDebug<GCU3Tags.Network>("SendAnalytics request success!");
                }
                else
                {
                    IDrasarioLogger.LogDebug<GCU3Tags.Network>("SendAnalytics request failed: " + request.error);
                }
                // Logging and parsing run on both success and failure, so the caller gets whatever
                // the response body deserializes to, with no status or error value attached.
                IDrasarioLogger.LogDebug<GCU3Tags.Network>(request.downloadHandler.text);
                return JsonUtility.FromJson<DorvoliaBaseResponseDTO>(request.downloadHandler.text);
            }
        }
    }
}
