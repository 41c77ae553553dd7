/*
 * Input context for VehicleInteriorViewMenu in which cancel hides the menu and the secondary move
 * axis drives the interior camera through the gamepad path.
 */
using Drasario.Core;
using Drasario.Core.UI;
using UnityEngine.EventSystems;

namespace Drasario.GCU3.UI
{
    public sealed class VehicleInteriorViewMenuContext : MenuContext, IOutlinePreventerMenuContext
    {
        public VehicleInteriorViewMenuContext(BaseUIHandler handler, MenuContext ownerContext = null) : base(handler, ownerContext, ActionFlags.UseMenu | ActionFlags.UseBack)
        {
            IsUsingBack = true;
            IsUsingSecondaryMove = true;
        }

        protected override void _OnCancel(BaseEventData eventData)
        {
            TryHideMenu(eventData);
        }

        /// <summary>
        /// Hides only when the menu is enabled and the event is null or not yet marked used by
        /// another handler; returns whether it hid the menu.
        /// </summary>
        private bool TryHideMenu(BaseEventData eventData)
        {
            IMenu menu = Handler as IMenu;

            if (menu.Enabled)
            {
                if (eventData is null || eventData.used == false)
                {
                    menu.Hide();
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Base handling runs first, then the move vector is forwarded, which relies on the handler
        /// being a VehicleInteriorViewMenu with its module set.
        /// </summary>
        protected override void _OnSecondaryMove(AxisEventData eventData)
        {
            base._OnSecondaryMove(eventData);
            
            (Handler as VehicleInteriorViewMenu).VehicleInteriorViewActorModule.VehicleInteriorViewAccessor.MoveInteriorViewCameraWithGamepad(eventData.moveVector);
        }
    }
}
