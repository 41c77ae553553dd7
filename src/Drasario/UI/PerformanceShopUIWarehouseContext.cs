/*
 * A menu context for the performance-shop warehouse menu. It turns off the back action and uses
 * primary movement and submit. Cancel force-closes the warehouse menu, unless the menu's cancel
 * preventer holds entries.
 */
using UnityEngine;
using UnityEngine.EventSystems;

using Drasario.Core.UI;

using Drasario.Common;

namespace Drasario.UI
{
    public sealed class PerformanceShopUIWarehouseContext : MenuContext
    {
        private UIWarehouseMenu _warehouseMenu;

        public PerformanceShopUIWarehouseContext(UIWarehouseMenu handler,
            MenuContext ownerContext = null,
            ActionFlags actionFlags = ActionFlags.All,
            OptionFlags optionFlags = OptionFlags.None) : base(handler, ownerContext, actionFlags, optionFlags)
        {
            _warehouseMenu = handler;
            // With back turned off, cancel is the way this context closes the menu.
            IsUsingBack = false;
            IsUsingPrimaryMove = true;
            IsUsingSubmit = true;
        }

        public override void Destroy()
        {
            _warehouseMenu = null;
            base.Destroy();
        }

        protected override void _OnZoom(AxisEventData eventData)
        {
            // Zoom keeps the base context's behaviour unchanged.
            base._OnZoom(eventData);
        }

        protected override void _OnCancel(BaseEventData eventData)
        {
            if (_handler != null && _warehouseMenu != null)
            {
                // While anything is registered in the cancel preventer, cancel is ignored and the
                // menu stays open.
                if (!_warehouseMenu.CancelPreventer.IsEmpty())
                    return;

                _warehouseMenu.ForceClose();
            }
        }
    }
}
