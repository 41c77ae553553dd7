/*
 * Runtime watcher that subscribes to menu context changes for as long as it is plugged. On each
 * change it fires the callback when the menu trigger's condition holds.
 */
using Drasario.Common;
using Drasario.Core.UI;

namespace Drasario.Game.OnBoarding
{
    public abstract class IMenuContextRuntimeContextTrigger<t_menuContext> : IGenericRuntimeContextTrigger<IMenuContextContextTrigger<t_menuContext>>
        where t_menuContext : MenuContext
    {
        public IMenuContextRuntimeContextTrigger(IMenuContextContextTrigger<t_menuContext> trigger)
                : base(trigger)
        {
        }

        private void OnMenuContextChanged(MenuContext context)
        {
            // A null trigger is logged and the change is ignored, instead of throwing.
            if (ContextTrigger == null)
            {
                IDrasarioLogger.LogError<GameTags.OnBoarding>(GetType().Name, "ContextTrigger IS NULL !! This should not happen. This can means there is a subtil problem in event plug / unplug");

                return;
            }

            // The context argument is not used; the check goes through the manager again.
            if (ContextTrigger.EvaluateTriggerCondition())
            {
                CallTriggerEvent();
            }
        }

        protected override void PlugEvents()
        {
            // Subscribing requires a non-null Instance, while unsubscribing checks HasInstance
            // first.
            if (MenuContextManager.Instance != null)
            {
                MenuContextManager.Instance.ContextChange += OnMenuContextChanged;
            }
        }

        protected override void UnplugEvents()
        {
            if (MenuContextManager.HasInstance)
            {
                MenuContextManager.Instance.ContextChange -= OnMenuContextChanged;
            }
        }
    }
}
