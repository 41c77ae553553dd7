/*
 * Network manager that always reports the Offline state, exposes no catalog synchronizer, names
 * the server by its current environment value, and finishes project server initialization at once.
 */
using Drasario.Core.Network;
using System;
using System.Threading.Tasks;
using System.Threading;

namespace Drasario.GCU3.Network
{
    public class GCU3NetworkManager : BaseNetworkManager<GCU3ServerEnvironment, GCU3ServerEnvironments>
    {
        /// <summary>
        /// Fixed at Offline whatever the environment, so callers polling it always see offline.
        /// </summary>
        public GCU3NetworkManagerState CurrentNetworkState => GCU3NetworkManagerState.Offline;

        /// <summary>
        /// The game plays offline and keeps no server catalog, so there is none to synchronise.
        /// </summary>
        public override ICatalogSynchronizer CatalogSynchronizer => null;

        protected override void Awake()
        {
            base.Awake();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
        }

        public override string GetCurrentServerName()
        {
            return ServerEnvironment.ToString();
        }

        protected override async Task ProjectServerInitialization(CancellationToken token)
        {
            await Task.CompletedTask;
        }
    }
}
