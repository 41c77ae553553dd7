/*
 * Defines a trigger whose game-mode context holds while the current mode is a
 * PerformanceShopGameMode in the Active state. Each call to ConstructRuntime logs an error naming
 * this class before building the runtime. That runtime checks the condition once, when it is
 * plugged.
 */
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.Game.OnBoarding;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.UI;

namespace Drasario.GCU3.Game.OnBoarding
{
    [MenuPath("Performance Shop/DEPRECATED Enter Performance Shop")]
    public class EnterPerformanceShopContextTrigger : IGameModeContextTrigger
    {
        public override bool IsInstantaneousOnly => true;
        public override IRuntimeContextTrigger ConstructRuntime()
        {
            IDrasarioLogger.LogError<GCU3Tags.OnBoarding>("Used deprecated EnterPerformanceShopContextTrigger");
            return new EnterPerformanceShopRuntimeContextTrigger(this);
        }
        
        public override bool IsCorrectGameModeContext(IGameMode gameMode)
        {
            if (gameMode == null) return false;
            PerformanceShopGameMode performanceShopGameMode = GameModeManager.Instance.CurrentGameMode as PerformanceShopGameMode;
            // Both a PerformanceShopGameMode and the Active state are required; any other state
            // yields false.
            return performanceShopGameMode != null && performanceShopGameMode.CurrentState == IGameMode.State.Active;
        }
    }
}
