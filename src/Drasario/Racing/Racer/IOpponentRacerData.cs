/*
 * Abstract base for opponent racer data. It adds no members to IRacerData and passes the vehicle
 * save, dynamics profile, creation, placement and customisation data straight to its base.
 */
using Drasario.Racing.Vehicle.Profile;
using Drasario.Racing.Vehicle.Save;

namespace Drasario.Racing.Racer
{
    public abstract class IOpponentRacerData : IRacerData
    {
        public IOpponentRacerData(VehicleSaveData vehicleSaveData, VehicleDynamicsProfile vehicleDynamicsProfile,
            RacerCreationData racerCreationData, RacerPlacementData racerPlacementData = null, IRacerCustomisationData customizationData = null)
            : base(vehicleSaveData, vehicleDynamicsProfile, racerCreationData, racerPlacementData, customizationData)
        {
        }
    }
}
