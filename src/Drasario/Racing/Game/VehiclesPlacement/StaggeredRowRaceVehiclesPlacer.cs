/*
 * Places each ranked racer in a staggered row behind the track's first race marker. PlaceVehicles
 * asks TryGetRaceStartSpawnLocation for each racer's transform, moves its dynamics module there,
 * and schedules reinitialization of its racing line analysis and checkpoint state. The spawn
 * transform is computed in several steps. The marker position is registered on the racing line,
 * and the line is traversed backwards to an earlier point. A road-graph path is found between the
 * two points. The placer then walks back along that path by the racer's longitudinal distance and
 * shifts sideways by its alternating lateral deviation, clamped to keep a margin from the road
 * edges.
 */
namespace Drasario.Racing.Game.VehiclesPlacement
{
    using System;
    using System.Collections;
    using Catalogs;
    using Common;
    using Drasario.RacingLine.DOTS;
    using Racer;
    using RoadGraph;
    using TrackNetwork;
    using Unity.Collections;
    using UnityEngine;
    using Drasario.Vehicle;

    public class StaggeredRowRaceVehiclesPlacer : IRaceVehiclesPlacer
    {
        /// <summary>
        /// Set by the constructor and cleared by Delete; every spawn computation reads its
        /// distances and placement order.
        /// </summary>
        StaggeredRowRaceVehiclesPlacementSettings      _settings;

        public StaggeredRowRaceVehiclesPlacer(StaggeredRowRaceVehiclesPlacementSettings settings)
        {
            _settings = settings;
        }

        public override void Delete()
        {
            base.Delete();
            _settings = null;
        }

        public override IEnumerator PlaceVehicles(IRaceVehiclesPlacer.VehiclesPlacedEventHandler vehiclesPlacedCallback)
        {
            // Racers are visited in rank order; a null racer, or one whose spawn location cannot
            // be computed, is skipped and left where it is.
            var raceRacersCount = RankedRacersCount;

            for (int racerIndex = 0; racerIndex < raceRacersCount; racerIndex++)
            {
                IRacer racer = GetRankedRacerByRank(racerIndex);
                if (racer == null)
                    continue;

                // The slot in the row is picked by PlacementIndex from this data, not by the rank
                // loop index.
                var racerPlacementData = racer.Data.RacerPlacementData;
                if (!TryGetRaceStartSpawnLocation(racerPlacementData, out Vector3 spawnPosition, out Vector3 spawnEulerAngles))
                    continue;

                var vehicleActorDynamicsModule = racer.VehicleActor.DynamicsModule;
                if (vehicleActorDynamicsModule != null)
                {
                    vehicleActorDynamicsModule.SetTransformWithVelocity(spawnPosition, Quaternion.Euler(spawnEulerAngles), true, _settings.FrontPosition, 0.0f);
                    var dynamics = vehicleActorDynamicsModule.Dynamics;
                    // Reinitialization is scheduled only when the dynamics object exists; the move
                    // above happens regardless.
                    if (dynamics != null)
                    {
                        var dynamicsWorld = Dynamics.GetDynamicsWorld(dynamics);

                        RacingLineAnalysisHelpers.ScheduleRacingLineAnalysisReinitializationPreparation(Dynamics.GetRacingLineAnalysisEntity(dynamics), dynamicsWorld);
                        // need to reset the wrongway checkpoint during loading
                        CheckpointsHelper.ScheduleCheckpointsReinitializationPreparation(Dynamics.GetRacingLineAnalysisEntity(dynamics), dynamicsWorld);
                    }
                }
            }

            // Reports true even when racers were skipped; the callback fires before the single
            // yield, so placement completes during the coroutine's first step.
            vehiclesPlacedCallback?.Invoke(this, true);

            yield return null;
        }

        public override bool TryGetRaceStartSpawnLocation(RacerPlacementData  racerPlacementData, out Vector3 spawnPosition, out Vector3 spawnEulerAngles)
        {
            // Everything is recomputed on each call: track lookup, racing line construction,
            // registration and path finding are redone per racer.
            ITrack currentTrack = RaceModeHelpers.GetTrackFromRace(RaceMode.RaceModeData.Race);
            if (currentTrack.RaceMarkers.Count <= 0)
            {
                IDrasarioLogger.LogError<RacingTags.RaceVehiclesPlacementTag>("No RaceMarker in ITrack.");
                spawnPosition = Vector3.zero;
                spawnEulerAngles = Vector3.zero;

                return false;
            }

            // Only the first race marker serves as the start checkpoint, and only its position is
            // passed on; the spawn orientation comes from the road instead.
            RaceMarkerData raceMarkerData = currentTrack.RaceMarkers[0];
            if (raceMarkerData == null)
            {
                IDrasarioLogger.LogError<RacingTags.RaceVehiclesPlacementTag>("No RaceMarkerData found in ITrack.");
                spawnPosition = Vector3.zero;
                spawnEulerAngles = Vector3.zero;

                return false;
            }

            // The racing line is built from this module's data container, so without it no spawn
            // can be computed.
            if (!RaceMode.TryGetFirstModuleOfType<IRacingLineManagementModule>(out IRacingLineManagementModule racingLineManagementModule))
            {
                IDrasarioLogger.LogError<RacingTags.RaceVehiclesPlacementTag>("No IRacingLineManagementModule found in the game mode..");
                spawnPosition = Vector3.zero;
                spawnEulerAngles = Vector3.zero;

                return false;
            }

            // The road graph is read from Track.Current, while the marker above came from the
            // race's track.
            var roadGraph = Track.Current.RoadGraph;
            var racingLineDataContainer = racingLineManagementModule.GetRacingLineDataContainer();
            var racingLine = new RacingLine(racingLineDataContainer);

            return ComputeStartSpawnTransform(racerPlacementData.PlacementIndex, roadGraph, racingLine, _settings,
                raceMarkerData.Position, out spawnPosition, out spawnEulerAngles);
        }

        /// <summary>
        /// Works from a checkpoint already registered on the racing line and returns false, with
        /// zeroed outputs, only when the backward traversal fails.
        /// </summary>
        public static bool ComputeStartSpawnTransform(int racerIndex, Drasario.RoadGraph.RoadGraph roadGraph, RacingLine racingLine,
            StaggeredRowRaceVehiclesPlacementSettings placementSettings, Vector3 startCheckpointPosition, RacingLineRegistrationData startCheckpointRegistrationData,
            out Vector3 spawnPosition, out Vector3 spawnEulerAngles)
        {
            spawnPosition = Vector3.zero;
            spawnEulerAngles = Vector3.zero;

            // A negative length makes the traversal go backwards from the checkpoint; with the
            // default setting it moves 100 units back.
            var traverseInput = new TraversalRequestInput(startCheckpointRegistrationData, -placementSettings.MaxRacingLineTraversalDistance);
            TraversalRequestOuput traverseOutput = default;
            
            if (RacingLineTraversalRequests.TraverseRacingLine(racingLine, traverseInput, out traverseOutput))
            {
                Vector3 approximateStartPosition = RacingLineHelpers.GetApproximatePosition(racingLine, traverseOutput.racingLineRegistrationData);
                SplineLocation startNearestSpline = NearestSpline.GetNearest(roadGraph, startCheckpointPosition);
                SplineLocation endNearestSpline = NearestSpline.GetNearest(roadGraph, approximateStartPosition);
                
                Path<RoadNode, RoadArc> path = new Path<RoadNode, RoadArc>();
                ShortestPathFinder<RoadNode, RoadArc> finder =
                    new ShortestPathFinder<RoadNode, RoadArc>(roadGraph);
                // Searched from the spline behind the start towards the start spline, so the path
                // covers the stretch of road before the checkpoint.
                finder.FindPath(endNearestSpline, startNearestSpline, path);

                // Anchors the walk at the checkpoint's spline location on that path.
                PathItem<RoadNode, RoadArc> pathItem0 = new PathItem<RoadNode, RoadArc>(path, startNearestSpline);

                float distanceFromStartForRacerIndex =
                    GetDistanceFromStartForRacerIndex(racerIndex, placementSettings);
                float roadCenterLateralOffset = GetLateralDeviationForRacerIndex(racerIndex, placementSettings);

                // Moves back from the start by the racer's distance; only the resulting path item is used.
                pathItem0.GetPositionRec(-distanceFromStartForRacerIndex, out PathItem<RoadNode, RoadArc> pathItem);
                Vector3 pathItemPosition = pathItem.Position;

                // A positive offset means right of the centre; zero takes the left branch.
                // Example: deviation 1, right edge 1.5 away, minimum 1 gives min(1, 1.5 - 1) =
                // 0.5.
                if (roadCenterLateralOffset > 0)
                {
                    // Test the distance to the right road marker.
                    Vector3 rightPosition = PathItemHelper.GetRightPosition(pathItem);
                    float distanceFromRightSide = Vector3.Distance(pathItemPosition, rightPosition);
                    roadCenterLateralOffset = Math.Min(roadCenterLateralOffset, distanceFromRightSide - placementSettings.MinimumDistanceFromRoadLimits);
                }
                else
                {
                    // Test the distance to the left road marker.
                    Vector3 leftPosition = PathItemHelper.GetLeftPosition(pathItem);
                    float distanceFromLeftSide = Vector3.Distance(pathItemPosition, leftPosition);
                    // Mirror of the right case: deviation -1, left edge 1.5 away, minimum 1 gives
                    // max(-1, -1.5 + 1) = -0.5.
                    roadCenterLateralOffset = Math.Max(roadCenterLateralOffset, -distanceFromLeftSide + placementSettings.MinimumDistanceFromRoadLimits);
                }

                Matrix4x4 transformRoadCenter = PathItemHelper.GetTransformRoadCenter(pathItem);
                // Normalized so the offset is measured in world units along the road's lateral
                // axis at that path item.
                Vector3 rightVector = transformRoadCenter.GetRight();
                rightVector.Normalize();
                spawnPosition = pathItemPosition + rightVector * roadCenterLateralOffset;
                // The orientation follows the road centre at the spawn point, not the race marker.
                spawnEulerAngles = transformRoadCenter.rotation.eulerAngles;
                return true;
            }
            else
            {
                IDrasarioLogger.LogError<RacingTags.RaceVehiclesPlacementTag>("Failed to traverse the racing line.");
            }
            return false;
        }

        /// <summary>
        /// Registers the checkpoint position on the racing line, preferring the main route, then
        /// delegates to the overload above. The TempJob NativeArray is disposed after the
        /// computation on both the success and the failure path.
        /// </summary>
        public static bool ComputeStartSpawnTransform(int racerIndex, Drasario.RoadGraph.RoadGraph roadGraph, RacingLine racingLine,
            StaggeredRowRaceVehiclesPlacementSettings placementSettings, Vector3 startCheckpointPosition,
            out Vector3 spawnPosition, out Vector3 spawnEulerAngles)
        {
            spawnPosition = Vector3.zero;
            spawnEulerAngles = Vector3.zero;
            
            var preferredRoutes = new NativeArray<RacingLinePreferredRoute>(1, Allocator.TempJob){[0] = new RacingLinePreferredRoute{RouteId = racingLine.GetMainRouteId()}};
            var racingLineRegistrationParameters = new RacingLineRegistrationParameters(
                // registrationEligibilityParameters...
                new GateLinkEligibilityParameters(useEligibilityParameters:true, eligiblePositionMaxDistance:100.0f, 
                    maxLateralDistanceToLink:100.0f, shouldBeBetweenGates:true, shouldBeInLinkWidth:true, 
                    shouldBeAboveGates:false, linkBoundsMultiplierFactor:1.0f, 
                    maxHeight:100.0f, bottomOffset:0.0f),
                // routeEligibilityParameters
                new RouteEligibilityParameters(useRouteEligibilityParameters:true, 
                    preferredRoutes,
                    discardUnspecifiedRoutes:false),
                stopOnFirstEligibleResult:false);
            
            var registrationResult = new RacingLineRegistrationDataResult();
            
            bool computed = false;
            // Registration takes candidates up to 100 units away, gives the main route as the only
            // preferred route without discarding others, and does not stop at the first eligible
            // result.
            if (RacingLineRegistrationRequests.TryRegisterOnRacingLine(startCheckpointPosition, racingLine, racingLineRegistrationParameters,
                    out registrationResult))
            {
                computed = ComputeStartSpawnTransform(racerIndex, roadGraph, racingLine, placementSettings, startCheckpointPosition,
                    registrationResult.racingLineRegistrationData, out spawnPosition, out spawnEulerAngles);
            }
            else
            {
                IDrasarioLogger.LogError<RacingTags.RaceVehiclesPlacementTag>("Failed to register on the racing line.");
            }

            preferredRoutes.Dispose();
            return computed;
        }

        /// <summary>
        /// Example with defaults (offset 0, spacing 5): racer index 3 sits 0 + 3 * 5 = 15 units
        /// back along the path from the checkpoint.
        /// </summary>
        static float GetDistanceFromStartForRacerIndex(int racerIndex, StaggeredRowRaceVehiclesPlacementSettings placementSettings)
        {
            return placementSettings.LongitudinalStartCheckpointOffset + racerIndex * placementSettings.LongitudinalDistanceBetweenVehicles;
        }

        /// <summary>
        /// Even indices go to the starting side and odd indices to the other side: with StartLeft
        /// and deviation 1, indices 0, 1, 2 get -1, +1, -1. Negative means left, matching the clamp
        /// branches in ComputeStartSpawnTransform.
        /// </summary>
        static float GetLateralDeviationForRacerIndex(int racerIndex, StaggeredRowRaceVehiclesPlacementSettings placementSettings)
        {
            // A negative index gives parity -1 and is treated like an odd one.
            int parity = racerIndex % 2;
            switch (placementSettings.PlacementOrder)
            {
                case StaggeredRowRaceVehiclesPlacementSettings.PlacementOrderType.StartLeft:
                    if(parity == 0) return -placementSettings.CenterRoadLateralDeviation;
                    else return placementSettings.CenterRoadLateralDeviation;

                case StaggeredRowRaceVehiclesPlacementSettings.PlacementOrderType.StartRight:
                    if (parity == 0) return placementSettings.CenterRoadLateralDeviation;
                    else return -placementSettings.CenterRoadLateralDeviation;

                // Throws for any value other than the two defined orders;
                // TryGetRaceStartSpawnLocation does not catch it.
                default:
                    throw new System.ArgumentOutOfRangeException(nameof(placementSettings));
            }
        }
    }
}
