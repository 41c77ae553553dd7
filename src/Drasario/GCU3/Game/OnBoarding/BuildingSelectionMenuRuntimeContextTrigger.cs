/*
 * Runtime half for BuildingSelectionMenuContext; it only passes its definition to the generic
 * menu-context base and adds no behaviour of its own.
 */
using Drasario.Game.OnBoarding;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.UI;

namespace Drasario.GCU3.Game.OnBoarding
{
    public class BuildingSelectionMenuRuntimeContextTrigger : IMenuContextRuntimeContextTrigger<BuildingSelectionMenuContext>
    {
        public BuildingSelectionMenuRuntimeContextTrigger(BuildingSelectionMenuContextTrigger contextTrigger) : base(contextTrigger)
        {
        }
    }
}
