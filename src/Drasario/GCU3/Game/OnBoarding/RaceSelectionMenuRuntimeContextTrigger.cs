/*
 * Runtime half for RaceSelectionMenuContext, built from a RaceSelectionMenuContextTrigger; it adds
 * nothing beyond the generic menu-context base.
 */
using Drasario.Game.OnBoarding;
using Drasario.GCU3.UI;

namespace Drasario.GCU3.Game.OnBoarding
{
    public class RaceSelectionMenuRuntimeContextTrigger : IMenuContextRuntimeContextTrigger<RaceSelectionMenuContext>
    {
        public RaceSelectionMenuRuntimeContextTrigger(RaceSelectionMenuContextTrigger contextTrigger) : base(contextTrigger)
        {
        }
    }
}
