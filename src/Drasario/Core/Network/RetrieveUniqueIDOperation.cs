/*
 * Fetches integer ids from the unique id server by requesting the configured base URL followed by
 * the count, with an API key header. The single-id variant always asks for one and returns the
 * first id or -1. The batch variant returns the parsed array on HTTP success and null otherwise.
 */
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Libraries.Network;
using Debug = UnityEngine.Debug;

namespace Drasario.Core.Network
{
    public static class RetrieveUniqueIDOperation
    {
        private const string UNIQUE_ID_API_KEY_VALUE = "YOUR_UNIQUE_ID_API_KEY";
        private const string UNIQUE_ID_API_KEY_HEADER_NAME = "X-Api-Key";
        
        public static async Task<int> GetUniqueId()
        {
            var request = new UnityHttpRequest(INetworkManager.Instance.UniqueIdServerApiUrl + "/" + 1);
            request.SetHeader(UNIQUE_ID_API_KEY_HEADER_NAME, UNIQUE_ID_API_KEY_VALUE);

            await request.Get();
            // The body is parsed before the success check, so an error body goes through the same
            // parsing; the DTO leaves Ids null when it finds no entries.
            var dto = new UniqueIdResponseDTO(request.ResponseDataAsString);
            
            if (request.IsSuccess && dto.Ids != null)
            {
                return dto.Ids[0];
            }
            
            Logger.LogError(nameof(RetrieveUniqueIDOperation), "Retrieve ID operation has failed with error: " + request.ResponseCode);
            return -1;
        }
        
        public static async Task<int[]> GetUniqueIds(byte wantedIdsCount)
        {
            // A byte count keeps the requested number between 0 and 255.
            var request = new UnityHttpRequest(INetworkManager.Instance.UniqueIdServerApiUrl + "/" + wantedIdsCount);
            request.SetHeader(UNIQUE_ID_API_KEY_HEADER_NAME, UNIQUE_ID_API_KEY_VALUE);

            await request.Get();
            var dto = new UniqueIdResponseDTO(request.ResponseDataAsString);
            
            // Only HTTP success is checked here, so a successful reply with no ids also yields
            // null.
            if (request.IsSuccess)
            {
                return dto.Ids;
            }
            
            Logger.LogError(nameof(RetrieveUniqueIDOperation), "Retrieve ID operation has failed with error: " + request.ResponseCode);
            return null;
        }
    }
}
