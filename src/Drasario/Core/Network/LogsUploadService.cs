/*
 * Uploads a log file in two steps: it first asks the server for an upload URL for the file name,
 * then sends the bytes to that URL. The second step runs only after the first succeeds. A failure
 * at either step is logged with the file name and, when present, the HTTP code and message, and
 * the method returns false.
 */
using System.Reflection;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Core.Savegame;

namespace Drasario.Core.Network
{
    public class LogsUploadService : AbstractNetworkService<LogsUploadService>
    {
        public async Task<bool> UploadLogFile(byte[] logData, string fileName)
        {
            var getUrlResult      = new LogsUploadURLRequestDTO(fileName);
            var urlRequestResult  = await new LogsUploadURLRequest(getUrlResult).Perform();
            if(!urlRequestResult.IsSuccess)
            {
                IDrasarioLogger.LogError<CoreTags.Network>(GetType().Name,
                                                       "Could not retrieve URL to upload log file " + fileName);
                // Error details can be absent, so only the general message is logged in that case.
                if(urlRequestResult.Error != null)
                {
                    IDrasarioLogger.LogError<CoreTags.Network>(GetType().Name,
                                                           $"Error : HTTP {urlRequestResult.Error.HttpCode} : {urlRequestResult.Error.Message}");
                }

                return false;
            }
            
            // The bytes go straight to the returned URL and not through the server URL, so the
            // server decides where the file is stored.
            var uploadRequest      = new S3FileUploadRequest(urlRequestResult.Response.url);
            var uploadRequestResult  = await uploadRequest.Perform(logData);
            if(!uploadRequestResult.IsSuccess)
            {
                IDrasarioLogger.LogError<CoreTags.Network>(GetType().Name,
                                                       "Could not upload log file " + fileName);
                if(uploadRequestResult.Error != null)
                {
                    IDrasarioLogger.LogError<CoreTags.Network>(GetType().Name,
                                                           $"Error : HTTP {uploadRequestResult.Error.HttpCode} : {uploadRequestResult.Error.Message}");
                }
                
                return false;
            }
            
            return true;
        }
    }
}
