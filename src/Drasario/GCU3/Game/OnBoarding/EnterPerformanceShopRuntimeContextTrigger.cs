/*
 * Checks the condition at plug time and fires at once if it holds. This class subscribes to no
 * event, so here firing happens only during a plug call.
 */
using Drasario.Game.OnBoarding;
using Drasario.GCU3.UI;

namespace Drasario.GCU3.Game.OnBoarding
{
    public class EnterPerformanceShopRuntimeContextTrigger : IGameModeRuntimeContextTrigger
    {
        public EnterPerformanceShopRuntimeContextTrigger(EnterPerformanceShopContextTrigger contextTrigger) : base(contextTrigger) { }

        protected override void PlugGameModeEvents()
        {
            if (ContextTrigger.EvaluateTriggerCondition())
            {
                CallTriggerEvent();
            }
        }
    }
}
