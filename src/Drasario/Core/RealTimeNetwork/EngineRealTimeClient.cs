/*
 * Drives a client's session in a real-time game. It owns a RealTimeClientWrapper and, once the
 * transport connects, sends a ConnectionMessage built from the stored session id and player
 * definition. It counts as connected only when the server's GAME_INFO reply arrives. Incoming
 * messages are checked by HasValidLayout, then decoded into a per-player table keyed by player id,
 * and each change is handed to the project's IRTProjectCallbacks. Delete detaches from the wrapper
 * and drops every reference, after which the instance cannot be reused.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Libraries.RealTimeNetwork;

namespace Drasario.Core.RealTimeNetwork
{
    public class EngineRealTimeClient<PlayerDataType> where PlayerDataType : IRTPlayerData, new()
    {
        /// <summary>
        /// Application message types must be at least this value. Every engine type in MessageType
        /// lies below it, so SendReliable and SendUnreliable refuse engine messages, which are sent
        /// by their own paths instead.
        /// </summary>
        internal const byte APPLICATION_MESSAGE_TYPE_LOWER_BOUND = 21;
        
        /// <summary>
        /// Set only when GAME_INFO is received, not when the transport connects, and cleared on
        /// disconnect or Delete. The send methods refuse to send while it is false.
        /// </summary>
        private bool                                          _connected;
        private string                                        _applicationId;
        private string                                        _playerSessionId;
        private byte[]                                        _playerDefinition;
        private RealTimeClientWrapper                         _realTimeClient;
        private IRTProjectCallbacks<PlayerDataType>           _projectCallbacks;
        /// <summary>
        /// Player data keyed by server-assigned player id, including the local player added on
        /// GAME_INFO. It is null after Delete.
        /// </summary>
        private Dictionary<byte, PlayerDataType>              _players;

        public bool                                           IsConnected => _connected;
        /// <summary>
        /// These fall back to 0 once Delete has released the wrapper.
        /// </summary>
        public byte                                           LocalPlayerId => _realTimeClient?.LocalPlayerId ?? 0;
        public ulong                                          RTT => _realTimeClient?.RTT ?? 0;
        public ulong                                          ServerTime => _realTimeClient?.ServerTime ?? 0;
        public Dictionary<byte, PlayerDataType>               Players => _players;

        #region Boilerplate
        public EngineRealTimeClient(RealTimeClientConfiguration realTimeClientConfiguration, string applicationId, IRTProjectCallbacks<PlayerDataType> projectCallbacks)
        {
            _connected     = false;
            _applicationId = applicationId;

            _realTimeClient = new RealTimeClientWrapper(realTimeClientConfiguration);
            _realTimeClient.Connected += OnConnected;
            _realTimeClient.MessageReceived += OnMessageReceived;
            _realTimeClient.Disconnected += OnDisconnected;

            _projectCallbacks = projectCallbacks;
            _players          = new Dictionary<byte, PlayerDataType>();
        }
        #endregion
        public void Connect(string                                  host, 
                            int                                     port, 
                            string                                  userId, 
                            string                                  playerSessionId, 
                            byte[]                                  playerDefinition)
        {
            // Kept until OnConnected, which builds the ConnectionMessage from them after the
            // transport reports the connection.
            _playerSessionId  = playerSessionId;
            _playerDefinition = playerDefinition;
            
            _realTimeClient.Connect(host, port, _applicationId, userId);
        }

        public void SendReliable(IOutMessage outMessage)
        {
            if (!_connected)
            {
                IDrasarioLogger.LogError<CoreTags.RealTimeNetwork>(GetType().Name, "Attempting to send a message whilst not connected");
                return;
            }

            // For example, type 14 is below 21, so it is refused here with an error; this keeps
            // application traffic out of the engine's type range.
            if (outMessage.Type() < APPLICATION_MESSAGE_TYPE_LOWER_BOUND)
            {
                IDrasarioLogger.LogError<CoreTags.RealTimeNetwork>(GetType().Name, $"Invalid message type {outMessage.Type()}, message type should not be below {APPLICATION_MESSAGE_TYPE_LOWER_BOUND}");
                return;
            }

            _realTimeClient.SendReliable(outMessage.Type(), outMessage.ToBytes());
        }

        public void SendUnreliable(IOutMessage outMessage)
        {
            if (!_connected)
            {
                IDrasarioLogger.LogError<CoreTags.RealTimeNetwork>(GetType().Name, "Attempting to send a message whilst not connected");
                return;
            }

            if (outMessage.Type() < APPLICATION_MESSAGE_TYPE_LOWER_BOUND)
            {
                IDrasarioLogger.LogError<CoreTags.RealTimeNetwork>(GetType().Name, $"Invalid message type {outMessage.Type()}, message type should not be below {APPLICATION_MESSAGE_TYPE_LOWER_BOUND}");
                return;
            }

            _realTimeClient.SendUnreliable(outMessage.Type(), outMessage.ToBytes());
        }


        public void SendReliablePhysicsMessage(byte[] content)
        {
            SendPhysicsMessage(content, true);
        }

        public void SendUnreliablePhysicsMessage(byte[] content)
        {
            SendPhysicsMessage(content, false);
        }

        /// <summary>
        /// Builds a PhysicsOutMessage and sends it straight through the wrapper, skipping the
        /// type-bound check that would refuse PHYSICS_RELIABLE (15) and PHYSICS_UNRELIABLE (14).
        /// When not connected, or after Delete, it returns without logging.
        /// </summary>
        private void SendPhysicsMessage(byte[] content, bool reliable)
        {
            if (_realTimeClient == null || !_connected)
            {
                return;
            }

            var outMessage = new PhysicsOutMessage(content, reliable);

            if (reliable)
            {
                _realTimeClient.SendReliable(outMessage.Type(), outMessage.ToBytes());
            }
            else
            {
                _realTimeClient.SendUnreliable(outMessage.Type(), outMessage.ToBytes());
            }
        }

        public void Disconnect()
        {
            _realTimeClient.Disconnect();
        }

        /// <summary>
        /// Unsubscribes from the wrapper before deleting it, so callbacks the wrapper raises
        /// afterwards no longer reach this instance. Then it nulls every field, and later send
        /// calls find _connected false and return.
        /// </summary>
        public void Delete()
        {
            _connected = false;
            _applicationId = null;
            _playerSessionId = null;
            _playerDefinition = null;
            
            if (_realTimeClient != null)
            {
                _realTimeClient.Connected -= OnConnected;
                _realTimeClient.MessageReceived -= OnMessageReceived;
                _realTimeClient.Disconnected -= OnDisconnected;
                _realTimeClient.Delete();
                _realTimeClient = null;
            }
            
            _projectCallbacks = null;
            
            if (_players != null)
            {
                _players.Clear();
                _players = null;
            }
        }

        private void OnConnected()
        {
            // Sent directly through the wrapper because _connected is still false at this point
            // and the connection type lies below the application bound, so SendReliable would
            // refuse it.
            var connectionMessage = new ConnectionMessage(_playerSessionId, _playerDefinition);
            _realTimeClient.SendReliable(connectionMessage.Type(), connectionMessage.ToBytes());
        }

        private void OnMessageReceived(byte messageType, byte[] messageContent)
        {
            // Layout is checked first so the decoders below can index into the content without
            // running past its end.
            if (!HasValidLayout(messageType, messageContent))
            {
                IDrasarioLogger.LogError<CoreTags.RealTimeNetwork>(GetType().Name, $"Malformed message of type {messageType} ignored");
                return;
            }

            if (messageType == MessageType.GAME_INFO)
            {
                var localPlayerData = new PlayerDataType();
                // Add throws if the local id is already present. OnDisconnected clears the table,
                // so a later session starts empty.
                _players.Add(_realTimeClient.LocalPlayerId, localPlayerData);
                _connected = true;
                // The content is a one-byte length followed by that many bytes; for [2, 7, 9] the
                // project receives [7, 9].
                var appReadinessLength              = messageContent[0];
                var appReadiness                       = new byte[appReadinessLength];
                Array.Copy(messageContent,1 , appReadiness, 0, appReadinessLength);

                //Hand over to the project callbacks the game session associated with the local client
                _projectCallbacks?.OnConnected(appReadiness);
            }
            else if(messageType == MessageType.PLAYER_CONNECTED)
            {
                var playerConnectedMsg = new PlayerConnectedMessage(messageContent);
                var playerData = new PlayerDataType();
                playerData.From(playerConnectedMsg.PlayerDefinition);
                // The indexer replaces any existing entry for the same id instead of throwing.
                _players[playerConnectedMsg.PlayerId]=playerData;
                _projectCallbacks?.OnPlayerConnected(playerConnectedMsg.PlayerId,playerData);
            }
            else if (messageType == MessageType.PLAYER_DISCONNECTED)
            {
                var  playerDisconnectedMessage = new PlayerDisconnectedMessage(messageContent);
                // An id not in the table is ignored, and no callback fires.
                if (_players.TryGetValue(playerDisconnectedMessage.PlayerId, out var viewData))
                {
                    _players.Remove(playerDisconnectedMessage.PlayerId);
                    _projectCallbacks?.OnPlayerDisconnected(playerDisconnectedMessage.PlayerId, viewData);
                }
            }
            else if (messageType == MessageType.PHYSICS_RELIABLE || messageType == MessageType.PHYSICS_UNRELIABLE)
            {
                // The decoded content array comes from the shared ByteArrayPools instance.
                var physicsMessage = new PhysicsInMessage(messageContent);
                _projectCallbacks?.OnPhysicsMessageReceived(physicsMessage.SenderPlayerId, physicsMessage.Content);
            }
            else
            {
                // Any other type, including application types from 21 up, is forwarded undecoded.
                _projectCallbacks?.OnMessageReceived(messageType,messageContent);
            }
        }

        /// <summary>
        /// Checks only that the content is long enough for the fields the matching decoder reads.
        /// The &amp;&amp; short-circuits, so no index is read on an empty or null array. Types
        /// without a decoder here always pass.
        /// </summary>
        private static bool HasValidLayout(byte messageType, byte[] messageContent)
        {
            var length = messageContent?.Length ?? 0;
            switch (messageType)
            {
                case MessageType.GAME_INFO:
                    return length >= 1 && length >= 1 + messageContent[0];
                case MessageType.PLAYER_CONNECTED:
                    // The content is a one-byte id, then a two-byte length read with BitConverter
                    // at offset 1. For [5, 4, 0, a, b, c, d] on a little-endian machine the length
                    // is 4, and 7 >= 3 + 4 holds.
                    return length >= 3 && length >= 3 + BitConverter.ToUInt16(messageContent, 1);
                case MessageType.PLAYER_DISCONNECTED:
                    return length >= 1;
                case MessageType.PHYSICS_RELIABLE:
                case MessageType.PHYSICS_UNRELIABLE:
                    // The content is a sender id, a one-byte length, then that many bytes: [3, 2,
                    // x, y] passes with 4 >= 2 + 2.
                    return length >= 2 && length >= 2 + messageContent[1];
                default:
                    return true;
            }
        }

        /// <summary>
        /// The player table is cleared here, after the project has been notified.
        /// </summary>
        private void OnDisconnected()
        {
            //Reset
            _connected = false;

            //Notify project that we have been disconnected
            _projectCallbacks?.OnDisconnected();

            _players?.Clear();
        }
    }
}
