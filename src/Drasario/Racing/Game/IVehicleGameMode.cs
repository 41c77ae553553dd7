/*
 * A game-mode base for vehicle races that exposes a serialized vehicle prefab. After the mode
 * stops, it clears that prefab and deactivates persistent vehicle actors. Deactivation walks every
 * vehicle factory reported by the global actor factories manager and, within each factory, every
 * actor by index. Only actors that are non-null, persistent and not already deactivated are
 * deactivated.
 */
using System.Collections.Generic;
using UnityEngine;
using Drasario.Core.Game;
using Drasario.Game.Actor;
using Drasario.Racing.Actor.VehicleActor;

namespace Drasario.Racing.Game
{
    public abstract class IVehicleGameMode : IGameMode
    {
        [SerializeField] IVehicleActor _vehiclePrefab = null;
        public IVehicleActor VehiclePrefab => _vehiclePrefab;

        protected override void OnGameModePostStop()
        {
            base.OnGameModePostStop();

            _vehiclePrefab = null;

            DeactivateAllPersistentVehicleActors();
        }

        protected virtual void DeactivateAllPersistentVehicleActors()
        {
            // Nothing is deactivated when no actor factories manager instance exists.
            if (IActorFactoriesManager.HasInstance)
            {
                VehicleActorFactoryManager vehicleActorFactoriesManager = IActorFactoriesManager.Instance as VehicleActorFactoryManager;
                List<IVehicleActorFactory> vehicleActorFactories = new List<IVehicleActorFactory>();
                // TryGetActorFactories fills the supplied list, and the list is walked only when
                // the call returns true.
                if (vehicleActorFactoriesManager.TryGetActorFactories(vehicleActorFactories))
                {
                    int actorFactoriesCount = vehicleActorFactories.Count;
                    for (int i = 0; i < actorFactoriesCount; i++)
                    {
                        IVehicleActorFactory vehicleActorFactory = vehicleActorFactories[i];
                        // The actor count is read once per factory before its loop starts.
                        int vehicleActorCount = vehicleActorFactory.VehicleActorsCount;
                        for (int j = 0; j < vehicleActorCount; j++)
                        {
                            IVehicleActor vehicleActor = vehicleActorFactory.GetVehicleActorByIndex(j);
                            if (vehicleActor != null && vehicleActor.IsPersistent && !vehicleActor.IsDeactivated())
                            {
                                vehicleActorFactory.DeactivateVehicleActor(vehicleActor);
                            }
                        }
                    }
                }
                vehicleActorFactories.Clear();
                vehicleActorFactories = null;
            }
        }
    }
}
