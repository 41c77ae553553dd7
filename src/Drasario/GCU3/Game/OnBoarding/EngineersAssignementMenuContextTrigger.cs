/*
 * Defines a menu-context trigger tied to EngineersAssignementMenuContext. ConstructRuntime returns
 * an EngineersAssignementMenuRuntimeContextTrigger bound to this definition, with matching left to
 * the generic base.
 */
using Drasario.Common;
using Drasario.Core.UI;
using Drasario.Game.OnBoarding;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.UI;

namespace Drasario.GCU3.Game.OnBoarding
{
    [MenuPath("Performance Shop/Engineers Assignement Menu")]
    public class EngineersAssignementMenuContextTrigger : IMenuContextContextTrigger<EngineersAssignementMenuContext>
    {
        public override IRuntimeContextTrigger ConstructRuntime()
        {
            return new EngineersAssignementMenuRuntimeContextTrigger(this);
        }
    }
}
