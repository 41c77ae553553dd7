/*
 * Holds the decal chosen for one decal target of a vehicle actor and keeps the save data's decal
 * id in step with it. The constructor reads the saved id and looks it up in the vehicle model. It
 * falls back to a random default decal when the id is invalid or not found. The result then goes
 * through SetDescription, which writes the id back into the save data.
 */
namespace Drasario.Racing.Actor.VehicleActor
{
    using Common;
    using Core;
    using UnityEngine;
    using Catalogs;
    using Vehicle.Save;

    public class VehicleActorDecal : IDeletable
    {
        DecalTarget _decalTarget;
        VehicleDecal _vehicleDecal;

        public VehicleDecal VehicleDecal => _vehicleDecal;
        public DecalTarget DecalTarget => _decalTarget;
        
        public VehicleActorDecal(VehicleModel vehicleModel, VehicleSaveData vehicleSaveData, DecalTarget decalTarget)
        {
            _decalTarget = decalTarget;
            
            UniqueId id = vehicleSaveData.GetDecalUniqueID(decalTarget);
            VehicleDecal loadedDecal = null;

            if (id != UniqueId.Invalid)
            {
                loadedDecal = vehicleModel.GetVehicleDecal(decalTarget, id);
                if (loadedDecal == null)
                {
                    Debug.LogError(
                        "[ActorDecal] The decal " + id + " was not found in the catalog ! Saved type : " 
                        + decalTarget.ToString() + ". Loaded vehicle model : " + vehicleModel.Name);
                    Debug.Log("[ActorDecal] Defaulting that decal to first one of it's type.");
                }
            }
            

            // Reached when the saved id was invalid or missing from the model; the default can
            // also be null, in which case SetDescription is skipped and the save data is left as
            // it was.
            if (loadedDecal == null)
            {
                loadedDecal = vehicleModel.GetRandomDefaultDecal(decalTarget);
            }

            if (loadedDecal != null)
            {
                SetDescription(loadedDecal, vehicleSaveData);
            }
        }

        public void Delete()
        {
            _vehicleDecal = null;
        }

        public void SetDescription(VehicleDecal vehicleDecal, VehicleSaveData vehicleSaveData)
        {
            // A null decal is accepted and sets the saved id to UniqueId.Invalid; a decal for
            // another target is rejected before the field or the save data changes.
            if (vehicleDecal != null && (vehicleDecal.Target != _decalTarget))
            {
                Drasario.Common.Logger.LogError(GetType().Name, "The decal description you want to set must have the same target than the ActorDecal !");
                return;
            }

            _vehicleDecal = vehicleDecal;

            vehicleSaveData.SetDecalUniqueID(_decalTarget, _vehicleDecal != null ? _vehicleDecal.UniqueId : UniqueId.Invalid);
        }
    }
}
