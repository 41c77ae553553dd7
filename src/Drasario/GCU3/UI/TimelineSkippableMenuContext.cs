/*
 * Context for TimelineSkippableMenu that accepts back and submit actions. A cancel hides the menu
 * if it is enabled and the event is not already used, which also detaches its stopped handler.
 */
using Drasario.Core.UI;
using UnityEngine.EventSystems;

namespace Drasario.GCU3.UI
{
    public sealed class TimelineSkippableMenuContext : MenuContext
    {
        public TimelineSkippableMenuContext(TimelineSkippableMenu handler, MenuContext ownerContext = null) :
            base(handler, ownerContext, ActionFlags.UseBack | ActionFlags.UseSubmit, OptionFlags.None)
        {
            IsUsingBack = true;
        }

        protected override void _OnCancel(BaseEventData eventData)
        {
            TryHideHandler(eventData);
        }

        /// <summary>
        /// Returns true only when it actually hid the menu; null event data counts as unused.
        /// </summary>
        private bool TryHideHandler(BaseEventData eventData)
        {
            IMenu menu = Handler as IMenu;
            if (menu.Enabled)
            {
                if (eventData == null || !eventData.used)
                {
                    menu.Hide();
                    return true;
                }
            }

            return false;
        }
    }
}
