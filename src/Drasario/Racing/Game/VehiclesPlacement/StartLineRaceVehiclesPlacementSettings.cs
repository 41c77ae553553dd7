/*
 * Settings for the start-line placer, holding one offset in the start checkpoint's local space;
 * CreatePlacer hands this instance to a new StartLineRaceVehiclesPlacer.
 */
namespace Drasario.Racing.Game.VehiclesPlacement
{
    using UnityEngine;

    public class StartLineRaceVehiclesPlacementSettings : IRaceVehiclesPlacementSettings
    { 
        [SerializeField]
        private Vector3 _checkpointLocalOffset = Vector3.zero;
        
        
        public Vector3 CheckpointLocalOffset => _checkpointLocalOffset;
        
        
        public override IRaceVehiclesPlacer CreatePlacer()
        {
            return new StartLineRaceVehiclesPlacer(this);
        }
    }
}
