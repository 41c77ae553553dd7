/*
 * Fires its definition's trigger on each menu context change after which the last context is not
 * race selection. Plugging subscribes OnMenuContextChanged to MenuContextManager's ContextChange
 * event when a manager exists, and unplugging detaches it. The context passed to the handler is
 * ignored; only the manager's last context is read.
 */
using Drasario.Core.UI;
using Drasario.Game.OnBoarding;
using Drasario.GCU3.UI;

namespace Drasario.GCU3.Game.OnBoarding
{
    public class NotInStoryMapSelectionMenuRuntimeContextTrigger : IGenericRuntimeContextTrigger<NotInStoryMapSelectionMenuContextTrigger>
    {
        public NotInStoryMapSelectionMenuRuntimeContextTrigger(NotInStoryMapSelectionMenuContextTrigger contextTrigger) : base(contextTrigger) { }

        private void OnMenuContextChanged(MenuContext context)
        {
            if (ContextTrigger.EvaluateTriggerCondition())
            {
                CallTriggerEvent();
            }
        }

        protected override void PlugEvents()
        {
            if (MenuContextManager.Instance !=null)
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
