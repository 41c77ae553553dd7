/*
 * Places each ranked racer at a start pose read from a component found under the current track's
 * game object, and answers per-racer spawn queries from the same component. A lazily cached
 * property does the lookup and is shared by PlaceVehicles and TryGetRaceStartSpawnLocation. Delete
 * clears that cache, so any later access would search the track again. PlaceVehicles teleports
 * each racer and schedules racing line analysis and checkpoint reinitialisation for its dynamics,
 * then reports success through the callback.
 */
namespace Drasario.Racing.Game.VehiclesPlacement
{
    using System.Collections;
    using Racer;
    using Drasario.RacingLine.DOTS;
    using UnityEngine;
    using Drasario.Vehicle;

    /// <summary>
    /// Places racers at the poses stored on the track's StaticLocationsRaceVehiclesComponent.
    /// </summary>
    public class StaticLocationsRaceVehiclesPlacer : IRaceVehiclesPlacer
    {
        /// <summary>
        /// Read only for its FrontPosition flag, which is passed on when teleporting each vehicle.
        /// </summary>
        StaticLocationsRaceVehiclesPlacementSettings _settings;
        /// <summary>
        /// Backing cache for the property below; null until a lookup succeeds or after Delete.
        /// </summary>
        StaticLocationsRaceVehiclesComponent _staticLocationsRaceVehiclesComponent;

        StaticLocationsRaceVehiclesComponent StaticLocationsRaceVehiclesComponent
        {
            get
            {
                // The lookup runs only while nothing is cached. A failed lookup caches nothing, so
                // later accesses search again.
                if (_staticLocationsRaceVehiclesComponent == null)
                {
                    GameObject trackGraphGameObject = null;

                    if (TrackNetwork.Track.Current != null)
                    {
                        trackGraphGameObject = TrackNetwork.Track.Current.GameObject;
                    }

                    if (trackGraphGameObject != null)
                    {
                        // Passing true includes inactive children in the search.
                        _staticLocationsRaceVehiclesComponent = trackGraphGameObject
                            .GetComponentInChildren<StaticLocationsRaceVehiclesComponent>(true);
                    }
                    else
                    {
                        // Logged only when there is no current track or track game object; a track
                        // whose children lack the component leaves the cache null without logging.
                        Drasario.Common.Logger.LogError(GetType().Name, $"No StaticLocationsRaceVehiclesComponent found in track scene");
                    }
                }

                return _staticLocationsRaceVehiclesComponent;
            }
        }

        public StaticLocationsRaceVehiclesPlacer(StaticLocationsRaceVehiclesPlacementSettings settings)
        {
            _settings = settings;
        }

        public override void Delete()
        {
            // Clears this class's references before the base cleanup runs.
            _settings = null;
            _staticLocationsRaceVehiclesComponent = null;

            base.Delete();
        }

        public override IEnumerator PlaceVehicles(IRaceVehiclesPlacer.VehiclesPlacedEventHandler vehiclesPlacedCallback)
        {
            // Exits without invoking the callback when no component is found.
            if (StaticLocationsRaceVehiclesComponent == null)
                yield break;

            var raceRacersCount = RankedRacersCount;

            for (int racerIndex = 0; racerIndex < raceRacersCount; racerIndex++)
            {
                IRacer racer = GetRankedRacerByRank(racerIndex);
                if (racer == null)
                    continue;

                // Racers without a dynamics module are left where they are, and no start location
                // is read for them.
                var vehicleActorDynamicsModule = racer.VehicleActor.DynamicsModule;
                if (vehicleActorDynamicsModule != null)
                {
                    // Indexed by loop rank, so the component needs at least as many locations as
                    // there are ranked racers.
                    RaceStartLocation raceStartLocation = StaticLocationsRaceVehiclesComponent.GetStartLocation(racerIndex);

                    vehicleActorDynamicsModule.SetTransformWithVelocity(
                        raceStartLocation.Position, raceStartLocation.Rotation,
                        true, _settings.FrontPosition, 0.0f);

                    // Reinitialisation is scheduled after the teleport, so racing line analysis
                    // and checkpoints restart from the new pose.
                    var dynamics = vehicleActorDynamicsModule.Dynamics;
                    if (dynamics != null)
                    {
                        var dynamicsWorld = Dynamics.GetDynamicsWorld(dynamics);

                        RacingLineAnalysisHelpers.ScheduleRacingLineAnalysisReinitializationPreparation(Dynamics.GetRacingLineAnalysisEntity(dynamics), dynamicsWorld);
                        // need to reset the wrongway checkpoint during loading
                        CheckpointsHelper.ScheduleCheckpointsReinitializationPreparation(Dynamics.GetRacingLineAnalysisEntity(dynamics), dynamicsWorld);
                    }
                }
            }

            // Reports true even when some ranks were skipped for a missing racer or dynamics
            // module.
            vehiclesPlacedCallback?.Invoke(this, true);
        }

        public override bool TryGetRaceStartSpawnLocation(RacerPlacementData racerPlacementData, out Vector3 spawnPosition, 
            out Vector3 spawnEulerAngles)
        {
            // Checked before the component lookup, so a null argument returns false without
            // searching the track.
            if (racerPlacementData == null)
            {
                Drasario.Common.Logger.LogError(GetType().Name, $"RacerPlacementData needed to call GetRaceStartSpawnLocation");

                spawnPosition = Vector3.zero;
                spawnEulerAngles = Vector3.zero;

                return false;
            }

            // The property has already logged any lookup failure, so this branch only fills the
            // out values and returns false.
            if (StaticLocationsRaceVehiclesComponent == null)
            {
                spawnPosition = Vector3.zero;
                spawnEulerAngles = Vector3.zero;

                return false;
            }

            // Indexed by PlacementIndex rather than by rank.
            RaceStartLocation raceStartLocation = StaticLocationsRaceVehiclesComponent.GetStartLocation(racerPlacementData.PlacementIndex);

            spawnPosition = raceStartLocation.Position;
            // The stored rotation is a quaternion; it is converted so callers receive Euler angles
            // like the other placers.
            spawnEulerAngles = raceStartLocation.Rotation.eulerAngles;

            return true;
        }
    }
}
