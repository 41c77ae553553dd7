/*
 * Camera close-up context for the car dealer building menu that sets EnableUIOnlyWhenFocused to
 * true on construction.
 */
using Drasario.Core.UI;
using Drasario.GCU3.UI.PerformanceShop;

namespace Drasario.GCU3.UI
{
    public sealed class CarDealerBuildingMenuContext : IPerformanceShopCameraCloseUpMenuContext
    {
        public CarDealerBuildingMenuContext(
            BaseUIHandler handler,
            MenuContext ownerContext = null
        )
            : base(handler, ownerContext) =>
            EnableUIOnlyWhenFocused = true;
    }
}
