/*
 * Handles back input for the play mode selection menu and keeps the virtual mouse displayed.
 * Cancel hides the menu when the menu is enabled and the event has not been used yet. On focus
 * loss the UI stays enabled unless a context other than a waiter context takes focus.
 */
using Drasario.Core.UI;
using Drasario.CoreUI;
using UnityEngine.EventSystems;

namespace Drasario.GCU3.UI
{
    public sealed class PlayModeSelectionMenuContext : MenuContext, IVirtualMouseDisplayerMenuContext
    {
        public PlayModeSelectionMenuContext(BaseUIHandler handler, MenuContext ownerContext = null)
            : base(handler, ownerContext)
        {
            IsUsingMenu = true;
            IsUsingBack = true;
            EnableUIOnlyWhenFocused = true;
        }

        public bool IsMouseDisplayed => true;

        protected override void _OnCancel(BaseEventData eventData)
        {
            var menu = Handler as IMenu;

            if (!menu.Enabled)
            {
                return;
            }

            if (eventData != null && eventData.used)
            {
                return;
            }

            // The base cancel handling runs before the menu hides.
            base._OnCancel(eventData);
            menu.Hide();
        }

        /// <inheritdoc/>
        protected override bool AllowDisableUIOnLostFocus(MenuContextFocusInfos focusInfos)
        {
            // Keeps the UI enabled while no context or a waiter context is focused.
            var isFocusedContextNull = focusInfos?.FocusedContext == null;
            // The type check is exact, so a subclass of WaiterMenuContext is treated as an
            // ordinary context.
            var isWaiterMenuContext = focusInfos?.FocusedContext?.GetType() == typeof(WaiterMenuContext);
            return !isFocusedContextNull && !isWaiterMenuContext;
        }
    }
}
