/*
 * Defines a menu-context trigger tied to FreeRoamMenuContext. ConstructRuntime returns a
 * FreeRoamMenuRuntimeContextTrigger bound to this definition, with matching left to the generic
 * base.
 */
using Drasario.Common;
using Drasario.Core.UI;
using Drasario.Game.OnBoarding;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.UI.PerformanceShop;

namespace Drasario.GCU3.Game.OnBoarding
{
    [MenuPath("Performance Shop/Performance Shop FreeRoam Menu")]
    public class FreeRoamMenuContextTrigger : IMenuContextContextTrigger<FreeRoamMenuContext>
    {
        public override IRuntimeContextTrigger ConstructRuntime()
        {
            return new FreeRoamMenuRuntimeContextTrigger(this);
        }
    }
}
