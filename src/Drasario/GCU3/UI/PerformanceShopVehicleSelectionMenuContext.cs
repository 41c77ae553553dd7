/*
 * Input context for the performance-shop vehicle selection menu. It routes back, left and right
 * paging, statistics-panel cycling and secondary stick movement to the
 * PerformanceShopVehicleSelectionMenu handler, and always asks for the virtual mouse to be shown.
 * SetUpHandler caches the typed handler used for camera moves, and Destroy clears that cache
 * before the base teardown.
 */
using Drasario.Core.UI;
using UnityEngine.EventSystems;

namespace Drasario.GCU3.UI
{
    public sealed class PerformanceShopVehicleSelectionMenuContext : MenuContext, IVirtualMouseDisplayerMenuContext
    {
        private PerformanceShopVehicleSelectionMenu _vehicleSelectionMenu;

        public bool IsMouseDisplayed => true;

        /// <summary>
        /// Besides the action flags passed to the base, the body also turns on menu, alternative
        /// menu 2 and secondary move handling, which the overrides below depend on.
        /// </summary>
        public PerformanceShopVehicleSelectionMenuContext(PerformanceShopVehicleSelectionMenu handler, MenuContext ownerContext = null)
        : base(handler, ownerContext, ActionFlags.UseBack | ActionFlags.UseAlternativeAxisLeft | ActionFlags.UseAlternativeAxisRight, OptionFlags.None)
        {
            IsUsingMenu = true;
            IsUsingBack = true;
            IsUsingAlternativeAxisLeft = true;
            IsUsingAlternativeAxisRight = true;
            IsUsingAlternativeMenu2 = true;
            IsUsingSecondaryMove = true;
        }

        public override void Destroy()
        {
            _vehicleSelectionMenu = null;
            base.Destroy();
        }

        protected override void SetUpHandler(BaseUIHandler handler)
        {
            base.SetUpHandler(handler);
            _vehicleSelectionMenu = handler as PerformanceShopVehicleSelectionMenu;
        }

        /// <summary>
        /// Cancel is ignored while the menu is disabled or when an earlier handler already marked
        /// the event used; a null event counts as unused, so cancels raised from code still close
        /// the menu.
        /// </summary>
        protected override void _OnCancel(BaseEventData eventData)
        {
            IMenu menu = Handler as IMenu;
            if (menu.Enabled)
            {
                if (eventData == null || eventData.used == false)
                {
                    base._OnCancel(eventData);
                    menu.Hide();
                }
            }
        }

        /// <summary>
        /// The page change runs before the base handler, whereas the alternative menu 2 override
        /// below runs the base first.
        /// </summary>
        protected override void _OnAlternativeAxisRight(BaseEventData eventData)
        {
            (Handler as PerformanceShopVehicleSelectionMenu).TrySelectNextPage();
            base._OnAlternativeAxisRight(eventData);
        }

        protected override void _OnAlternativeAxisLeft(BaseEventData eventData)
        {
            (Handler as PerformanceShopVehicleSelectionMenu).TrySelectPreviousPage();
            base._OnAlternativeAxisLeft(eventData);
        }

        protected override void _OnAlternativeMenu2(BaseEventData eventData)
        {
            base._OnAlternativeMenu2(eventData);
            (Handler as PerformanceShopVehicleSelectionMenu).CycleStatisticsPanel();
        }

        protected override void _OnSecondaryMove(AxisEventData eventData)
        {
            base._OnSecondaryMove(eventData);
            // Uses the handler cached in SetUpHandler instead of casting Handler again.
            _vehicleSelectionMenu.CameraCloseUp.OnGamepadRequestMove(eventData);
        }
        /// <summary>
        /// Focus-loss behaviour is shared with other GCU3 menus through GCU3MenuHelper.
        /// </summary>
        protected override bool AllowDisableUIOnLostFocus(MenuContextFocusInfos focusInfos)
        {
            return GCU3MenuHelper.AllowDisableUIOnLostFocus(focusInfos);
        }
    }
}
