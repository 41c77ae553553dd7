/*
 * Context for the close-up car menu. Its constructor turns on the alternative-menu, back and
 * focus-only UI flags. When a building is set up, it asks for a car if the dock is empty, then
 * calls the menu's Initialize so the menu binds to that dock. The alternative-menu input tries to
 * open a part first and falls back to the interior view.
 */
using Drasario.Core.UI;
using Drasario.CoreUI;
using Drasario.GCU3.Game;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.GameModes;
using Drasario.GCU3.Input;
using UnityEngine.EventSystems;

namespace Drasario.GCU3.UI.PerformanceShop
{
    public sealed class PerformanceShopCloseUpCarMenuContext : IPerformanceShopBuildingCarDockMenuContext
    {
        public PerformanceShopCloseUpCarMenuContext(PerformanceShopCloseUpCarMenu handler, MenuContext ownerContext = null)
            : base(handler, ownerContext)
        {
            IsUsingAlternativeMenu = true;
            IsUsingBack = true;
            EnableUIOnlyWhenFocused = true;
        }

        public override void SetupBuilding(IBuilding building)
        {
            // The base setup runs first, so BuildingCarDock is read only after it.
            base.SetupBuilding(building);

            // If there is no car in the dock, we will ask one
            if (BuildingCarDock != null && BuildingCarDock.DockedActor == null)
                OnCarChangedAsked(true);

            // Initialize comes after the car request, and it binds the menu to the dock's change
            // event. A car that arrives later still reaches both components through that event.
            if (Handler is PerformanceShopCloseUpCarMenu restyleMenu)
            {
                restyleMenu.Initialize();
            }
        }
        
        protected override void _OnAlternativeMenu(BaseEventData eventData)
        {
            base._OnAlternativeMenu(eventData);

            if (Handler is PerformanceShopCloseUpCarMenu)
            {
                PerformanceShopCloseUpCarMenu handler = Handler as PerformanceShopCloseUpCarMenu;
                // The interior view is tried only when OpenPart returns false, so one press does
                // at most one of the two actions.
                if (!handler.PartOpenerUIComponenet.OpenPart())
                {
                    handler.VehicleInteriorViewAccessorUIComponent.TryEnableInteriorView();
                }
            }
        }
    }
}
