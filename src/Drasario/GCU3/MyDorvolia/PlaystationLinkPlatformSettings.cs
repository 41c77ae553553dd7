/*
 * A serializable holder that Unity fills from the inspector with a client id, a scope and an
 * environment choice. The class exposes the id and scope, and GetPlatformEnvironment always
 * returns the fixed string "prod".
 */
namespace Drasario.GCU3.MyDorvolia
{
    using UnityEngine;

    [System.Serializable]
    public sealed class PlaystationLinkPlatformSettings
    {
        private enum PlatformEnvironment
        {
            Spint,
            QAProd,
            Prod
        }

        [SerializeField]
        private PlatformEnvironment _platformEnvironment = PlatformEnvironment.QAProd;
        [SerializeField]
        private string _clientId = string.Empty;
        [SerializeField]
        private string _scope = string.Empty;

        internal string ClientId => _clientId;
        internal string Scope => _scope;

        internal string GetPlatformEnvironment()
        {
            return "prod";
        }
    }
}
