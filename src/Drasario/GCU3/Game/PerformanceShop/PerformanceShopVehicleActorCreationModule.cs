/*
 * Builds display vehicle actors for the performance shop from either save data or presets. Both
 * public overloads go through CreateVehicle, which packs the stored prefab and additional settings
 * into build parameters, prepares a DisplayVehicleActorBuildRequest and returns the operation for
 * that request's id. When an operation completes, dock and hood-opener modules are attached to the
 * actor and then ActorInstanciated is raised.
 */
using System;

using Drasario.Core.Game;

using Drasario.GCU3.Actor.VehicleActor;
using Drasario.GCU3.Game.Actor;
using Drasario.GCU3.Vehicle;
using Drasario.GCU3.Vehicle.Configuration;

using Drasario.Racing.Game;
using Drasario.Racing.Actor.VehicleActor;

using UnityEngine;
using Drasario.Common;

namespace Drasario.GCU3.Game.PerformanceShop
{
    public sealed class PerformanceShopVehicleActorCreationModule : VehicleActorCreationModule
    {
        public event Action<Drasario.Racing.Actor.VehicleActor.VehicleActor> ActorInstanciated
        {
            add
            {
                // Removing the handler before adding it keeps each handler subscribed at most
                // once, so adding it twice still gives one call per actor.
                _actorInstanciatedEvent -= value;
                _actorInstanciatedEvent += value;
            }
            remove
            {
                _actorInstanciatedEvent -= value;
            }
        }

        public PerformanceShopVehicleActorCreationModule(IGameMode gameMode, GameObject vehicleActorPrefab, GCU3VehicleActorAdditionalSettings parameters)
            : base(gameMode) 
        {
            _actorPrefab = vehicleActorPrefab;

            _parameters = parameters;
        }

        public override void Delete()
        {
            _actorPrefab = null;
            // Clearing the delegate detaches every listener, and the null-conditional invoke then
            // skips raising the event.
            _actorInstanciatedEvent = null;

            base.Delete();
        }

        public VehicleActorCreationAsyncOperation CreateVehicleAsyncOperation(GCU3VehicleSaveData vehicleData, Vector3 spawnPosition = default, Transform parentTransform = null)
        {
            var operation = CreateVehicle(vehicleData, spawnPosition, parentTransform);

            // The completion handler unsubscribes itself, so each operation calls it only once.
            operation.Done += OnActorInstanciated;
            
            return operation;
        }

        public VehicleActorCreationAsyncOperation CreateVehicleAsyncOperation(VehiclePreset vehiclePreset, Vector3 spawnPosition = default, Transform parentTransform = null)
        {
            // Presets are first turned into save data, so both overloads share one build path.
            var vehicleData = vehiclePreset.GenerateVehicleSaveData();

            var operation = CreateVehicle(vehicleData, spawnPosition, parentTransform);

            operation.Done += OnActorInstanciated;
            
            return operation;
        }

        private VehicleActorCreationAsyncOperation CreateVehicle(GCU3VehicleSaveData vehicleSaveData, Vector3 spawnPosition = default, Transform parentTransform = null)
        {
            var parameters = new VehicleActorBuildParameters(_actorPrefab, vehicleSaveData, "Perfshop Actor", spawnPosition, Vector3.zero, false, parentTransform, null, IVehicleActorNetworkModule.NetworkInitializationParameters.INVALID, null, true, _parameters);
            var request = PrepareBuildRequest<DisplayVehicleActorBuildRequest>(parameters, false);
            // The operation is fetched by the prepared request's id, and the as-cast yields null
            // if that operation is not a vehicle creation operation.
            return CreateActorAsyncOperation(request.Id) as VehicleActorCreationAsyncOperation;
        }

        private void OnActorInstanciated(IAsyncOperation operation)
        {
            if (operation != null)
            {
                operation.Done -= OnActorInstanciated;
            }

            var actor = ((VehicleActorCreationAsyncOperation) operation).VehicleActor;

            // Both modules are added before the event fires, so listeners receive an actor that
            // already has them.
            actor.AddModule(new BuildingCarDockActorModule());
            actor.AddModule(new VehicleEngineHoodOpenerActorModule(actor));
            
            _actorInstanciatedEvent?.Invoke(actor);
        }

        private GameObject _actorPrefab;

        private GCU3VehicleActorAdditionalSettings _parameters;
        
        private Action<Drasario.Racing.Actor.VehicleActor.VehicleActor> _actorInstanciatedEvent;
    }
}
