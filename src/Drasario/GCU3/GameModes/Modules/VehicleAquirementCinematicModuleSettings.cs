/*
 * Holds the addressable reference to the cinematic prefab that VehicleAquirementCinematicModule
 * passes to its base spawner.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Drasario.GCU3.GameModes.Modules
{
    public sealed class VehicleAquirementCinematicModuleSettings : ScriptableObject
    {
        public AssetReference VehicleCinematicPrefabReference => _vehicleCinematicPrefabReference;

        [SerializeField]
        private AssetReference _vehicleCinematicPrefabReference;
    }
}
