/*
 * Defines a trigger, marked IsInstantaneousOnly, whose condition is only that the last menu
 * context is a RaceSelectionMenuContext. Its runtime uses this condition both to decide when to
 * listen to the race selection menu and to decide whether a preview fires.
 */
using Drasario.Common;
using Drasario.Core.UI;
using Drasario.Game.OnBoarding;
using Drasario.GCU3.UI;

namespace Drasario.GCU3.Game.OnBoarding
{
    [MenuPath("Map/[Map] Event Previewed")]
    public class StoryEventPreviewedContextTrigger : IContextTrigger
    {
        public override bool IsInstantaneousOnly => true;
        public override IRuntimeContextTrigger ConstructRuntime()
        {
            return new StoryEventPreviewedRuntimeContextTrigger(this);
        }

        public override bool EvaluateTriggerCondition()
        {
            return IsLastContextCorrect();
        }

        private bool IsLastContextCorrect()
        {
            if (!MenuContextManager.HasInstance) return false;
            return MenuContextManager.Instance.GetLastContext() as RaceSelectionMenuContext != null;
        }
    }
}
