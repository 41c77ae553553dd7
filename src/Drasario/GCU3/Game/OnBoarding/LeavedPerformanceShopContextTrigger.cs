/*
 * Defines a trigger whose game-mode context is correct whenever a mode exists and it is not a
 * PerformanceShopGameMode. ConstructRuntime logs an error naming this class on each call before
 * building its runtime.
 */
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.Game.OnBoarding;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.UI;

namespace Drasario.GCU3.Game.OnBoarding
{
    [MenuPath("Performance Shop/DEPRECATED Leaved Performance Shop")]
    public class LeavedPerformanceShopContextTrigger : IGameModeContextTrigger
    {
        public override IRuntimeContextTrigger ConstructRuntime()
        {
            IDrasarioLogger.LogError<GCU3Tags.OnBoarding>("Used deprecated LeavedPerformanceShopContextTrigger");
            return new LeavedPerformanceShopRuntimeContextTrigger(this);
        }
        
        public override bool IsCorrectGameModeContext(IGameMode gameMode)
        {
            if (gameMode == null) return false;
            // This is the opposite of the shop test used by the other triggers: any current mode
            // that is not the shop passes.
            return GameModeManager.Instance.CurrentGameMode as PerformanceShopGameMode == null;
        }
    }
}
