/*
 * Input context for TitleScreenMenu: the menu action opens the options menu, back is off, UI is
 * enabled only while focused, and the mouse cursor is shown. Regaining focus restarts the menu's
 * no-interaction window.
 */
using Drasario.Core;
using Drasario.Core.UI;
using UnityEngine.EventSystems;

namespace Drasario.GCU3.UI
{
    public sealed class TitleScreenMenuContext : MenuContext, IVirtualMouseDisplayerMenuContext
    {
        public TitleScreenMenuContext(TitleScreenMenu handler, MenuContext ownerContext = null) : base(handler, ownerContext, ActionFlags.UseMenu | ActionFlags.UseBack)
        {
            IsUsingMenu = true;
            IsUsingBack = false;
            EnableUIOnlyWhenFocused = true;
        }

        public bool IsMouseDisplayed => true;

        protected override void _OnMenu(BaseEventData eventData)
        {
            OptionsMenuHelper.TryDisplayOptionsMenu(true);
        }

        /// <summary>
        /// Defers to the shared GCU3MenuHelper rule for whether the UI may be disabled when focus
        /// moves elsewhere.
        /// </summary>
        protected override bool AllowDisableUIOnLostFocus(MenuContextFocusInfos focusInfos)
        {
            return GCU3MenuHelper.AllowDisableUIOnLostFocus(focusInfos);
        }

        /// <summary>
        /// Restarting the protection here means presses in the frames right after returning from
        /// another menu are ignored by TitleScreenMenu.
        /// </summary>
        public override void OnMenuHasFocus(MenuContextFocusInfos focusInfos = null)
        {
            ((TitleScreenMenu)Handler).StartNoInteractionProtection();
            base.OnMenuHasFocus();
        }
    }
}
