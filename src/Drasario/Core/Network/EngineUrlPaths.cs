/*
 * Holds the endpoint paths that requests append to the server URL; the private constructor
 * prevents instances.
 */
namespace Drasario.Core.Network
{
    public class EngineUrlPaths
    {
        public const string LOGIN               = "/login";
        public const string CREATE_ACCOUNT      = "/create-account";
        public const string LOGS_UPLOAD_URL     = "/logs-upload-url";

        private EngineUrlPaths() {}
    }
}
