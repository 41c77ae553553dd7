/*
 * A login request that serializes itself to a JSON string through ToJson.
 */
namespace Drasario.GCU3.Network
{
    public interface ILoginRequest
    {
        string ToJson();
    }
}
