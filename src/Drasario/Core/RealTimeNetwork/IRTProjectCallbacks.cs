/*
 * Declares callbacks for a real-time session: connection, typed and physics messages, and players
 * joining or leaving, each passed as PlayerDataType implementing IRTPlayerData.
 */
namespace Drasario.Core.RealTimeNetwork
{
    public interface IRTProjectCallbacks<PlayerDataType> where PlayerDataType : IRTPlayerData
    {
        void OnConnected(byte[] rawGameInfo);
        void OnMessageReceived(byte messageType, byte[] rawMessageContent);
        void OnPhysicsMessageReceived(byte fromPlayerId, byte[] content);
        void OnDisconnected();
        void OnPlayerConnected(byte playerId, PlayerDataType playerData);
        void OnPlayerDisconnected(byte playerId, PlayerDataType playerData);
    }
}
