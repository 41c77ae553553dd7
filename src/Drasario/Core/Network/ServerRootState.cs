/*
 * A ScriptableObject that holds a server URL and a state of running, maintenance or offline. The
 * route lookup parses route state strings into the nested enum. Creating an instance or calling
 * Clear resets it to running with an empty URL.
 */
using UnityEngine;

namespace Drasario.Core.Network
{
    [System.Serializable]
    public sealed class ServerRootState : ScriptableObject
    {
        public enum ServerState : int
        {
            RUNNING,
            MAINTENANCE,
            OFFLINE
        };
        
        private string      _serverUrl   = "";
        private ServerState _serverState;

        public ServerState State
        {
            get => _serverState;
            set => _serverState = value;
        }

        public string ServerUrl
        {
            get => _serverUrl;
            set => _serverUrl = value;
        }

        public ServerRootState()
        {
            Clear();
        }

        public void Clear()
        {
            _serverState = ServerState.RUNNING;
            _serverUrl   = "";
        }

        public override string ToString()
        {
            // Used for logging only; the string joins the URL and the state name.
            return "ServerInfo : " + _serverUrl + " - " + _serverState.ToString();
        }
    }
}
