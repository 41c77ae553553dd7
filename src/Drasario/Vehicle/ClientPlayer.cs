/*
 * Per-player network endpoint base class. It holds a byte id and an activation flag, and sends
 * outgoing messages through the shared SyncMultiplayerSingleton. Incoming messages reach
 * subscribers through RaiseEvent, which disposes temporary messages once delivered. Subclasses
 * decide which message types they manage, whether the player is simulated locally, and the maximum
 * packet interval.
 */
using Drasario.Common;
using System;
using System.Diagnostics;
using UnityEngine;

namespace Drasario.Vehicle
{

    /// <summary>
    /// Base for a per-player network endpoint. The finalizer calls Dispose(false) and Dispose
    /// suppresses it, so Dispose(bool) overrides release managed objects only when disposing.
    /// </summary>
    public abstract class ClientPlayer : IDisposable
    {
        public ClientPlayer(byte id)
        {
            _id = id;
        }

        ~ClientPlayer()
        {
            Dispose(false);
        }

        public byte Id
        {
            get { return _id; }
        }

        public bool IsActivated
        {
            get { return _isActivated; }
        }

        public event ClientPlayerEventHandler ReceiveMessageHandler
        {
            add
            {
                // Removing before adding makes subscription idempotent, so a handler subscribed
                // twice is still invoked only once per message.
                _receiveMessageEventHandler -= value;
                _receiveMessageEventHandler += value;
            }
            remove
            {
                _receiveMessageEventHandler -= value;
            }
        }

        // IDisposable
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {

        }


        protected internal virtual void SetId(byte id)
        {
            _id = id;
        }

        protected internal void RaiseEvent(ClientPlayerMessage message)
        {
            // Copying the delegate to a local keeps the null check and the invocation on the same
            // invocation list, even if a handler unsubscribes in between.
            ClientPlayerEventHandler del = _receiveMessageEventHandler;
            if (del != null)
            {
                try
                {
                    del(this, message);

                    // Temporary messages are disposed on success, after a handler throws, and when
                    // nobody listens, so every path releases them exactly once.
                    if (message.IsTemporary)
                    {
                        message.Dispose();
                    }
                }
                catch (Exception e)
                {
                    // A handler exception is logged, not rethrown. Handlers later in the multicast
                    // list are skipped for this message.
                    IDrasarioLogger.LogWarning<VehicleRuntimeTags.ClientPlayerSend>($"RaiseEvent exception: {e}");

                    if (message.IsTemporary)
                    {
                        message.Dispose();
                    }
                }
            }
            else if (message.IsTemporary)
            {
                message.Dispose();
            }
        }

        public abstract float MaxTimeIntervalBetweenPackets { get; }

        public bool IsControlledRemotely()
        {
            // Remote control is defined as the negation of local simulation, so subclasses
            // implement only IsSimulatedLocally.
            return !IsSimulatedLocally();
        }
        public abstract bool IsSimulatedLocally();
        public abstract void SetSimulationLocally(bool isSimulatedLocally);

        public void Deactivate()
        {
            _isActivated = false;
        }
        public void Activate()
        {
            _isActivated = true;
        }

        public virtual void SendMessage(ClientPlayerMessage message)
        {
            TrueSingleton<SyncMultiplayerSingleton>.Instance.SendMessage(message);
        }

        protected internal abstract bool IsMessageTypeManaged(byte clientPlayerType);
        protected internal virtual bool TryReceiveMessageFromServer(byte messageType, byte[] messageDataBuffer)
        {
            // The base accepts a server message only when its type is managed and never reads the
            // buffer; overrides can parse it.
            return IsMessageTypeManaged(messageType);
        }


        /// <summary>
        /// Unless DEBUG_LOG_CLIENT_PLAYER_VERBOSE is defined, calls to this method are removed,
        /// including evaluation of the message string argument.
        /// </summary>
        [Conditional("DEBUG_LOG_CLIENT_PLAYER_VERBOSE")]
        public void LogSend(string msg)
        {
            IDrasarioLogger.Log<VehicleRuntimeTags.ClientPlayerSend>(msg);
        }
        [Conditional("DEBUG_LOG_CLIENT_PLAYER_VERBOSE")]
        public void LogReceived(string msg)
        {
            IDrasarioLogger.Log<VehicleRuntimeTags.ClientPlayerReceived>(msg);
        }
        public void LogError(string msg)
        {
            IDrasarioLogger.LogError<VehicleRuntimeTags.Network>(msg);
        }

        private byte _id;

        /// <summary>
        /// Players start activated; Activate and Deactivate only toggle this flag.
        /// </summary>
        private bool _isActivated = true;
        private ClientPlayerEventHandler _receiveMessageEventHandler;
    }

}
