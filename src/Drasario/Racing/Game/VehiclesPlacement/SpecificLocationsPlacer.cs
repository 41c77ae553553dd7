/*
 * Moves each ranked racer's vehicle to a start pose supplied by a provider, then schedules that
 * vehicle's racing line analysis and checkpoints for reinitialization so tracking begins from the
 * new pose. PlaceVehicles runs as a coroutine that walks racers by rank and reports completion
 * through the callback once the loop ends. TryGetRaceStartSpawnLocation answers a single-racer
 * query from the same provider, keyed by placement index instead. Both methods depend on the
 * provider given to the constructor and cleared by Delete.
 */
using System.Collections;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Racer;
using Drasario.RacingLine.DOTS;
using Drasario.Vehicle;
using Unity.Entities;
using UnityEngine;
using Logger = Drasario.Common.Logger;

namespace Drasario.Racing.Game.VehiclesPlacement
{
    /// <summary>
    /// Places racers at fixed locations given by a provider, indexed by rank.
    /// </summary>
    public class SpecificLocationsPlacer : IRaceVehiclesPlacer
    {
        /// <summary>
        /// Source of start poses and the front position; once Delete sets it to null, PlaceVehicles
        /// ends early and TryGetRaceStartSpawnLocation returns false.
        /// </summary>
        SpecificLocationsPlacerProvider _provider;
        
        public SpecificLocationsPlacer(SpecificLocationsPlacerProvider provider)
        {
            _provider = provider;
        }

        public override void Delete()
        {
            _provider = null;
            
            base.Delete();
        }

        public override IEnumerator PlaceVehicles(VehiclesPlacedEventHandler vehiclesPlacedCallback)
        {
            if (_provider == null)
            {
                // With no provider, the coroutine ends without invoking the callback, so a waiting
                // state never finishes.
                yield break;
            }
            
            int rankedRacersCount = RankedRacersCount;
            for (int racerRank = 0; racerRank < rankedRacersCount; ++racerRank)
            {
                IRacer racer = GetRankedRacerByRank(racerRank);
                if (racer != null)
                {
                    IVehicleActorDynamicsModule vehicleActorDynamicsModule = racer.VehicleActor.DynamicsModule;
                        
                    if (vehicleActorDynamicsModule != null)
                    {
                        // Uses the rank as the location index, while TryGetRaceStartSpawnLocation
                        // uses PlacementIndex; the two can differ.
                        Vector3 spawnPosition = _provider.GetStartLocation(racerRank, out Vector3 spawnEulerAngles);
                        
                        // The pose is applied before the reinitialization is scheduled below, so
                        // the rebuilt analysis sees the new transform.
                        vehicleActorDynamicsModule.SetTransformWithVelocity(spawnPosition, Quaternion.Euler(spawnEulerAngles), true, _provider.FrontPosition);
                        Dynamics dynamics = vehicleActorDynamicsModule.Dynamics;
                        
                        if (dynamics != null)
                        {
                            // The world and the analysis entity both come from the same Dynamics
                            // and are passed as a pair, so both helpers act on the dynamics' own
                            // world rather than the main world.
                            World dynamicsWorld = Dynamics.GetDynamicsWorld(dynamics);
                            Entity dynamicsRacingLineAnalysisEntity = Dynamics.GetRacingLineAnalysisEntity(dynamics);
                            RacingLineAnalysisHelpers.ScheduleRacingLineAnalysisReinitializationPreparation(dynamicsRacingLineAnalysisEntity, dynamicsWorld);
                            CheckpointsHelper.ScheduleCheckpointsReinitializationPreparation(dynamicsRacingLineAnalysisEntity, dynamicsWorld);
                        }
                    }
                }
            }

            // Success is reported even when racers were skipped for being null or having no
            // dynamics module.
            vehiclesPlacedCallback?.Invoke(this, true);

            yield break;
        }

        public override bool TryGetRaceStartSpawnLocation(RacerPlacementData racerPlacementData, out Vector3 spawnPosition, out Vector3 spawnEulerAngles)
        {
            // Checked before the provider, so a null argument fails with an error even when a
            // provider is set.
            if (racerPlacementData == null)
            {
                Logger.LogError(GetType().Name, "RacerPlacementData needed to call GetRaceStartSpawnLocation");
                spawnPosition = Vector3.zero;
                spawnEulerAngles = Vector3.zero;
                return false;
            }

            if (_provider != null)
            {
                // The provider gives a location for any index, so a non-null provider always
                // succeeds.
                spawnPosition = _provider.GetStartLocation(racerPlacementData.PlacementIndex, out Vector3 spawnEulerAngs);
                spawnEulerAngles = spawnEulerAngs;
                return true;
            }

            // Reached only when the provider is null, as after Delete.
            spawnPosition = Vector3.zero;
            spawnEulerAngles = Vector3.zero;
            return false;
        }
    }
}
