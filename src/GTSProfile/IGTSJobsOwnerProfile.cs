/*
 * A profile that combines eight owner-profile interfaces with a performance shop profile, a
 * settable default flag, and a call that cleans a dirty shop.
 */
namespace GTSProfile
{
    public interface IGTSJobsOwnerProfile : IPerformanceShopOwnerProfile, IJobsOwnerProfile, IRootPlayerOwnerProfile, IContextsOwnerProfile, IWalletOwnerProfile, IInventoryOwnerProfile, IRewardsOwnerProfile, IVehiclesOwnerProfile
    {
        GTSPerformanceShopProfile PerformanceShopProfile { get; }
        bool IsDefaultPerformanceShopProfile { get; set; }
        void CleanDirtyPerformanceShop();
    }
}
