/*
 * Builds the unsecured JSON login call to the login endpoint. Setting the DTO serializes it to
 * UTF-8 bytes on the HTTP request, the reply is parsed into a LoginResponseDTO, and offline mode
 * gets an empty response.
 */
using System.Text;

namespace Drasario.Core.Network
{
    public class JsonLoginRequest : ApplicationRequest<LoginRequestDTO, LoginResponseDTO>
    {
        public JsonLoginRequest(string drasarioLogin)
            : base(SecurityLevel.None, RequestConfiguration.Json)
        {
            RequestData = new LoginRequestDTO(drasarioLogin);
            AllowDirectExecution = true;
        }

        public override LoginRequestDTO RequestData
        {
            set
            {
                base.RequestData = value;

                // Reads back through the getter so the body matches what the base setter stored;
                // null data or an empty JSON string both leave the body null.
                if (RequestData != null)
                {
                    var json = RequestData.ToJsonString();
                    if (!string.IsNullOrEmpty(json))
                        HttpRequest.RequestData = Encoding.UTF8.GetBytes(json);
                    else
                        HttpRequest.RequestData = null;
                }
                else
                {
                    HttpRequest.RequestData = null;
                }
            }
        }

        public override string Endpoint => EngineUrlPaths.LOGIN;

        public override LoginResponseDTO BuildOfflineResponse()
        {
            return new LoginResponseDTO();
        }
        public override void ParseResponse()
        {
            // Parsing uses the manager's JSON library, so the singleton must exist when the reply
            // arrives.
            ResponseData = INetworkManager.Instance.JsonLib.ToObject<LoginResponseDTO>(HttpRequest.ResponseDataAsString);
        }
    }
}
