/*
 * Settings with no fields of their own; CreatePlacer returns a StaticLocationsRaceVehiclesPlacer
 * given this instance.
 */
namespace Drasario.Racing.Game.VehiclesPlacement
{
    using UnityEngine;

    public class StaticLocationsRaceVehiclesPlacementSettings : IRaceVehiclesPlacementSettings
    {
        public override IRaceVehiclesPlacer CreatePlacer()
        {
            return new StaticLocationsRaceVehiclesPlacer( this );
        }
    }
}
