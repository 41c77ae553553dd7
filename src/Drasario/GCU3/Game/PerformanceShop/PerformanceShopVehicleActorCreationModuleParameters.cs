/*
 * An editor-set asset that exposes the interior view module settings read-only.
 */
using UnityEngine;

using Drasario.GCU3.Vehicle;

using Drasario.Racing.Game;

namespace Drasario.GCU3.Game.PerformanceShop
{
    public sealed class PerformanceShopVehicleActorCreationModuleParameters : ScriptableObject
    {
        public VehicleInteriorViewActorModuleParameters VehicleInteriorViewActorModuleParameters =>
            _vehicleInteriorViewActorModuleParameters;
        
        [SerializeField] private VehicleInteriorViewActorModuleParameters _vehicleInteriorViewActorModuleParameters;
    }
}
