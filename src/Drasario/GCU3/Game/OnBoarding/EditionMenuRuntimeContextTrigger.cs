/*
 * Runtime half for EditionMenuContext; it only hands its definition to the generic menu-context
 * base and adds no behaviour of its own.
 */
using Drasario.Game.OnBoarding;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.UI;

namespace Drasario.GCU3.Game.OnBoarding
{
    public class EditionMenuRuntimeContextTrigger : IMenuContextRuntimeContextTrigger<EditionMenuContext>
    {
        public EditionMenuRuntimeContextTrigger(EditionMenuContextTrigger contextTrigger) : base(contextTrigger)
        {
        }
    }
}
