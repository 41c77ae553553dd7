/*
 * Player data that fills itself from a raw byte array through From.
 */
namespace Drasario.Core.RealTimeNetwork
{
    public interface IRTPlayerData
    {
        void From(byte[] rawPlayerData);
    }
}
