/*
 * Decodes a player-left message, whose first byte is the id of the departing player.
 */
namespace Drasario.Core.RealTimeNetwork
{
    public struct PlayerDisconnectedMessage
    {
        private byte _playerId;
        public byte PlayerId
        {
            get => _playerId;
            set => _playerId = value;
        }

        public PlayerDisconnectedMessage(byte[] rawMessage)
        {
            _playerId = rawMessage[0];
        }
    }
}
