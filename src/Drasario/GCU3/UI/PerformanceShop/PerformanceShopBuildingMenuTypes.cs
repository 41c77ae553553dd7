/*
 * Building menu kinds with None as 0; UsedImplicitly keeps JetBrains analysis from flagging it as
 * unused.
 */
using JetBrains.Annotations;

namespace Drasario.GCU3.UI.PerformanceShop
{
    [UsedImplicitly]
    public enum PerformanceShopBuildingMenuTypes
    {
        None = 0,
        PerformanceWorkshop = 1,
        CloseUpCarParking = 2,
    }
}
