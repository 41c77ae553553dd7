/*
 * Named permission sets: Owner has Everything, and Friend can close up parked and pimped cars,
 * unselect buildings and return to the map. Stranger equals Friend and Japan equals Owner. France
 * adds selection, upgrades, moving, hiring, vehicle work, fast-tracking, warehouse and social
 * permissions to Friend. Static initializers run in textual order, so Friend and Owner must stay
 * declared above the presets that read them, or those presets would read default values.
 */
namespace Drasario.GCU3.Game.PerformanceShop
{
    public static class PermissionsPreset
    {
        public static PermissionFlags Owner = PermissionFlags.Everything;

        public static PermissionFlags Friend = PermissionFlags.CloseUpParkedCars |
                                               PermissionFlags.CloseUpPimpedCars |
                                               PermissionFlags.UnselectBuildings |
                                               PermissionFlags.ReturnToMap;

        public static PermissionFlags Stranger = Friend;

        public static PermissionFlags Japan = Owner;

        public static PermissionFlags France = Friend |
                                                PermissionFlags.CloseUpParkedCars |
                                                PermissionFlags.CloseUpPimpedCars |
                                                PermissionFlags.SelectBuildings |
                                                PermissionFlags.UnselectBuildings |
                                                PermissionFlags.UpgradeBuildings |
                                                PermissionFlags.MoveEngineers |
                                                PermissionFlags.MoveCars |
                                                PermissionFlags.HireEngineers |
                                                PermissionFlags.PimpVehicles |
                                                PermissionFlags.RepairVehicles |
                                                PermissionFlags.FastTrackBuildings |
                                                PermissionFlags.FastTrackVehicles |
                                                PermissionFlags.FastTrackRepair |
                                                PermissionFlags.CancelWorkInProgress |
                                                PermissionFlags.ShowWorkInProgressUI |
                                                PermissionFlags.ShowSelectionContextualUI |
                                                PermissionFlags.ReplaceEngineers |
                                                PermissionFlags.DepositToWarehouse |
                                                PermissionFlags.WithdrawFromWarehouse |
                                                PermissionFlags.ShowSoftCurrencyRecruits |
                                                PermissionFlags.CanOpenIncentivePopup |
                                                PermissionFlags.CollectPendingRewards |
                                                PermissionFlags.UnlockBuildingRanks |
                                                PermissionFlags.EnableSocialEngineers |
                                                PermissionFlags.OfferMaintenanceOnBrandNewParts;
    }
}
