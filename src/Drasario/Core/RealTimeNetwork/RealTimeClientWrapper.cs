/*
 * Wraps a RealTimeClient and re-raises its connected, message and disconnected events on the main
 * thread. It invokes handlers directly when already on the main thread and otherwise posts them
 * through the UniRx MainThreadDispatcher. Each of its events keeps a given handler at most once.
 * Connect has to be called on the main thread, and it initializes the dispatcher before any
 * callback can be posted. Delete detaches from the inner client and deletes it.
 */
using System;
using Drasario.Common;
using Drasario.Libraries.RealTimeNetwork;
using UniRx;

namespace Drasario.Core.RealTimeNetwork
{
    public class RealTimeClientWrapper
    {
        private RealTimeClient       _realTimeClient;
        private Action               _connectedEvent;
        private Action<byte, byte[]> _messageReceivedEvent;
        private Action               _disconnectedEvent;

        public bool                  IsConnected => _realTimeClient != null && _realTimeClient.IsConnected;
        public byte                  LocalPlayerId => _realTimeClient?.LocalPlayerId ?? 0;
        public ulong                 RTT => _realTimeClient?.RTT ?? 0;
        public ulong                 ServerTime => _realTimeClient?.ServerTime ?? 0;
        public int                   ClientTimeoutMs => _realTimeClient?.ClientTimeoutMs ?? 0;

        public event Action          Connected
        {
            add
            {
                // Removing before adding keeps a handler from being registered twice when it is
                // subscribed more than once; the other two events do the same.
                _connectedEvent -= value;
                _connectedEvent += value;
            }
            remove
            {
                _connectedEvent -= value;
            }
        }

        public event Action<byte, byte[]> MessageReceived
        {
            add
            {
                _messageReceivedEvent -= value;
                _messageReceivedEvent += value;
            }
            remove
            {
                _messageReceivedEvent -= value;
            }
        }

        public event Action          Disconnected
        {
            add
            {
                _disconnectedEvent -= value;
                _disconnectedEvent += value;
            }
            remove
            {
                _disconnectedEvent -= value;
            }
        }

        public RealTimeClientWrapper(RealTimeClientConfiguration realTimeClientConfiguration)
        {
            _realTimeClient            = new RealTimeClient(realTimeClientConfiguration);
            _realTimeClient.Connected += OnConnected;
            _realTimeClient.MessageReceived += OnMessageReceived;
            _realTimeClient.Disconnected += OnDisconnected;
        }

        public void Connect(string host, int port, string applicationId, string userId)
        {
            // Off the main thread, the call is logged and dropped, and no connection attempt is
            // made.
            if (!MainThread.IsOnMainThread())
            {
                IDrasarioLogger.LogError<CoreTags.RealTimeNetwork>(GetType().Name, "ConnectAsync should be called from the main thread");
                return;
            }

            MainThreadDispatcher.Initialize(); //Make sure the main thread dispatcher exists

            // Runs after the dispatcher is initialized, so callbacks raised on other threads can
            // be posted.
            _realTimeClient.Connect(host,port,applicationId,userId);
        }

        public void SendReliable(byte messageType, byte[] content)
        {
            _realTimeClient.SendReliable(messageType,content);
        }

        public void SendUnreliable(byte messageType, byte[] content)
        {
            _realTimeClient.SendUnreliable(messageType,content);
        }

        public void Disconnect()
        {
            _realTimeClient.Disconnect();
        }

        public void Delete()
        {
            // Clears the message and disconnected handlers and detaches from the inner client
            // before deleting it.
            _messageReceivedEvent = null;
            _disconnectedEvent    = null;

            if (_realTimeClient != null)
            {
                _realTimeClient.Connected -= OnConnected;
                _realTimeClient.MessageReceived -= OnMessageReceived;
                _realTimeClient.Disconnected -= OnDisconnected;
                _realTimeClient.Delete();
                _realTimeClient = null;
            }
        }

        private void OnConnected()
        {
            // Invoking inline on the main thread avoids a post. Otherwise the handler runs on a
            // later dispatcher pass and reads the event field at that time.
            if(MainThread.IsOnMainThread())
                _connectedEvent?.Invoke();
            else 
                MainThreadDispatcher.Post(() => { _connectedEvent?.Invoke(); });
        }

        private void OnMessageReceived(byte messageType, byte[] content)
        {
            // The posted lambda captures messageType and content, so the same array reaches the
            // handlers when the post runs.
            if(MainThread.IsOnMainThread())
                _messageReceivedEvent?.Invoke(messageType, content);
            else
                MainThreadDispatcher.Post(()=>{ _messageReceivedEvent?.Invoke(messageType,content); });
        }

        private void OnDisconnected()
        {
            if(MainThread.IsOnMainThread())
                _disconnectedEvent?.Invoke();
            else
                MainThreadDispatcher.Post(() => { _disconnectedEvent?.Invoke(); });
        }
    }
}
