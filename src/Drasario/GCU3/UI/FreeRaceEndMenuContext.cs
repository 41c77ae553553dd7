/*
 * Multiplayer context for FreeRaceEndMenu that turns off back and menu actions and enables the UI
 * only when focused. GCU3MenuHelper decides whether losing focus may disable the UI.
 */
using Drasario.Core.UI;

namespace Drasario.GCU3.UI
{
    public sealed class FreeRaceEndMenuContext : MultiplayerMenuContext
    {
        public FreeRaceEndMenuContext(
            FreeRaceEndMenu handler,
            MenuContext ownerContext = null
        )
            : base(handler, ownerContext)
        {
            IsUsingBack = false;
            IsUsingMenu = false;
            EnableUIOnlyWhenFocused = true;
        }

        protected override bool AllowDisableUIOnLostFocus(MenuContextFocusInfos focusInfos) => GCU3MenuHelper.AllowDisableUIOnLostFocus(in focusInfos);
    }
}
