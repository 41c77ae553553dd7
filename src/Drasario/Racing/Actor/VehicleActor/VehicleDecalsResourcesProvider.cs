/*
 * Reads a vehicle's saved decals and queues their bundle paths on a decals handler for preloading.
 * For each DecalTarget value it takes the saved decal ID and resolves the decal through the save
 * data's vehicle model. It then passes non-empty paths to AddDecalToPreload.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Vehicle.Save;

namespace Drasario.Racing.Actor.VehicleActor
{
    public class VehicleDecalsResourcesProvider
    {
        public string ComputeDecalBundlePath(VehicleDecal decal)
        {
            return string.Empty;
        }

        public void InitializeDecalsToPreloadFromSaveData(VehicleSaveData vehicleSaveData, VehicleActorDecalsResourcesHandler decalsResourcesHandler)
        {
            VehicleModel vehicleModel = vehicleSaveData.VehicleModel;
            // Without a vehicle model, nothing is queued and only an error is logged.
            if (vehicleModel == null)
            {
                Logger.LogError(this.GetType().ToString(), "No vehicle model to initialize decals");
                return;
            }

            foreach (DecalTarget target in System.Enum.GetValues(typeof(DecalTarget)))
            {
                UniqueId targetUniqueId = vehicleSaveData.GetDecalUniqueID(target);
                // An invalid ID means no decal is saved for this target, so the target is skipped.
                if (targetUniqueId != UniqueId.Invalid)
                {
                    VehicleDecal vehicleDecal = vehicleModel.GetVehicleDecal(target, targetUniqueId);
                    // A decal missing from the model is logged and nothing is queued for it.
                    if (vehicleDecal == null)
                    {
                        Logger.LogError(this.GetType().Name, "The decal " + targetUniqueId + " was not found in the catalog ! Saved type : " + target + ". Loaded vehicle model : " + vehicleModel.Name);
                        Logger.Log(this.GetType().Name, "Defaulting that decal to first one of it's type.");
                    }
                    else
                    {
                        string bundlePath = ComputeDecalBundlePath(vehicleDecal);
                        if (!string.IsNullOrEmpty(bundlePath))
                        {
                            decalsResourcesHandler.AddDecalToPreload(bundlePath);
                        }
                    }
                }
            }
        }
    }
}
