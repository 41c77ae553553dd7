/*
 * Sends JSON serialization and response parsing through the JsonLib of the scene's INetworkManager
 * singleton, so that library's settings apply to every derived DTO.
 */
using Newtonsoft.Json;

namespace Drasario.Core.Network
{
    public abstract class RuntimeJsonDTO : JsonDTO
    {
        public override string ToJsonString()
        {
            var json = BaseSceneSingleton<INetworkManager, SingletonNotAutoCreatable>.Instance.JsonLib.ToJsonString(this);
            return json;
        }

        protected override T ToResponseObject<T>(string json)
        {
            return BaseSceneSingleton<INetworkManager, SingletonNotAutoCreatable>.Instance.JsonLib.ToObject<T>(json);
        }
    }
}
