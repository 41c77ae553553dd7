/*
 * Base for actions that run in two steps when the shop opens: _PreStartup on the owner's save
 * data, then _Startup on the running game mode. Each wrapper runs the subclass step first and only
 * then records the phase, so Phase does not advance if the step throws.
 */
using UnityEngine;

using Drasario.GCU3.Game.Save;

namespace Drasario.GCU3.Game.PerformanceShop
{
    public abstract class StartupState : PermissionFilter
    {
        private StartupStatePhase _phase;

        protected abstract void PreStartup(GCU3PerformanceShopSaveData shopOwnerProfile);
        protected abstract void Startup(PerformanceShopGameMode shop);

        public StartupStatePhase Phase => _phase;

        public void _PreStartup(GCU3PerformanceShopSaveData shopOwnerProfile)
        {
            PreStartup(shopOwnerProfile);
            _phase = StartupStatePhase.PreStarted;
        }

        public void _Startup(PerformanceShopGameMode shop)
        {
            Startup(shop);
            _phase = StartupStatePhase.Started;
        }
    }
}
