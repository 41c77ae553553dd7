/*
 * Runtime half of the leaved-shop trigger; it binds its definition through the base constructor
 * and overrides nothing.
 */
using Drasario.Game.OnBoarding;
using Drasario.GCU3.UI;

namespace Drasario.GCU3.Game.OnBoarding
{
    public class LeavedPerformanceShopRuntimeContextTrigger : IGameModeRuntimeContextTrigger
    {
        public LeavedPerformanceShopRuntimeContextTrigger(LeavedPerformanceShopContextTrigger contextTrigger) : base(contextTrigger) { }
    }
}
