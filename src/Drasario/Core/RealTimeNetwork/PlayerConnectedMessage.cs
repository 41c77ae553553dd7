/*
 * Decodes a player-joined message: byte 0 is the player id, bytes 1 and 2 are a UInt16 length read
 * with BitConverter in machine byte order, and the player definition follows from byte 3.
 */
using System;

namespace Drasario.Core.RealTimeNetwork
{
    public struct PlayerConnectedMessage
    {
        private byte _playerId;
        private byte[] _playerDefinition;

        public byte   PlayerId
        {
            get => _playerId;
            set => _playerId = value;
        } 
        public byte[] PlayerDefinition
        {
            get => _playerDefinition;
            set => _playerDefinition = value;
        }

        public PlayerConnectedMessage(byte[] rawMessage)
        {
            _playerId = rawMessage[0];
            var dataLength = BitConverter.ToUInt16(rawMessage, 1);
            _playerDefinition = new byte[dataLength];
            Array.Copy(rawMessage, 3, _playerDefinition, 0, dataLength);
        }
    }
}
