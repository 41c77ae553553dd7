/*
 * Handles back input for the device attribution menu. Cancel resets the player count and hides the
 * menu. On focus loss the UI stays enabled unless a context other than a waiter context takes
 * focus.
 */
using Drasario.Core.UI;
using Drasario.CoreUI;
using UnityEngine.EventSystems;

namespace Drasario.GCU3.UI
{
    public sealed class DeviceAttributionMenuContext : MenuContext
    {
        public DeviceAttributionMenuContext(BaseUIHandler handler, MenuContext ownerContext = null)
            : base(handler, ownerContext)
        {
            IsUsingBack = true;
            EnableUIOnlyWhenFocused = true;
        }

        protected override void _OnCancel(BaseEventData eventData)
        {
            var menu = Handler as DeviceAttributionMenu;

            // Cancel is ignored while the menu is disabled, or when another handler has already
            // marked the event as used.
            if (!menu.Enabled)
            {
                return;
            }

            if (eventData != null && eventData.used)
            {
                return;
            }

            base._OnCancel(eventData);
            menu.OnDeviceAttributionCanceled();
            menu.Hide();
        }

        /// <inheritdoc/>
        protected override bool AllowDisableUIOnLostFocus(MenuContextFocusInfos focusInfos)
        {
            // Keeps the UI enabled while no context or a waiter context is focused.
            var isFocusedContextNull = focusInfos?.FocusedContext == null;
            // The type check is exact, so a subclass of WaiterMenuContext counts as an ordinary
            // context.
            var isWaiterMenuContext = focusInfos?.FocusedContext?.GetType() == typeof(WaiterMenuContext);
            return !isFocusedContextNull && !isWaiterMenuContext;
        }
    }
}
