/*
 * Runtime half for FreeRoamMenuContext; it passes its definition to the generic menu-context base
 * and adds nothing else.
 */
using Drasario.Game.OnBoarding;
using Drasario.GCU3.UI.PerformanceShop;

namespace Drasario.GCU3.Game.OnBoarding
{
    public class FreeRoamMenuRuntimeContextTrigger : IMenuContextRuntimeContextTrigger<FreeRoamMenuContext>
    {
        public FreeRoamMenuRuntimeContextTrigger(FreeRoamMenuContextTrigger contextTrigger) : base(contextTrigger)
        {
        }
    }
}
