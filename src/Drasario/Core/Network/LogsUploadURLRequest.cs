/*
 * Defines the request and response bodies used to ask the server where a log should be uploaded.
 * It also defines the request that sends the file name to the logs upload URL endpoint without
 * security.
 */
using Drasario.Core.Savegame;
using UnityEngine;

namespace Drasario.Core.Network
{
    public class LogsUploadURLRequestDTO : RuntimeJsonDTO
    {
        public string fileName;

        public LogsUploadURLRequestDTO()
        { }

        public LogsUploadURLRequestDTO(string fileName)
        {
            this.fileName = fileName;
        }
    }

    public class LogsUploadURLResponseDTO : RuntimeJsonDTO
    {
        public string url;

        public LogsUploadURLResponseDTO()
        { }

        public LogsUploadURLResponseDTO(string url)
        {
            this.url = url;
        }
    }
    
    public class LogsUploadURLRequest : RunTimeJsonRequest<LogsUploadURLRequestDTO, LogsUploadURLResponseDTO, RetryableErrorDTO>
    {
        public override string Endpoint => EngineUrlPaths.LOGS_UPLOAD_URL;
        
        public LogsUploadURLRequest(LogsUploadURLRequestDTO request) : base(request)
        {
            // Security is set after the base constructor has stored the request body, and direct
            // execution is allowed.
            Security = SecurityLevel.None;
            AllowDirectExecution = true;
        }

        /// <summary>
        /// Returns a response with a fixed loopback URL, so callers get a non-null url without
        /// contacting the server.
        /// </summary>
        public override LogsUploadURLResponseDTO BuildOfflineResponse()
        {
            return new LogsUploadURLResponseDTO("http://127.0.0.1/fake-upload-url");
        }
    }
}
