/*
 * Places racers' vehicles behind the race's first marker along the racing line, using
 * per-placement distance and lateral offset entries from its settings. PlaceVehicles walks racers
 * by initial rank and asks TryGetRaceStartSpawnLocation for each racer's position and rotation. It
 * then moves the vehicle's dynamics there, schedules racing line and checkpoint reinitialization
 * in the dynamics' ECS world, and may queue an initial lap value. The spawn transform comes from
 * registering the marker position on the racing line's main route, traversing back by the
 * placement distance, and offsetting sideways within the line's limits.
 */
using System.Collections;
using Unity.Entities;
using Drasario.Common;
using Drasario.DOTS;
using Drasario.RacingLine.DOTS;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Racer;
using UnityEngine;
using Drasario.Vehicle;
using Unity.Collections;
using Unity.Mathematics;

namespace Drasario.Racing.Game.VehiclesPlacement
{
    public class RacingLineVehiclesPlacer : IRaceVehiclesPlacer
    {
        RacingLineVehiclesPlacementSettings _settings = null;

        public RacingLineVehiclesPlacer(RacingLineVehiclesPlacementSettings settings)
        {
            _settings = settings;
        }

        public override void Delete()
        {
            _settings = null;
            base.Delete();
        }

        public override IEnumerator PlaceVehicles(VehiclesPlacedEventHandler vehiclesPlacedCallback)
        {
            int rankedRacersCount = RankedRacersCount;
            for (int racerRank = 0; racerRank < rankedRacersCount; ++racerRank)
            {
                // Rank slots that were never assigned hold null and are skipped.
                IRacer racer = GetRankedRacerByRank(racerRank);
                if (racer != null)
                {
                    RacerPlacementData racerPlacementData = racer.Data.RacerPlacementData;
                    Vector3 spawnPosition;
                    Vector3 spawnEulerAngles;
                    // A racer whose spawn location cannot be computed is left where it is, and its
                    // lap value is not touched.
                    if (TryGetRaceStartSpawnLocation(racerPlacementData, out spawnPosition, out spawnEulerAngles))
                    {
                        IVehicleActorDynamicsModule vehicleActorDynamicsModule = racer.VehicleActor.DynamicsModule;
                        if (vehicleActorDynamicsModule != null)
                        {
                            // FrontPosition tells the dynamics module whether the spawn point is
                            // meant for the front or the center of the car.
                            vehicleActorDynamicsModule.SetTransformWithVelocity(spawnPosition, Quaternion.Euler(spawnEulerAngles), true, _settings.FrontPosition);
                            
                            Dynamics dynamics = vehicleActorDynamicsModule.Dynamics;
                            if (dynamics != null)
                            {
                                // After the move, racing line analysis and checkpoint state for
                                // the analysis entity are scheduled for reinitialization in the
                                // dynamics' own world.
                                World dynamicsWorld = Dynamics.GetDynamicsWorld(dynamics);
                                Entity dynamicsRacingLineAnalysisEntity = Dynamics.GetRacingLineAnalysisEntity(dynamics);
                                RacingLineAnalysisHelpers.ScheduleRacingLineAnalysisReinitializationPreparation(dynamicsRacingLineAnalysisEntity, dynamicsWorld);
                                CheckpointsHelper.ScheduleCheckpointsReinitializationPreparation(dynamicsRacingLineAnalysisEntity, dynamicsWorld);
                            }
                        }

                        // This lookup succeeds here, because a successful spawn location already
                        // required an entry at the same placement index.
                        _settings.TryGetRacingLinePlacementAtIndex(racerPlacementData.PlacementIndex, out RacingLinePlacementSettings racingLinePlacementSettings);
                        float distance = racingLinePlacementSettings.distance;
                        // A positive distance puts the racer behind the start marker; a distance
                        // of 8, for example, is traversed as -8 along the line.
                        SetInitialRacingLineValuesDependingOfStartCheckpoint(racer, distance > 0f);
                    }
                }
            }

            // The callback gets true regardless of how individual racers fared, and it runs before
            // the coroutine's single yield.
            vehiclesPlacedCallback?.Invoke(this, true);

            yield return null;
        }

        /// <summary>
        /// Only for racers not behind the start checkpoint is InitialRacingLineLap set to 0. The
        /// write goes through a command buffer from the main world's begin-simulation system, so it
        /// is applied when that system plays the buffer back.
        /// </summary>
        void SetInitialRacingLineValuesDependingOfStartCheckpoint(IRacer racer, bool behindStartCheckpoint)
        {
            EntityCommandBuffer commandBuffer = CommonDOTSManager.Instance.GetMainWorld().GetExistingSystemManaged<BeginSimulationEntityCommandBufferSystem>().CreateCommandBuffer();
            
            IVehicleActorDynamicsModule vehicleActorDynamicsModule = racer.VehicleActor.DynamicsModule;
            if (vehicleActorDynamicsModule == null || vehicleActorDynamicsModule.Dynamics == null)
            {
                return;
            }
            Entity dynamicsEntity = vehicleActorDynamicsModule.Dynamics.EntityECS;
            
            if (!behindStartCheckpoint)
            {
                commandBuffer.SetComponent<InitialRacingLineLap>(dynamicsEntity, new InitialRacingLineLap() { value = 0 });
            }
        }

        /// <summary>
        /// Uses only the track's first race marker as the start point. Returns false with zeroed
        /// outputs when the track has no markers, when the first marker is null, or when the race
        /// mode has no racing line management module.
        /// </summary>
        public override bool TryGetRaceStartSpawnLocation(RacerPlacementData racerPlacementData, out Vector3 spawnPosition, out Vector3 spawnEulerAngles)
        {
            Catalogs.ITrack track = RaceModeHelpers.GetTrackFromRace(RaceMode.RaceModeData.Race);
            if(track.RaceMarkers.Count <= 0)
            {
                IDrasarioLogger.LogError<RacingTags.RaceVehiclesPlacementTag>($"No RaceMarker in ITrack.");
                spawnPosition = Vector3.zero;
                spawnEulerAngles = Vector3.zero;
                return false;
            }

            RaceMarkerData raceMarkerData = track.RaceMarkers[0];
            if (raceMarkerData == null)
            {
                IDrasarioLogger.LogError<RacingTags.RaceVehiclesPlacementTag>($"No RaceMarkerData found in ITrack.");
                spawnPosition = Vector3.zero;
                spawnEulerAngles = Vector3.zero;
                return false;
            }

            bool canUseRacingLine = RaceMode.TryGetFirstModuleOfType(out IRacingLineManagementModule racingLineManagementModule);
            if (!canUseRacingLine)
            {
                IDrasarioLogger.LogError<RacingTags.RaceVehiclesPlacementTag>($"No RacingLineManagementModule found for the race mode.");
                spawnPosition = Vector3.zero;
                spawnEulerAngles = Vector3.zero;
                return false;
            }

            RacingLineDataContainer racingLineDataContainer = racingLineManagementModule.GetRacingLineDataContainer();
            // A new RacingLine is built from the container on every call.
            Drasario.RacingLine.DOTS.RacingLine racingLine = new Drasario.RacingLine.DOTS.RacingLine(racingLineDataContainer);
            return ComputeStartSpawnTransform(racerPlacementData.PlacementIndex, racingLine, _settings, raceMarkerData.Position, out spawnPosition, out spawnEulerAngles);
        }

        /// <summary>
        /// Traverses from the registration point by the negated placement distance, so positive
        /// distances move backward along the line. On success, the outputs hold the offset position
        /// and the rotation.
        /// </summary>
        public static bool ComputeStartSpawnTransform(int racerIndex, Drasario.RacingLine.DOTS.RacingLine racingLine, RacingLineVehiclesPlacementSettings placementSettings, RacingLineRegistrationData startCheckpointRegistrationData, out Vector3 spawnPosition, out Vector3 spawnEulerAngles)
        {
            spawnPosition = Vector3.zero;
            spawnEulerAngles = Vector3.zero;
            if (placementSettings.TryGetRacingLinePlacementAtIndex(racerIndex, out RacingLinePlacementSettings racingLinePlacementSettings))
            {
                TraversalRequestInput traversalRequestInput = new TraversalRequestInput(startCheckpointRegistrationData, -racingLinePlacementSettings.distance);
                if (RacingLineTraversalRequests.TraverseRacingLine(racingLine, traversalRequestInput, out TraversalRequestOuput traversalRequestOuput))
                {
                    Vector3 approximatePosition = RacingLineHelpers.GetApproximatePosition(racingLine, traversalRequestOuput.racingLineRegistrationData);
                    Vector3 upVector = RacingLineHelpers.GetUp(racingLine, traversalRequestOuput.racingLineRegistrationData);
                    Vector3 tangent = RacingLineHelpers.GetNormal(racingLine, traversalRequestOuput.racingLineRegistrationData);
                    Vector3 normal = RacingLineHelpers.GetNormal(racingLine, traversalRequestOuput.racingLineRegistrationData);
                    
                    // The spawn rotation looks along the direction held in tangent, with the
                    // line's up vector as up; its Euler angles become the output.
                    Quaternion tangentQuaternion = Quaternion.LookRotation(tangent, upVector);
                    Quaternion normalQuaternion = Quaternion.LookRotation(normal, upVector);
                    
                    float2 lateralMinMax = RacingLineHelpers.GetWaypointRacingLimits(racingLine, traversalRequestOuput.racingLineRegistrationData);
                    // The configured lateral offset is clamped into the waypoint's racing limits;
                    // with limits (-3, 4), an offset of 6 becomes 4 and -5 becomes -3.
                    float lateralDeviation = Mathf.Clamp(racingLinePlacementSettings.lateralDeviation, lateralMinMax.x, lateralMinMax.y);
                    
                    // The sideways shift follows the right axis of the rotation built from the
                    // normal.
                    spawnPosition = approximatePosition + normalQuaternion * Vector3.right * lateralDeviation;
                    spawnEulerAngles = tangentQuaternion.eulerAngles;
                    return true;
                }
                else
                {
                    IDrasarioLogger.LogError<RacingTags.RaceVehiclesPlacementTag>($"Failed to traverse the racing line.");
                }
                // On traversal failure the outputs stay zero, and TryGetRaceStartSpawnLocation
                // returns false.
                return false;
            }
            IDrasarioLogger.LogError<RacingTags.RaceVehiclesPlacementTag>($"Couldn't find RacingLinePlacementSettings at index {racerIndex}");
            return false;
        }

        /// <summary>
        /// Registers the start marker's position on the racing line, then hands the resulting
        /// registration data to the other overload to compute the spawn transform.
        /// </summary>
        public static bool ComputeStartSpawnTransform(int racerIndex, Drasario.RacingLine.DOTS.RacingLine racingLine, RacingLineVehiclesPlacementSettings placementSettings, Vector3 startCheckpointPosition, out Vector3 spawnPosition, out Vector3 spawnEulerAngles)
        {
            spawnPosition = Vector3.zero;
            spawnEulerAngles = Vector3.zero;
            GateLinkEligibilityParameters gateLinkEligibilityParameters = new GateLinkEligibilityParameters(true, 100f, 100f, true, true, false);
            
            // A single-entry route list makes the line's main route the only preferred route; Temp
            // allocations are released by the end of the frame.
            NativeArray<RacingLinePreferredRoute> preferredRoutes = new NativeArray<RacingLinePreferredRoute>(1, Allocator.Temp);
            preferredRoutes[0] = new RacingLinePreferredRoute {RouteId = racingLine.GetMainRouteId()};
            RouteEligibilityParameters routeEligibilityParameters = new RouteEligibilityParameters(true, preferredRoutes, false);
            
            RacingLineRegistrationParameters registrationParameters = new RacingLineRegistrationParameters(gateLinkEligibilityParameters, routeEligibilityParameters, false);
            
            if (RacingLineRegistrationRequests.TryRegisterOnRacingLine(startCheckpointPosition, racingLine, registrationParameters, out RacingLineRegistrationDataResult result))
            {
                return ComputeStartSpawnTransform(racerIndex, racingLine, placementSettings, result.racingLineRegistrationData, out spawnPosition, out spawnEulerAngles);
            }
            else
            {
                // On registration failure the outputs stay zero and false is returned.
                IDrasarioLogger.LogError<RacingTags.RaceVehiclesPlacementTag>($"Failed to register on the racing line.");
            }
            return false;
        }
    }
}
