/*
 * Holds the vehicle save data and dynamics profile a vehicle game mode is set up with, both given
 * at construction and exposed read-only. Delete drops both references, after which both properties
 * return null.
 */
using Drasario.Common;
using Drasario.Racing.Vehicle.Profile;
using Drasario.Racing.Vehicle.Save;

namespace Drasario.Racing.Game
{
    public abstract class IVehicleGameModeData : IDeletable
    {
        VehicleSaveData _vehicleSaveData;
        public VehicleSaveData VehicleSaveData => _vehicleSaveData;

        VehicleDynamicsProfile _vehicleDynamicsProfile =  null;
        public VehicleDynamicsProfile VehicleDynamicsProfile => _vehicleDynamicsProfile;

        protected IVehicleGameModeData(VehicleSaveData vehicleSaveData, VehicleDynamicsProfile vehicleDynamicsProfile)
        {
            _vehicleSaveData = vehicleSaveData;
            _vehicleDynamicsProfile = vehicleDynamicsProfile;
        }

        public virtual void Delete()
        {
            _vehicleSaveData = null;
            _vehicleDynamicsProfile = null;
        }
    }
}
