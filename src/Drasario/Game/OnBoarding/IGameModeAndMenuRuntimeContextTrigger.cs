/*
 * Runtime watcher that, while the base class has plugged its game-mode hooks, listens for menu
 * context changes and fires the trigger callback when the trigger condition holds after a change.
 */
using Drasario.Core.UI;

namespace Drasario.Game.OnBoarding
{
    public abstract class IGameModeAndMenuRuntimeContextTrigger<t_menuContext> : IGameModeRuntimeContextTrigger
        where t_menuContext : MenuContext
    {
        public IGameModeAndMenuRuntimeContextTrigger(IGameModeContextTrigger contextTrigger)
                : base(contextTrigger)
        {
        }

        private void OnMenuContextChanged(MenuContext context)
        {
            // The context argument is ignored; the trigger re-evaluates its own condition.
            if (ContextTrigger.EvaluateTriggerCondition())
            {
                CallTriggerEvent();
            }
        }

        protected override void PlugGameModeEvents()
        {
            // Subscribing requires a non-null Instance, while unsubscribing checks HasInstance
            // first.
            if (MenuContextManager.Instance != null)
            {
                MenuContextManager.Instance.ContextChange += OnMenuContextChanged;
            }
        }

        protected override void UnplugGameModeEvents()
        {
            if (MenuContextManager.HasInstance)
            {
                MenuContextManager.Instance.ContextChange -= OnMenuContextChanged;
            }
        }
    }
}
