/*
 * Defines a menu-context trigger tied to BuildingSelectionMenuContext. Its only behaviour is to
 * build a BuildingSelectionMenuRuntimeContextTrigger bound to this definition; matching is left to
 * the generic base.
 */
using Drasario.Common;
using Drasario.Core.UI;
using Drasario.Game.OnBoarding;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.UI;

namespace Drasario.GCU3.Game.OnBoarding
{
    [MenuPath("Performance Shop/Building Inventory Menu")]
    public class BuildingSelectionMenuContextTrigger : IMenuContextContextTrigger<BuildingSelectionMenuContext>
    {
        public override IRuntimeContextTrigger ConstructRuntime()
        {
            return new BuildingSelectionMenuRuntimeContextTrigger(this);
        }
    }
}
