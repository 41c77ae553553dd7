/*
 * Routes the CGU menu's input. Menu, back and submit are turned off, and secondary move stays on;
 * its vertical direction is sent to CGUMenu as a scroll target.
 */
using Drasario.Core.UI;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Drasario.GCU3.UI
{
    public sealed class CGUMenuContext : MenuContext
    {
        public CGUMenuContext( CGUMenu handler, MenuContext ownerContext = null )
            : base( handler, ownerContext, ActionFlags.UseMenu | ActionFlags.UseBack )
        {
            IsUsingMenu = false;
            IsUsingBack = false;
            IsUsingSubmit = false;
            IsUsingSecondaryMove = true;
        }

        protected override void _OnSecondaryMove( AxisEventData eventData )
        {
            var cguMenu = Handler as CGUMenu;
            if( cguMenu != null )
            {
                // Upward input gives 1 (toward the top); zero or downward input gives -1, which
                // CGUMenu treats as scrolling down.
                cguMenu.UpdatePlayerInput( eventData.moveVector.y > 0 ? 1 : -1 );
            }
            base._OnSecondaryMove( eventData );
        }

    }
}
