using System.Threading.Tasks;
using Drasario.Core;
using Drasario.Racing.Catalogs;
using Drasario.StoreContent;

namespace Drasario.GCU3.Vehicle.Configuration
{
    public static class DLCVehicleHelper
    {
        /// <summary>
        /// Gets if a vehicle is locked by DLC and if it can be unlocked (user owns the dlc)
        /// </summary>
        /// <param name="vehicleDescription">The vehicle description to test</param>
        /// <param name="contentStoreService"></param>
        /// <returns>If vehicle is locked by at least one dlc</returns>
        public static async Task<bool> IsVehicleLockedByDLC(VehicleDescription vehicleDescription, IContentStoreService contentStoreService)
        {
            if (vehicleDescription == null)
            {
                return false;
            }
            
            // Assumes every vehicle description has this extension; a missing one would fail on
            // the loop below.
            DLCVehicleDescriptionExtension dlcVehicleDescription = vehicleDescription.GetExtension<DLCVehicleDescriptionExtension>();

            bool atLeastOneLock = false;
            foreach (DLCVehicleUnlockDescription unlockVehicleDescription in dlcVehicleDescription.DlcVehicleUnlockDescriptions)
            {
                if (unlockVehicleDescription.IsVehicleUnlocked) // Named "hide locked parts" but concern vehicles..
                {
                    // With no store service, any locking entry counts as locked immediately,
                    // without checking ownership.
                    if (contentStoreService == null) // Test environment but the vehicle is normally available
                    {
                        return true;
                    }

                    atLeastOneLock = true;
                    // Owning any one locking DLC unlocks the vehicle, so the loop returns early.
                    if (await contentStoreService.HasDLC(unlockVehicleDescription.DlcIdentifier))
                    {
                        return false;
                    }
                }
            }
            
            return atLeastOneLock;
        }

        /// <summary>
        /// Find if a vehicle part is locked by DLC and if the user own the DLC
        /// </summary>
        /// <param name="vehiclePartUid">Vehicle part unique id to check</param>
        /// <param name="vehicleDescription">The vehicle description</param>
        /// <param name="contentStoreService"></param>
        /// <returns></returns>
        public static async Task<bool> IsPartLockedByDLC(UniqueId vehiclePartUid , VehicleDescription vehicleDescription, IContentStoreService contentStoreService)
        {
            if (vehicleDescription == null)
            {
                return false;
            }
            
            DLCVehicleDescriptionExtension dlcVehicleDescription = vehicleDescription.GetExtension<DLCVehicleDescriptionExtension>();

            bool atLeastOneLock = false;
            foreach (DLCVehicleUnlockDescription unlockVehicleDescription in dlcVehicleDescription.DlcVehicleUnlockDescriptions)
            {
                // if can be found, then this part is dlc locked
                foreach (UniqueId dlcPuid in unlockVehicleDescription.UnlockedParts)
                {
                    if (dlcPuid == vehiclePartUid)
                    {
                        if (contentStoreService == null) // Test environment
                        {
                            return true;
                        }

                        atLeastOneLock = true;
                        // If DLC owned, can't be locked
                        if (!await contentStoreService.HasDLC(unlockVehicleDescription.DlcIdentifier))
                        {
                            // Leaves only the inner loop, so later DLC entries that also list this
                            // part can still unlock it.
                            break;
                        }
                        return false;
                    }
                }
            }
            
            return atLeastOneLock;
        }
    }
}
