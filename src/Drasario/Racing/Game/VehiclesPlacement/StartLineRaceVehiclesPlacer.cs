/*
 * Moves every ranked racer onto one shared transform: the first race checkpoint's position plus
 * the configured local offset rotated into world space, with the checkpoint's rotation.
 * PlaceVehicles reads that checkpoint from the race checkpoints management module.
 * TryGetRaceStartSpawnLocation computes the same kind of transform from the track's first race
 * marker instead, and does not use the racer's placement data.
 */
namespace Drasario.Racing.Game.VehiclesPlacement
{
    using System;
    using System.Collections;
    using Racer;
    using Drasario.RacingLine.DOTS;
    using TrackNetwork;
    using UnityEngine;
    using Drasario.Vehicle;

    public class StartLineRaceVehiclesPlacer : IRaceVehiclesPlacer
    {
        StartLineRaceVehiclesPlacementSettings _settings;

        public StartLineRaceVehiclesPlacer(StartLineRaceVehiclesPlacementSettings settings)
        {
            _settings = settings;
        }

        public override void Delete()
        {
            base.Delete();
            _settings = null;
        }

        public override IEnumerator PlaceVehicles(IRaceVehiclesPlacer.VehiclesPlacedEventHandler vehiclesPlacedCallback) {
            // Get the starting checkpoint to read its position and rotation
            if (!RaceMode.TryGetFirstModuleOfType<IRaceCheckpointsManagementModule>(out var raceCheckpointsManagementModule))
            {
                Drasario.Common.Logger.LogError(GetType().Name, $"There should be a IRaceCheckpointsManagementModule attached to the Race Mode");

                // Reports failure and ends the coroutine without moving any vehicle.
                vehiclesPlacedCallback?.Invoke(this, false);
                yield break;
            }

            // Starting checkpoint 
            Transform startCheckpointTransform = raceCheckpointsManagementModule.GetRaceCheckpointByIndex(0).transform;

            Quaternion startCheckpointRotation = startCheckpointTransform.rotation;
            // The offset is local to the checkpoint: for example, (0, 0, -3) with a checkpoint
            // rotated 90° about Y becomes (-3, 0, 0) in world space, three units back along its
            // forward axis.
            Vector3 startCheckpointPosition = startCheckpointTransform.position + (startCheckpointRotation * _settings.CheckpointLocalOffset);
            
            var raceRacersCount = RankedRacersCount;

            // All racers receive the same position and rotation; the loop only differs in which
            // racers it skips.
            for (int racerIndex = 0; racerIndex < raceRacersCount; racerIndex++)
            {
                IRacer racer = GetRankedRacerByRank(racerIndex);
                if (racer == null)
                    continue;

                var vehicleActorDynamicsModule = racer.VehicleActor.DynamicsModule;
                if (vehicleActorDynamicsModule != null)
                {
                    // Teleportation des voitures sur leurs emplacements...
                    vehicleActorDynamicsModule.SetTransformWithVelocity(startCheckpointPosition, startCheckpointRotation,
                        true, _settings.FrontPosition, 0.0f);
                }

                // Null when the dynamics module is missing, which skips the rescheduling along
                // with the move above.
                var dynamics = racer.VehicleActor.DynamicsModule?.Dynamics;
                if (dynamics != null)
                {
                    var dynamicsWorld = Dynamics.GetDynamicsWorld(dynamics);

                    RacingLineAnalysisHelpers.ScheduleRacingLineAnalysisReinitializationPreparation(Dynamics.GetRacingLineAnalysisEntity(dynamics), dynamicsWorld);
                    // need to reset the wrongway checkpoint during loading
                    CheckpointsHelper.ScheduleCheckpointsReinitializationPreparation(Dynamics.GetRacingLineAnalysisEntity(dynamics), dynamicsWorld);
                }
            }

            // Reports true even when racers were skipped; with no yield after the loop, the whole
            // placement happens in the coroutine's first step.
            vehiclesPlacedCallback?.Invoke(this, true);
        }

        /// <summary>
        /// Returns the same transform for every racer, since racerPlacementData is not read.
        /// </summary>
        public override bool TryGetRaceStartSpawnLocation(RacerPlacementData racerPlacementData, out Vector3 spawnPosition, out Vector3 spawnEulerAngles)
        {
            // Transforming from local to world

            Catalogs.ITrack currentTrack = RaceModeHelpers.GetTrackFromRace(RaceMode.RaceModeData.Race);
            if (currentTrack.RaceMarkers.Count <= 0)
            {
                Drasario.Common.Logger.LogError(GetType().Name, $"No RaceMarker in ITrack.");
                spawnPosition = Vector3.zero;
                spawnEulerAngles = Vector3.zero;

                return false;
            }
            
            Catalogs.RaceMarkerData raceMarkerData = currentTrack.RaceMarkers[0];
            if (raceMarkerData == null)
            {
                Drasario.Common.Logger.LogError(GetType().Name, $"No RaceMarkerData found in ITrack.");
                spawnPosition = Vector3.zero;
                spawnEulerAngles = Vector3.zero;

                return false;
            }
            spawnEulerAngles = raceMarkerData.Orientation.eulerAngles;
            // Uses the same local-to-world offset as PlaceVehicles, but rotated by the marker's
            // orientation instead of the checkpoint's.
            spawnPosition = raceMarkerData.Position + (raceMarkerData.Orientation * _settings.CheckpointLocalOffset);

            return true;
        }
    }
}
