/*
 * Builds the actor build request for a car dealer's display vehicle. It first waits, yielding
 * between checks, until the vehicle catalog reports loaded. It then packs the spawner's prefab,
 * the saved vehicle data, this spawner's transform and its additional settings into build
 * parameters. Finally it asks the factory for a DisplayVehicleActorBuildRequest.
 */
using Drasario.Core.FileSystem;
using Drasario.GCU3.Vehicle;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Catalogs;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Drasario.GCU3.Game
{
    public sealed class CarDealerVehicleSpawner : VehicleSpawner
    {
        [SerializeField] private GCU3VehicleActorAdditionalSettings _vehicleActorAdditionalSettings = default;

        protected sealed override async Task<VehicleActorBuildRequest> CreateBuildRequest(VehicleActorFactory factory, GCU3VehicleSaveData vehicleSaveData, CancellationToken token)
        {
            var vehicleCatalog = DatabaseManager.Instance.GetCatalog<VehicleCatalog>();

            // The loop has no timeout, so it ends only when the catalog loads or the token is
            // cancelled.
            while (!vehicleCatalog.IsCatalogLoaded)
            {
                if (token.IsCancellationRequested)
                {
                    // Cancellation yields a null request instead of throwing, so callers must
                    // handle null.
                    return null;
                }

                await Task.Yield();
            }

            // The actor is parented under this spawner's transform and given the INVALID network
            // initialization parameters.
            var actorBuildParams = new VehicleActorBuildParameters(
                VehiclePrefab.gameObject,
                vehicleSaveData,
                "CarDealerSpawnerActor",
                transform,
                null,
                IVehicleActorNetworkModule.NetworkInitializationParameters.INVALID,
                null,
                true,
                _vehicleActorAdditionalSettings);

            return factory.CreateBuildRequest<DisplayVehicleActorBuildRequest>(actorBuildParams);
        }
    }
}
