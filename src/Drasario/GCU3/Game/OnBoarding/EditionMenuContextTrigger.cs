/*
 * Defines a menu-context trigger tied to EditionMenuContext. ConstructRuntime returns an
 * EditionMenuRuntimeContextTrigger bound to this definition, and matching is left to the generic
 * base.
 */
using Drasario.Common;
using Drasario.Core.UI;
using Drasario.Game.OnBoarding;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.UI;

namespace Drasario.GCU3.Game.OnBoarding
{
    [MenuPath("Performance Shop/PerformanceShop Edition Menu")]
    public class EditionMenuContextTrigger : IMenuContextContextTrigger<EditionMenuContext>
    {
        public override IRuntimeContextTrigger ConstructRuntime()
        {
            return new EditionMenuRuntimeContextTrigger(this);
        }
    }
}
