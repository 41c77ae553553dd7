/*
 * Defines a trigger whose condition holds whenever the last menu context is not a
 * RaceSelectionMenuContext; it has no game-mode test. ConstructRuntime logs an error naming this
 * class on each call.
 */
using Drasario.Common;
using Drasario.Core.UI;
using Drasario.Game.OnBoarding;
using Drasario.GCU3.UI;

namespace Drasario.GCU3.Game.OnBoarding
{
    [MenuPath("Map/[Map] DEPRECATED Not in map selection")]
    public class NotInStoryMapSelectionMenuContextTrigger : IContextTrigger
    {
        public override IRuntimeContextTrigger ConstructRuntime()
        {
            IDrasarioLogger.LogError<GCU3Tags.OnBoarding>("Used deprecated NotInStoryMapSelectionMenuContextTrigger");
            return new NotInStoryMapSelectionMenuRuntimeContextTrigger(this);
        }

        public override bool EvaluateTriggerCondition()
        {
            return IsLastContextCorrect();
        }

        private bool IsLastContextCorrect()
        {
            if (!MenuContextManager.HasInstance) return false;
            // A null last context also passes as not being race selection, so the result is true.
            return MenuContextManager.Instance.GetLastContext() as RaceSelectionMenuContext == null;
        }
    }
}
