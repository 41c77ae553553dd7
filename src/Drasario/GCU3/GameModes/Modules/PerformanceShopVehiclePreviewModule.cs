/*
 * Vehicle preview module that reparents each spawned vehicle under a caller-supplied spawn
 * transform. It subscribes to VehicleSpawned in the constructor and unsubscribes in Delete before
 * the base teardown runs.
 */
using UnityEngine;
using Drasario.Core.Game;
using Drasario.Racing.Actor.VehicleActor;

namespace Drasario.GCU3.GameModes.Modules
{
    using Racing = Drasario.Racing;
    public sealed class PerformanceShopVehiclePreviewModule : VehiclePreviewModule
    {
        /// <summary>
        /// Stays null until SetVehicleTransform is called; with null, SetParent moves the actor to
        /// the scene root.
        /// </summary>
        private Transform _vehicleSpawn = null;

        public PerformanceShopVehiclePreviewModule(IGameMode gameMode, VehiclePreviewModuleParameters parameters,
            bool preload) : base(gameMode, parameters, preload)
        {
            VehicleSpawned += OnVehicleSpawned;
        }

        public override void Delete()
        {
            VehicleSpawned -= OnVehicleSpawned;
            base.Delete();
        }

        private void OnVehicleSpawned(Drasario.GCU3.Vehicle.GCU3VehicleSaveData data, VehicleActor actor)
        {
            // With worldPositionStays false, the actor's local position and rotation are kept, so
            // it sits relative to the spawn point.
            actor.transform.SetParent(_vehicleSpawn, false);
        }

        /// <summary>
        /// Only vehicles spawned after this call are affected; vehicles already spawned are not
        /// moved.
        /// </summary>
        public void SetVehicleTransform(Transform vehicleSpawn)
        {
            _vehicleSpawn = vehicleSpawn;
        }
    }
}
