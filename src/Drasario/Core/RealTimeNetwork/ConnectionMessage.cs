using System;
using System.Text;

namespace Drasario.Core.RealTimeNetwork
{
    /// <summary>
    /// Layout: [session id length][UTF-8 session id][definition length][definition].
    /// </summary>
    public struct ConnectionMessage : IOutMessage
    {
        private string _playerSessionId;
        private byte[] _playerDefinition;

        public ConnectionMessage(string playerSessionId,
                                 byte[] playerDefinition)
        {
            _playerSessionId = playerSessionId;
            _playerDefinition = playerDefinition;
        }
        
        public byte[] ToBytes()
        {
            var playerDefinitionLength = _playerDefinition == null ? 0 : _playerDefinition.Length;
            
            //Convert playerSessionId to bytes
            var sessionIdBytes         = Encoding.UTF8.GetBytes(_playerSessionId);
            var sessionIdLength        = sessionIdBytes.Length;

            //Compute total message byte array size
            var totalLength            = 1 + sessionIdLength + 1 + playerDefinitionLength;

            //Instantiate message byte array
            var data                   = new byte[totalLength];
            
            //Fill array with corresponding bytes
            ushort offset = 0;
            
            //Write playerSessionId length this allow to know how many bytes correspond to the playerSessionId in the
            //overall byte array
            data[offset] = (byte)sessionIdLength;
            offset++;
            
            //Fill/Write playerSessionId data
            Array.Copy(sessionIdBytes, 0, data, offset, sessionIdLength);
            offset += (ushort)sessionIdLength;
            
            //Write playerDefinition length this allow to know how many bytes correspond to the playerDefinition in the
            //overall byte array
            data[offset] = (byte)playerDefinitionLength;
            offset++;
            
            //Fill/Write playerDefinition
            if(playerDefinitionLength>0)
                Array.Copy(_playerDefinition, 0, data, offset, playerDefinitionLength);
            
            return data;
        }

        public byte Type()
        {
            return MessageType.CONNECTION;
        }
    }
}
