/*
 * Connects a network wrapper to the registered client players and is shared as a TrueSingleton.
 * SetWrapper subscribes OnPhysicsMessageReceived to the current wrapper's physics-message event.
 * Each non-empty buffer received is parsed for its type and player id, then forwarded to the
 * matching client player, or logged and dropped when none is registered. SendMessage serializes a
 * message, sends it only while connected and disposes temporary messages. Client players are kept
 * in both a list and an id-keyed dictionary, which the add and dispose methods update together.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;

namespace Drasario.Vehicle
{
    [StaticConstructor]
    public sealed class SyncMultiplayerSingleton : TrueSingleton<SyncMultiplayerSingleton>, IDisposable
    {
        #region Public functions
        /// <summary>
        /// Currently used wrapper that handles the network communication
        /// </summary>
        public ISyncMultiplayerWrapper Wrapper => _wrapper;

        /// <summary>
        /// Is the current game client connected to a server ?
        /// </summary>
        public bool IsConnected
        {
            get
            {
                // False whenever no wrapper is set.
                return (_wrapper != null && _wrapper.IsConnected);
            }
        }

        /// <summary>
        /// Number of players
        /// </summary>
        public int PlayerCount
        {
            get => _playerCount;
            set
            {
                // Values below 2 are raised to 2, so 0 or 1 becomes 2 while 4 stays 4. Before the
                // first set, the getter returns -1.
                _playerCount = Math.Max(2, value); // Can't be below 2 players
            }
        }
        private int _playerCount = -1;

        /// <summary>
        /// Nb of min one player added
        /// </summary>
        public int ClientPlayerCount => _clientPlayersById.Count;
        #endregion


        #region Private functions
        public SyncMultiplayerSingleton()
        {
        }

        public void Dispose()
        {
            // Clear needs the collections, so it runs before they are nulled; any later call that
            // uses them would throw NullReferenceException.
            Clear();
            SetWrapper(null);
            _clientPlayersById     = null;
            _receivedMessageDataBuffers = null;
        }

        private void Clear()
        {
            // Each registered player is disposed before the dictionary is emptied.
            if (_clientPlayersById.Count > 0)
            {
                foreach (var clientPlayer in _clientPlayersById.Values)
                {
                    clientPlayer.Dispose();
                }
                _clientPlayersById.Clear();
            }

            _clientPlayers.Clear();
            _receivedMessageDataBuffers.Clear();
        }

        public ulong GetServerTimeMs()
        {
            // Returns 0 when no wrapper is set.
            if (_wrapper != null)
            {
                return _wrapper.ServerTime;
            }

            return 0;
        }

        public void SetWrapper(ISyncMultiplayerWrapper wrapper)
        {
            // Setting the same wrapper again does nothing, so its handler is not touched.
            if (_wrapper != wrapper)
            {
                if (_wrapper != null)
                {
                    _wrapper.PhysicsMessageReceivedHandler -= OnPhysicsMessageReceived;
                }

                _wrapper = wrapper;

                if (_wrapper != null)
                {
                    // Removing before adding keeps the handler subscribed only once on the new
                    // wrapper.
                    _wrapper.PhysicsMessageReceivedHandler -= OnPhysicsMessageReceived;
                    _wrapper.PhysicsMessageReceivedHandler += OnPhysicsMessageReceived;
                }
            }
        }



        public void SendMessage(Message message)
        {
            var messageData = message.ToDataBuffer();
            // An empty buffer is only logged; the send below still runs.
            if (messageData.Length == 0)
            {
                IDrasarioLogger.Log<VehicleRuntimeTags.Network>("HandleMessagesToSend: Invalid messageSize to send");
            }

            if (IsConnected)
            {
                _wrapper.SendMessage(messageData, message.IsReliable);
            }

            // Temporary messages are disposed whether or not they were sent.
            if (message.IsTemporary)
            {
                message.Dispose();
            }
        }

        private void OnPhysicsMessageReceived(byte playerId, byte[] messageDataBuffer)
        {
            // Null buffers are ignored without a log entry.
            if (messageDataBuffer != null)
            {
                if (messageDataBuffer.Length == 0)
                {
                    IDrasarioLogger.Log<VehicleRuntimeTags.Network>("HandleReceiveMessageEvent: Invalid messageSize");
                }
                else
                {
                    // The shared reader is overwritten for each buffer, and only its Type and Id
                    // are used for routing.
                    _messageReader.SetFromDataBuffer(messageDataBuffer);
                    HandleClientReceivedMessageDataBuffers(_messageReader.Type, _messageReader.Id, messageDataBuffer);
                }
            }
        }

        public bool TryAddClientPlayer(DynamicsClientPlayer clientPlayer)
        {
            var clientPlayerId = clientPlayer.Id;

            // Duplicate ids are rejected with an error, and neither collection changes.
            if (_clientPlayersById.ContainsKey(clientPlayerId))
            {
                IDrasarioLogger.LogError<VehicleRuntimeTags.Network>($"A client player with id {clientPlayerId} already exist");
                return false;
            }

            _clientPlayers.Add(clientPlayer);
            _clientPlayersById.Add(clientPlayerId, clientPlayer);

            return true;
        }

        public bool TryDisposeClientPlayer(DynamicsClientPlayer clientPlayer)
        {
            if (clientPlayer != null)
            {
                // The player is disposed even when it is not registered; true is returned only if
                // it was removed from both collections.
                clientPlayer.Dispose();

                if (_clientPlayersById.ContainsKey(clientPlayer.Id))
                {
                    _clientPlayersById.Remove(clientPlayer.Id);
                    _clientPlayers.Remove(clientPlayer);

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Kept in step with _clientPlayersById by TryAddClientPlayer, TryDisposeClientPlayer and
        /// Clear.
        /// </summary>
        List<DynamicsClientPlayer> _clientPlayers = new List<DynamicsClientPlayer>();
        internal List<DynamicsClientPlayer> ClientPlayers => _clientPlayers;
        Dictionary<byte, DynamicsClientPlayer> _clientPlayersById = new Dictionary<byte, DynamicsClientPlayer>();
        List<byte[]> _receivedMessageDataBuffers = new List<byte[]>();

        private bool TryGetClientPlayer(byte clientPlayerId, out DynamicsClientPlayer clientPlayer) => _clientPlayersById.TryGetValue(clientPlayerId, out clientPlayer);

        private void HandleClientReceivedMessageDataBuffers(byte messageType, byte playerId, byte[] messageDataBuffer)
        {
            if (TryGetClientPlayer(playerId, out var clientPlayer))
            {
                clientPlayer.TryReceiveMessageFromServer(messageType, messageDataBuffer);
            }
            else
            {
                LogWarning($"Ignore message (type {messageType}) the player {playerId} has not been created");
            }
        }

        /// <summary>
        /// Calls to Log are removed at compile time unless DEBUG_LOG_CLIENT_PLAYER_VERBOSE is
        /// defined.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG_LOG_CLIENT_PLAYER_VERBOSE")]
        void Log(string msg) => IDrasarioLogger.Log<VehicleRuntimeTags.Network>(msg);
        void LogWarning(string msg) => IDrasarioLogger.LogWarning<VehicleRuntimeTags.Network>(msg);
        void LogError(string msg) => IDrasarioLogger.LogError<VehicleRuntimeTags.Network>(msg);

        ISyncMultiplayerWrapper _wrapper = null;

        /// <summary>
        /// Its type and id are read from each received buffer.
        /// </summary>
        ClientMessage _messageReader = new ClientMessage(0);
        #endregion
    }
}
