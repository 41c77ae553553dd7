/*
 * Trigger whose condition holds when a MenuContextManager exists and its IsLastContextOfType check
 * passes for t_menuContext.
 */
using Drasario.Core.UI;

namespace Drasario.Game.OnBoarding
{
    public abstract class IMenuContextContextTrigger<t_menuContext> : IContextTrigger
        where t_menuContext : MenuContext
    {
        public override bool EvaluateTriggerCondition()
        {
            return MenuContextManager.HasInstance && MenuContextManager.Instance.IsLastContextOfType(typeof(t_menuContext));
        }
    }
}
