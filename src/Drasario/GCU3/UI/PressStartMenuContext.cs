/*
 * Input context for PressStartMenu in which the menu action hides the menu while back is switched
 * off, so only the menu action dismisses it.
 */
using Drasario.Core.UI;
using UnityEngine.EventSystems;

namespace Drasario.GCU3.UI
{
    public sealed class PressStartMenuContext : MenuContext
    {
        public PressStartMenuContext(PressStartMenu handler, MenuContext ownerContext = null) : base(handler, ownerContext, ActionFlags.UseMenu | ActionFlags.UseBack)
        {
            // The base is given both action flags, but back is then disabled here.
            IsUsingMenu = true;
            IsUsingBack = false;
        }

        protected override void _OnMenu(BaseEventData eventData)
        {
            ((IMenu)Handler).Hide();
        }
    }
}
