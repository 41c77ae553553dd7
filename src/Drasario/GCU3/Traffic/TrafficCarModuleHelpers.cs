/*
 * Links traffic cars to the racing line. A Burst job records racing-line analysis components onto
 * each traffic car's dynamics entity through a begin-simulation command buffer. Other methods turn
 * spawn settings into per-type counts and vehicle presets, read or project registrations and
 * normalized distances, and rewrite a traffic AI entity's lane and route components. Route kind
 * and lane count come from bits of the route tag, tested with the private constants. Nothing is
 * stored between calls. For spawning, GetFirstOutermostRouteEntrance yields the starting route
 * that GetSpawnSegmentsPerLaneIndex takes, and the segment queries read the per-lane segments it
 * builds.
 */
using Drasario.Ai.DOTS;
using Drasario.DOTS;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.GCU3.Actor;
using Drasario.GCU3.Ai.DOTS;
using Drasario.GCU3.RaceMode.Traffic;
using Drasario.GCU3.RacingLine;
using Drasario.GCU3.Vehicle.Configuration;
using Drasario.RacingLine.DOTS;
using System;
using System.Collections.Generic;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.GCU3.Traffic
{
    using Racing = Drasario.Racing;
    using RacingLine = Drasario.RacingLine.DOTS.RacingLine;

    /// <summary>
    /// Small helper class containing functions related to trafficCar module.
    /// </summary>
    public static class TrafficCarModuleHelpers
    {
        #region Constants
        /// <summary>
        /// Route tag identifying a the "Left" routes
        /// </summary>
        private const uint LeftRouteTag = 1u << 30;
        /// <summary>
        /// Route tag identifying a the "Right" routes
        /// </summary>
        private const uint RightRouteTag = 1u << 31;
        /// <summary>
        /// Route tag identifying a the "Exit" routes
        /// </summary>
        private const uint ExitRouteTag = 1 << 10;
        /// <summary>
        /// Route tag identifying a the "Entrance" routes
        /// </summary>
        private const uint EntranceRouteTag = 1 << 11;
        /// <summary>
        /// Route tag identifying a the "1 lane" routes
        /// </summary>
        private const uint OneLaneRouteTag = 1 << 1;
        /// <summary>
        /// Route tag identifying a the "2 lanes" routes
        /// </summary>
        private const uint TwoLanesRouteTag = 1 << 2;
        /// <summary>
        /// Route tag identifying a the "3 lanes" routes
        /// </summary>
        private const uint ThreeLanesRouteTag = 1 << 3;
        /// <summary>
        /// Route tag identifying a the "4 lanes" routes
        /// </summary>
        private const uint FourLanesRouteTag = 1 << 4;
        /// <summary>
        /// Route tag identifying a the "5 lanes" routes
        /// </summary>
        private const uint FiveLanesRouteTag = 1 << 5;
        /// <summary>
        /// Zone tag identifying if the zone is active
        /// </summary>
        private const int ActiveZoneTag = 2;
        #endregion

        /// <summary>
        /// Schedule the creation of the RacingLineAnalysisComponents data
        /// </summary>
        public static void AddRacingLineAnalysisComponent(TrafficManagementModule trafficManagementModule, RacingLineDataContainer racingLineDataContainer)
        {
            // Each traffic actor gets its own scheduled job, so one call schedules as many jobs as
            // there are actors; an empty actor list schedules nothing.
            int trafficActorsCount = trafficManagementModule.TrafficActors.Count;
            for (int i = 0; i < trafficActorsCount; i++)
            {
                CreateRacingLineAnalysisComponents(trafficManagementModule.TrafficActors[i], racingLineDataContainer);
            }
        }

        /// <summary>
        /// Create the RacingLineAnalysisComponents data
        /// </summary>
        private static void CreateRacingLineAnalysisComponents(TrafficActor trafficActor, RacingLineDataContainer racingLineDataContainer)
        {
            // The components always target the main world returned by CommonDOTSManager, and the
            // entity used is the ECS entity of the actor's traffic dynamics.
            World world = CommonDOTSManager.Instance.GetMainWorld();

            // Traffic cars are created with a race lap count of 0, which ends up in
            // RacingLineLapCount. The returned job handle is not kept here.
            ScheduleRacingLineAnalysisComponentsCreation(trafficActor.TrafficDynamicsModule.TrafficDynamics.EntityECS, racingLineDataContainer, world, raceLapCount: 0);
        }

        /// <summary>
        /// Schedule a job to create the RacingLineAnalysisComponents data
        /// </summary>
        private static JobHandle ScheduleRacingLineAnalysisComponentsCreation(Entity entity, RacingLineDataContainer racingLineDataContainer, World world, int raceLapCount)
        {
            // The commands are recorded into a buffer owned by
            // BeginSimulationEntityCommandBufferSystem. The components therefore only exist on the
            // entity after that system plays the buffer back at the start of a later simulation
            // update, not when the job finishes.
            var beginSimSystem = world.GetExistingSystemManaged<BeginSimulationEntityCommandBufferSystem>();
            var racingLineEventsSystem = world.GetExistingSystemManaged<RacingLineAnalysisEventsSystem>();

            EntityCommandBuffer entityCommandsBuffer = beginSimSystem.CreateCommandBuffer();
            // The event list belongs to RacingLineAnalysisEventsSystem. The job appends a
            // ComponentsCreated event to it, which is why the job is scheduled after that system's
            // EventWritersHandle rather than with no dependency.
            NativeList<RacinglineAnalysisEventData> racingLineEventDataList = racingLineEventsSystem.GetRacingLineEventDataList();

            // The creation data holds a default position, this racing line's id and the given lap
            // count; every other field is left at default, zero or false.
            JobHandle handle = new AddRacingLineAnalysisComponentsJob()
            {
                entity = entity,
                entityCommandsBuffer = entityCommandsBuffer,
                racingLine = new RacingLine(racingLineDataContainer),
                creationData = new RacingLineCreationData(position: default, racingLineDataContainer.Id, raceLapCount, default, 0, 0, 0, 0, false, false, 0),
                racingLineEventDataList = racingLineEventDataList
            }
            .Schedule(racingLineEventsSystem.EventWritersHandle);

            // Linking the handle
            racingLineEventsSystem.AddJobHandleFromRacingLineAnalysisSystem(handle);
            // AddJobHandleForProducer makes the command buffer system complete this job before
            // playing the buffer back. Without it, playback could run while the job is still
            // recording commands.
            beginSimSystem.AddJobHandleForProducer(handle);

            // The handle is returned so a caller can wait on this job; the events system has
            // already been given the same handle above.
            return handle;
        }

        /// <summary>
        /// Add RacingLine components to an entity
        /// </summary>
        private static EntityCommandBuffer AddRacingLineAnalysisComponents(Entity entity, RacingLine racingLine, EntityCommandBuffer entityCommandBuffer, RacingLineCreationData data)
        {
            // --------------------- //
            // Racing line container //
            // --------------------- //

            entityCommandBuffer.AddComponent(entity, new RacingLineContainer { racingLine = racingLine });



            // ----------------------------------- //
            // Current registration on racing line //
            // ----------------------------------- //

            entityCommandBuffer.AddComponent(entity, new RacingLineRegistration { value = data.racingLineRegistrationData });



            // ----------------------------- //
            // Current lateral deviation     //
            // ----------------------------- //

            entityCommandBuffer.AddComponent(entity, new RacingLineLateralDeviation { Value = 0 });



            // ------------------------------ //
            // Current and previous route ids //
            // ------------------------------ //

            entityCommandBuffer.AddComponent(entity, new RacingLineRouteStatus
            {
                CurrentRouteId = new RacingLineRouteId(data.currentRoute),
                PreviousRouteId = new RacingLineRouteId(data.currentRoute)
            });



            // ------------------------------- //
            // Current traveled distance on RL //
            // ------------------------------- //

            entityCommandBuffer.AddComponent(entity, new RacingLineTraveledDistance { value = data.crossedDistance });



            // ----------------------------------------- //
            // Current traveled normalized distance on RL //
            // ----------------------------------------- //

            entityCommandBuffer.AddComponent(entity, new RacingLineNormalizedTraveledDistance { normalizedDistance = data.normalizedDistance, offset = 0 });



            // ---------------------- //
            // Current wrong way data //
            // ---------------------- //
            entityCommandBuffer.AddComponent(entity, new RacingLineWrongWayStatus { isOnWrongWay = data.isOnWrongWay, wasPreviouslyOnWrongWay = data.wasPreviouslyOnWrongWay });

            // ---------------------- //
            // Preferred routes //
            // ---------------------- //
            entityCommandBuffer.AddBuffer<RacingLinePreferredRoute>(entity);
            // SetBuffer after AddBuffer records a replacement buffer: the route entries added
            // below are stored in the command buffer and copied onto the entity at playback,
            // replacing the empty buffer added just before.
            DynamicBuffer<RacingLinePreferredRoute> preferredRoutes = entityCommandBuffer.SetBuffer<RacingLinePreferredRoute>(entity);
            // Every route index from 0 to RoutesCount - 1 becomes a preferred route, in index
            // order; a racing line with a single route yields one entry for route 0. The
            // overlapping-registration buffer added next stays empty.
            for (int i = 0; i < racingLine.RoutesCount; i++)
            {
                preferredRoutes.Add(new RacingLinePreferredRoute { RouteId = new RacingLineRouteId(i) });
            }

            // ---------------------- //
            // Overlapping registration //
            // ---------------------- //
            entityCommandBuffer.AddBuffer<RacingLineOverlappingRegistration>(entity);

            // ---------------------- //
            // Is for calculating the lap //
            // ---------------------- //
            entityCommandBuffer.AddComponent(entity, new InitialRacingLineLap());

            // The lap index is taken from the creation data, and the lap count is narrowed to
            // short. Both route ids set above hold the same current route.
            entityCommandBuffer.AddComponent(entity, new RacingLineLap { CurrentLapIndex = data.lapIndex });
            // Lap Count
            entityCommandBuffer.AddComponent(entity, new RacingLineLapCount { value = (short)data.raceLapCount });

            // The same command buffer is handed back; the job ignores it.
            return entityCommandBuffer;
        }

        /// <summary>
        /// Tries to get the traffic car quantity to spawn. For each traffic car type, returns the quantity to spawn.
        /// </summary>
        /// <param name="spawnSettings">The settings to use for spawn.</param>
        /// <param name="trafficCarCount">The total number of traffic vehicles.</param>
        public static Dictionary<TrafficCarType, int> GetTrafficCarToSpawnPerType(List<TrafficCarTypeSpawnSetting> spawnSettings, int trafficCarCount)
        {
            // Keys are car types and values the rounded-up share of trafficCarCount for that type.
            Dictionary<TrafficCarType, int> result = new();

            int spawnSettingCount = spawnSettings.Count;
            for (int i = 0; i < spawnSettingCount; i++)
            {
                TrafficCarTypeSpawnSetting spawnSetting = spawnSettings[i];
                TrafficCarType carType = spawnSetting.CarType;
                // Each share is rounded up: 10 cars at 25 percent gives 2.5, so 3. Because every
                // type rounds up, the counts can add up to more than trafficCarCount (10 cars at
                // 25, 25 and 50 percent give 3 + 3 + 5 = 11), while percentages summing below 100
                // can give fewer. A 0 percent setting yields 0.
                int carToSpawnPerType = Mathf.CeilToInt(trafficCarCount * spawnSetting.SpawnChancePercentage / 100f);
                // Dictionary.Add throws ArgumentException when two settings share a car type, so
                // each type may appear only once in spawnSettings.
                result.Add(carType, carToSpawnPerType);
            }

            return result;
        }

        /// <summary>
        /// Tries to get the traffic car types to spawn.
        /// </summary>
        /// <param name="spawnSettings">The settings to use for spawn.</param>
        /// <param name="trafficCarCount">The total number of traffic vehicles.</param>
        public static List<TrafficCarType> GetTrafficCarTypesToSpawn(List<TrafficCarTypeSpawnSetting> spawnSettings, int trafficCarCount)
        {
            List<TrafficCarType> result = new();

            // The per-type counts are expanded into a flat list that holds each type once per car
            // to spawn, grouped by type: counts of 2 and 1 for two types give three entries.
            Dictionary<TrafficCarType, int> nbCarPerTrafficCarType = GetTrafficCarToSpawnPerType(spawnSettings, trafficCarCount);

            foreach (KeyValuePair<TrafficCarType, int> kvp in nbCarPerTrafficCarType)
            {
                int nbCarToSpawn = kvp.Value;
                for (int j = 0; j < nbCarToSpawn; j++)
                {
                    result.Add(kvp.Key);
                }
            }

            // The list length is the sum of the rounded-up counts and so can differ from
            // trafficCarCount.
            return result;
        }

        /// <summary>
        /// Tries to deduce vehicle presets from a list of traffic car type.
        /// </summary>
        public static List<VehiclePreset> GetVehiclePresetsToSpawn(TrafficSettings trafficSettings, List<TrafficCarType> trafficCarTypes, int trafficCarCount)
        {
            List<VehiclePreset> vehiclePresets = new();

            // One preset is drawn per entry, so a type listed three times gets three separate
            // calls to GetRandomVehiclePreset on its setting.
            foreach (TrafficCarType trafficCarType in trafficCarTypes)
            {
                TrafficCarTypeSpawnSetting carTypeSpawnData = GetCarTypeSpawnSetting(trafficSettings, trafficCarType);
                // A type with no setting in trafficSettings is logged and skipped, which makes the
                // result shorter than trafficCarTypes.
                if (carTypeSpawnData == null)
                {
                    IDrasarioLogger.LogError<GCU3Tags.RaceModes.Highway>("Could not get vehiclePreset to spawn.");
                    continue;
                }
                if (carTypeSpawnData.CarType == trafficCarType)
                {
                    VehiclePreset vehiclePreset = carTypeSpawnData.GetRandomVehiclePreset();
                    vehiclePresets.Add(vehiclePreset);
                }
            }

            // Presets keep the order of trafficCarTypes, minus any skipped entries.
            return vehiclePresets;
        }

        /// <summary>
        /// Retrieve the length of a trafficCarType from the traffic settings
        /// </summary>
        public static float GetTrafficCarTypeDefaultLength(TrafficSettings trafficSettings, TrafficCarType trafficCarType)
        {
            // The type must have a spawn setting: the result of GetCarTypeSpawnSetting is read
            // directly, and that method returns null when no setting matches, so an unknown type
            // throws NullReferenceException here.
            return GetCarTypeSpawnSetting(trafficSettings, trafficCarType).DefaultLength;
        }

        /// <summary>
        /// Does a raycast to register a given position on a given RaceLine.
        /// </summary>
        /// <param name="racingLine">The racing line to register on.</param>
        /// <param name="position">The position to registerd</param>
        /// <param name="racingLineRegistrationDataResult">The resulting registered position.</param>
        public static bool TryGetPositionOnRacingLine(RacingLine racingLine, float3 position, out RacingLineRegistrationDataResult racingLineRegistrationDataResult)
        {
            // All distance limits are 100 (eligible position distance, lateral distance to a link,
            // height), with a bounds multiplier of 1 and no bottom offset. Of the three placement
            // checks, only the between-gates one is switched on.
            GateLinkEligibilityParameters gateLinkEligibilityParameters = new GateLinkEligibilityParameters(
                useEligibilityParameters: true,
                eligiblePositionMaxDistance: 100f,
                maxLateralDistanceToLink: 100f,
                shouldBeBetweenGates: true,
                shouldBeInLinkWidth: false,
                shouldBeAboveGates: false,
                linkBoundsMultiplierFactor: 1f,
                maxHeight: 100f,
                bottomOffset: 0f);
            // No route restriction is applied, since RouteEligibilityParameters.NULL is passed
            // alongside the gate link parameters.
            RacingLineRegistrationParameters racingLineRegistrationParameters = new(gateLinkEligibilityParameters, RouteEligibilityParameters.NULL, true);
            // The result is exactly the outcome of TryRegisterOnRacingLine; on false, the out
            // value is whatever that request wrote.
            if (RacingLineRegistrationRequests.TryRegisterOnRacingLine(in position, in racingLine, in racingLineRegistrationParameters, out racingLineRegistrationDataResult))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Query raceline position for a traffic car
        /// </summary>
        public static float GetTrafficActorNormalizedDistance(TrafficRanking trafficRanking, TrafficActor trafficActor, RacingLine racingLine)
        {
            // Returns 0 both when there is no ranking and when the car has no cached racing-line
            // data, so a 0 result can't be told apart from a car at the very start of the line.
            if (trafficRanking == null)
            {
                return 0;
            }

            // The lookup is keyed by the ECS entity of the car's traffic dynamics, not by the
            // actor object.
            if (!trafficRanking.TryGetTrafficRacingLineData(trafficActor.TrafficDynamicsModule.TrafficDynamics.EntityECS, out TrafficRacingLineUserData trafficRacingLineData))
            {
                return 0;
            }

            // The cached registration is converted to a normalized distance with
            // RacingLineHelpers.GetNormalizedDistance against the racingLine argument.
            return RacingLineHelpers.GetNormalizedDistance(trafficRacingLineData.registrationData, racingLine);
        }

        /// <summary>
        /// Query raceline registration data for a traffic car
        /// </summary>
        public static RacingLineRegistrationData GetTrafficActorRegistrationData(TrafficRanking trafficRanking, TrafficActor trafficActor, RacingLine racingLine)
        {
            // Same lookup as GetTrafficActorNormalizedDistance, but failure yields
            // RacingLineRegistrationData.NULL instead of 0, which callers can test for.
            if (trafficRanking == null)
            {
                return RacingLineRegistrationData.NULL;
            }

            if (!trafficRanking.TryGetTrafficRacingLineData(trafficActor.TrafficDynamicsModule.TrafficDynamics.EntityECS, out TrafficRacingLineUserData trafficRacingLineData))
            {
                return RacingLineRegistrationData.NULL;
            }

            return trafficRacingLineData.registrationData;
        }

        /// <summary>
        /// Query raceline position for a player
        /// </summary>
        public static float GetPlayerNormalizedDistance(LiveRanking liveRanking, Racing.Racer.IRacer racer)
        {
            // A missing ranking is logged, while a racer absent from the ranking returns 0 without
            // logging.
            if (liveRanking == null)
            {
                Drasario.Common.Logger.LogError(nameof(Race.GCU3RaceModeHelpers), "GetRacerDistance : No LiveRanking");
                return 0;
            }

            // The nullable result lets HasValue separate an unranked racer from one with distance
            // data.
            LiveRanking.RacerDistanceData? racerDistanceData = liveRanking.GetRacerDistanceDataFromRacer(racer);

            if (!racerDistanceData.HasValue)
            {
                return 0;
            }

            return racerDistanceData.Value.normalizedDistance;
        }

        /// <summary>
        /// Query raceline registration data for a player
        /// </summary>
        public static RacingLineRegistrationData GetPlayerRacingLineRegistrationData(LiveRanking liveRanking, Racing.Racer.IRacer racer)
        {
            // A null ranking is logged and gives a default registration.
            if (liveRanking == null)
            {
                Drasario.Common.Logger.LogError(nameof(TrafficCarModuleHelpers), "GetPlayerRacingLineRegistrationData : No LiveRanking");
                return default;
            }

            RacingLineDataCacheSystem.RacingLineUserData racingLineUserData = default;
            // The registration comes from RacingLineDataCacheSystem in the main world, keyed by
            // the racer's vehicle dynamics entity. Only the most recent frame's data is read, and
            // default is returned when that entity has none cached.
            Entity entity = racer.VehicleActor.DynamicsModule.Dynamics.EntityECS;
            World world = CommonDOTSManager.Instance.GetMainWorld();
            RacingLineDataCacheSystem racingLineDataCache = world.GetExistingSystemManaged<RacingLineDataCacheSystem>();
            if (!racingLineDataCache.TryGetMostRecentFrameRacingLineUserData(entity, out racingLineUserData))
            {
                return default;
            }

            return racingLineUserData.racingLineRegistrationData;
        }

        /// <summary>
        /// Query the racer in the first position
        /// </summary>
        public static Racing.Racer.IRacer GetFirstPositionRacer(LiveRanking liveRanking)
        {
            // An empty ranking is handled like a missing one: it is logged, and null is returned.
            if (liveRanking == null || liveRanking.RacersRacerDistanceData.Length == 0)
            {
                Drasario.Common.Logger.LogError(nameof(TrafficCarModuleHelpers), "GetFirstPositionRacer : No LiveRanking");
                return null;
            }

            // Entry 0 of RacersRacerDistanceData is taken as first place, and GetLastPositionRacer
            // takes the entry at [^1], so the array's order defines both results.
            return liveRanking.GetRacerFormRacerDistanceData(liveRanking.RacersRacerDistanceData[0]);
        }

        /// <summary>
        /// Query the racer in the last position
        /// </summary>
        public static Racing.Racer.IRacer GetLastPositionRacer(LiveRanking liveRanking)
        {
            if (liveRanking == null || liveRanking.RacersRacerDistanceData.Length == 0)
            {
                Drasario.Common.Logger.LogError(nameof(TrafficCarModuleHelpers), "GetFirstPositionRacer : No LiveRanking");
                return null;
            }

            // [^1] is the last element; with a single ranked racer, both this and
            // GetFirstPositionRacer return the same racer.
            return liveRanking.GetRacerFormRacerDistanceData(liveRanking.RacersRacerDistanceData[^1]);
        }

        /// <summary>
        /// Get the normalized distance on the main route for a given id
        /// </summary>
        public static float GetNormalizedDistanceOnMainFromLinkId(RacingLine racingLine, RacingLineGateLinkId linkId)
        {
            // The link's index gives its gate pair, and the normalized distance of the link's from
            // gate is returned. Any position along a link therefore maps to the distance of that
            // link's starting gate.
            int linkIndex = racingLine.GetGateLinkIndex(linkId);
            return racingLine.GetNormalizedDistance(racingLine.GetGateLinkGatesIdsFromIndex(linkIndex).fromGateId);
        }

        /// <summary>
        /// Returns true if the traffic goes from the max values of the main normalized distance to its min values
        /// </summary>
        public static bool HasMainNormalizedDistanceCrossedRacingLineStart(bool isPlayerGoingForward, float mainNormalizedDistance, float previousMainNormalizedDistance)
        {
            // Going forward, any drop counts: 0.98 then 0.02 returns true. Going backward, any
            // rise counts: 0.02 then 0.98 returns true. Equal values return false either way. Only
            // the sign of the change is tested, so a small step the wrong way also returns true.
            return (isPlayerGoingForward && previousMainNormalizedDistance > mainNormalizedDistance) ||
                    (!isPlayerGoingForward && previousMainNormalizedDistance < mainNormalizedDistance);
        }

        /// <summary>
        /// Projects a registration on the main route onto the given route, when the registration lies between routes that include it
        /// </summary>
        public static RacingLineRegistrationData GetMainRacingLineRegistrationProjectedOntoRoute(RacingLine racingLine, RacingLineRouteId routeId, RacingLineRegistrationData inputData, ref List<RacingLineRouteId> racingLineRoutes)
        {
            // A registration whose link is already on the target route is returned unchanged.
            if (GCU3RacingLineHelpers.IsLinkOnRoute(racingLine, routeId, inputData.linkId))
            {
                return inputData;
            }

            // racingLineRoutes is passed by ref to IsLinkBetweenRoutes and then searched for
            // routeId. A link that lies between no routes leaves the input unprojected.
            if (!GCU3RacingLineHelpers.IsLinkBetweenRoutes(in racingLine, in inputData.linkId, ref racingLineRoutes))
            {
                return inputData;
            }

            // Projection only happens when the target route is among the routes found for the
            // link.
            if (!racingLineRoutes.Contains(routeId))
            {
                return inputData;
            }

            RacingLineRouteId mainRouteId = racingLine.GetMainRouteId();
            RacingLineRoute route = racingLine.GetRoute(routeId);
            int fromLinkIndex = racingLine.GetGateLinkIndex(route.fromGateLinkId);
            int toLinkIndex = racingLine.GetGateLinkIndex(route.toGateLinkId);
            GateLinkGatesIds fromGatesIds = racingLine.GetGateLinkGatesIdsFromIndex(fromLinkIndex);
            GateLinkGatesIds toGatesIds = racingLine.GetGateLinkGatesIdsFromIndex(toLinkIndex);

            // The start and end distances are taken at the route's outer gates, the from gate of
            // its first link and the to gate of its last link. Each gate id value is wrapped as a
            // link id and measured with a 0 offset.
            RacingLineGateLinkId routeStartLinkId = new RacingLineGateLinkId((int)fromGatesIds.fromGateId.value);
            RacingLineGateLinkId routeEndLinkId = new RacingLineGateLinkId((int)toGatesIds.toGateId.value);
            float routeStartDistance = RacingLineHelpers.GetNormalizedRouteDistance(routeStartLinkId, 0f, racingLine);
            float routeEndDistance = RacingLineHelpers.GetNormalizedRouteDistance(routeEndLinkId, 0f, racingLine);
            // The registration's place between those two distances becomes a 0 to 1 fraction and
            // then a length along the route. With start 0.2, end 0.4 and the registration at 0.25,
            // the fraction is 0.25, which is 125 m on a 500 m non-looping route. Equal start and
            // end distances divide by zero and give a non-finite fraction.
            float relativeDistance = GetRouteRelativeDistance((RacingLineHelpers.GetNormalizedRouteDistance(inputData, racingLine) - routeStartDistance) / (routeEndDistance - routeStartDistance), racingLine, routeId);

            // The traversal prefers the target route first and main second.
            NativeArray<RacingLinePreferredRoute> preferredRoutes = new NativeArray<RacingLinePreferredRoute>(2, Allocator.Temp);
            preferredRoutes[0] = new RacingLinePreferredRoute { RouteId = routeId };
            preferredRoutes[1] = new RacingLinePreferredRoute { RouteId = mainRouteId };

            // Traversal starts at the route's first link with a zero offset and walks
            // relativeDistance along it; the registration it reaches is the projected result.
            TraversalRequestInput traversalInput = new TraversalRequestInput(route.fromGateLinkId, 0f, relativeDistance, preferredRoutes);
            if (RacingLineTraversalRequests.TraverseRacingLine(racingLine, traversalInput, out TraversalRequestOuput traversalOutput))
            {
                return traversalOutput.racingLineRegistrationData;
            }

            // When traversal fails, the temporary array is disposed and the unprojected input is
            // returned.
            preferredRoutes.Dispose();
            return inputData;
        }

        /// <summary>
        /// Projects a registration on a side route onto the main route
        /// </summary>
        public static RacingLineRegistrationData GetRacingLineRegistrationProjectedOntoMain(RacingLine racingLine, RacingLineRegistrationData inputData)
        {
            // A link that belongs to no route, or to main, needs no projection, and the input is
            // returned.
            if (!racingLine.TryGetRouteIdFromLink(inputData.linkId, out RacingLineRouteId routeId))
            {
                return inputData;
            }

            RacingLineRouteId mainRouteId = racingLine.GetMainRouteId();
            if (routeId == mainRouteId)
            {
                return inputData;
            }

            RacingLineRoute route = racingLine.GetRoute(routeId);
            int fromLinkIndex = racingLine.GetGateLinkIndex(route.fromGateLinkId);
            int toLinkIndex = racingLine.GetGateLinkIndex(route.toGateLinkId);
            GateLinkGatesIds fromGatesIds = racingLine.GetGateLinkGatesIdsFromIndex(fromLinkIndex);
            GateLinkGatesIds toGatesIds = racingLine.GetGateLinkGatesIdsFromIndex(toLinkIndex);

            RacingLineGateLinkId routeStartLinkId = new RacingLineGateLinkId((int)fromGatesIds.fromGateId.value);
            // The normalized position along the side route is scaled by the main-route length
            // spanned by that route. A registration halfway along a route whose gates span 300 m
            // of main yields 150 m, measured from the route's first gate.
            float normalizedRouteDistance = RacingLineHelpers.GetNormalizedRouteDistance(inputData, racingLine);
            float mainRelativeDistance = GetMainRouteRelativeDistance(fromGatesIds.fromGateId, toGatesIds.toGateId, racingLine);
            float distanceOnMain = normalizedRouteDistance * mainRelativeDistance;

            // Only main is preferred, so the traversal from the route's start gate follows main.
            NativeArray<RacingLinePreferredRoute> preferredRoutes = new NativeArray<RacingLinePreferredRoute>(1, Allocator.Temp);
            preferredRoutes[0] = new RacingLinePreferredRoute { RouteId = mainRouteId };

            // The start link is the route's first gate id value wrapped as a link id, with offset
            // 0.
            TraversalRequestInput traversalInput = new TraversalRequestInput(routeStartLinkId, 0f, distanceOnMain, preferredRoutes);
            if (RacingLineTraversalRequests.TraverseRacingLine(racingLine, traversalInput, out TraversalRequestOuput traversalOutput))
            {
                return traversalOutput.racingLineRegistrationData;
            }

            preferredRoutes.Dispose();
            return inputData;
        }

        /// <summary>
        /// Projects the normalized distance from 0 to 1 onto a route with respect to its route length
        /// </summary>
        public static float GetRouteRelativeDistance(float relativeNormalizedDistance, RacingLine racingLine, RacingLineRouteId routeId)
        {
            // Looping routes take the shorter way round: a fraction whose size is above 0.5 is
            // shifted by one, so 0.8 becomes -0.2 and -0.7 becomes 0.3, before it is scaled by the
            // route length. On a 1000 m looping route, 0.8 gives -200; on a non-looping route it
            // gives 800.
            float routeLength = racingLine.GetRouteLength(routeId);

            float normDistance;
            if (racingLine.IsRouteLooping(routeId))
            {
                normDistance = relativeNormalizedDistance;
                relativeNormalizedDistance = routeLength * (math.abs(normDistance) > 0.5f ? normDistance - math.sign(normDistance) : normDistance);
            }
            else
            {
                relativeNormalizedDistance = routeLength * relativeNormalizedDistance;
            }

            return relativeNormalizedDistance;
        }

        /// <summary>
        /// Get the relative distance on the main route
        /// </summary>
        public static float GetMainRouteRelativeDistance(RacingLineGateId fromGateId, RacingLineGateId toGateId, RacingLine racingLine)
        {
            // The same shorter-way rule as GetRouteRelativeDistance is applied to the gap between
            // two gates on main. From 0.9 to 0.1 on a looping 2000 m main, the gap of -0.8 becomes
            // 0.2 and the result is 400; on a non-looping main it would be -1600. The sign gives
            // the direction, so negative results are possible.
            RacingLineRouteId mainRouteId = racingLine.GetMainRouteId();
            float routeLength = racingLine.GetRouteLength(mainRouteId);
            float normalizedStartDistance = racingLine.GetNormalizedDistance(fromGateId);

            float normalizedEndDistance = racingLine.GetNormalizedDistance(toGateId);
            float normDistance;
            if (racingLine.IsRouteLooping(mainRouteId))
            {
                normDistance = normalizedEndDistance - normalizedStartDistance;
                normalizedEndDistance = routeLength * (math.abs(normDistance) > 0.5f ? normDistance - math.sign(normDistance) : normDistance);
            }
            else
            {
                normalizedEndDistance = routeLength * (normalizedEndDistance - normalizedStartDistance);
            }

            return normalizedEndDistance;
        }

        /// <summary>
        /// Retrieve the background progression from the pattern length and the main route length
        /// </summary>
        public static float GetProgressionFromPatternLength(RacingLine racingLine, float patternLenght)
        {
            // The result is the inverse of main length times pattern length: a 2000 m main and a
            // pattern length of 0.5 give 1 / 1000 = 0.001. A zero length or pattern gives
            // infinity.
            float mainRouteLength = racingLine.GetMainRouteLength();
            return 1.0f / (mainRouteLength * patternLenght);
        }

        /// <summary>
        /// Update the recevied traffic car's lane component with the new data.
        /// </summary>
        public static void UpdateTrafficAiLaneComponent(Entity trafficDynamicEntity, World world, int newLaneIndex, int newMaxCount, float targetVelocityInKmph)
        {
            // The AI behaviour entity is found from the dynamics entity; if it can't be found, the
            // error is logged and nothing is changed.
            if (!IAiManager.Instance.TryGetAiBehaviourMainEntityFromDynamicsEntity(trafficDynamicEntity, out Entity aiBehaviourEntity))
            {
                IDrasarioLogger.LogError<GCU3Tags>(nameof(TrafficCarModuleHelpers), "Can't find the ai entity from the dynamic entity.");
                return;
            }

            // Current values are read directly from the EntityManager, but the new values are only
            // recorded into a buffer of AiBehavioursEntityCommandBufferSystem. They take effect
            // when that system plays back, not when this method returns.
            var ecbSystem = world.GetExistingSystemManaged<AiBehavioursEntityCommandBufferSystem>();
            EntityManager entityManager = world.EntityManager;
            EntityCommandBuffer ecb = ecbSystem.CreateCommandBuffer();

            //Lane Index
            if (!entityManager.HasComponent<AiLaneComponentData>(aiBehaviourEntity))
            {
                // Each missing component stops the method after logging. Commands already recorded
                // for earlier components stay in the buffer and are still applied, so a stop
                // midway leaves a partial update.
                IDrasarioLogger.LogError<GCU3Tags>(nameof(TrafficCarModuleHelpers), "The traffic ai entity has not the AiLaneComponentData, thus we can't modify it.");
                return;
            }

            AiLaneComponentData aiLaneComponentData = entityManager.GetComponentData<AiLaneComponentData>(aiBehaviourEntity);
            // The lane index is clamped into 0 to newMaxCount - 1 and stored as a byte: index 5
            // with 3 lanes gives 2, and index -1 gives 0. With 0 lanes, min yields -1 and max
            // turns it into 0. The lane count is also cast to byte.
            aiLaneComponentData.laneIndex = (byte)math.max(0, math.min(newLaneIndex, newMaxCount - 1));
            aiLaneComponentData.laneCount = (byte)newMaxCount;

            ecb.SetComponent(aiBehaviourEntity, aiLaneComponentData);

            // Target Velocity
            if (!entityManager.HasComponent<AiLaneTargetVelocity>(aiBehaviourEntity))
            {
                IDrasarioLogger.LogError<GCU3Tags>(nameof(TrafficCarModuleHelpers), "The traffic ai entity has not the AiLaneTargetVelocity, thus we can't modify it.");
                return;
            }

            AiLaneTargetVelocity aiLaneTargetVelocityData = entityManager.GetComponentData<AiLaneTargetVelocity>(aiBehaviourEntity);
            // The input is in km/h and is stored in m/s, so 90 km/h becomes 25 m/s.
            aiLaneTargetVelocityData.value = targetVelocityInKmph * Common.Constants.KmphToMps;

            ecb.SetComponent(aiBehaviourEntity, aiLaneTargetVelocityData);

            // Ai route selection
            if (!entityManager.HasComponent<TrafficAiRouteSelection>(aiBehaviourEntity))
            {
                IDrasarioLogger.LogError<GCU3Tags>(nameof(TrafficCarModuleHelpers), "The traffic ai entity has not the TrafficAiRouteSelection, thus we can't modify it.");
                return;
            }

            TrafficAiRouteSelection aiRouteSelection = entityManager.GetComponentData<TrafficAiRouteSelection>(aiBehaviourEntity);
            // The target route is cleared to NULL. The next blocks replace the route transition
            // with NULL, clear the AI's current and previous route ids, and set
            // PreferredRouteChanged.
            aiRouteSelection.targetRouteId = RacingLineRouteId.NULL;

            ecb.SetComponent(aiBehaviourEntity, aiRouteSelection);

            // Ai traffic route transition
            if (!entityManager.HasComponent<TrafficAiRouteTransition>(aiBehaviourEntity))
            {
                IDrasarioLogger.LogError<GCU3Tags>(nameof(TrafficCarModuleHelpers), "The traffic ai entity has not the TrafficAiRouteTransition, thus we can't modify it.");
                return;
            }

            // The transition is overwritten with NULL without being read, but the component must
            // still exist for the method to continue.
            TrafficAiRouteTransition aiTrafficRouteTransition = TrafficAiRouteTransition.NULL;
            ecb.SetComponent(aiBehaviourEntity, aiTrafficRouteTransition);

            // Route status
            if (!entityManager.HasComponent<AiRouteStatus>(aiBehaviourEntity))
            {
                IDrasarioLogger.LogError<GCU3Tags>(nameof(TrafficCarModuleHelpers), "The traffic ai entity has not the AiRouteStatus, thus we can't modify it.");
                return;
            }

            AiRouteStatus aiRouteStatus = entityManager.GetComponentData<AiRouteStatus>(aiBehaviourEntity);
            aiRouteStatus.PreferredRouteChanged = true;
            aiRouteStatus.CurrentRouteId = RacingLineRouteId.NULL;
            aiRouteStatus.PreviousRouteId = RacingLineRouteId.NULL;

            ecb.SetComponent(aiBehaviourEntity, aiRouteStatus);

            // Route Status
            if (!entityManager.HasComponent<RacingLineRouteStatus>(trafficDynamicEntity))
            {
                // This last component is read from and written to the dynamics entity, not the AI
                // entity. Both of its route ids are cleared and ForceRouteChange is set.
                IDrasarioLogger.LogError<GCU3Tags>(nameof(TrafficCarModuleHelpers), "The traffic ai entity has not the RacingLineRouteStatus, thus we can't modify it.");
                return;
            }

            RacingLineRouteStatus colorComponent = entityManager.GetComponentData<RacingLineRouteStatus>(trafficDynamicEntity);
            colorComponent.CurrentRouteId = RacingLineRouteId.NULL;
            colorComponent.PreviousRouteId = RacingLineRouteId.NULL;
            colorComponent.ForceRouteChange = true;

            ecb.SetComponent(trafficDynamicEntity, colorComponent);
        }

        /// <summary>
        /// Returns if the traffic actor's current route id is not NULL.
        /// </summary>
        public static bool IsTrafficActorOnValidRoute(Entity trafficDynamicEntity, TrafficRanking trafficRanking)
        {
            // A missing ranking, or no cached racing-line data for the entity, counts as not being
            // on a valid route.
            if (trafficRanking == null || !trafficRanking.TryGetTrafficRacingLineData(trafficDynamicEntity, out TrafficRacingLineUserData trafficRacingLineData))
            {
                return false;
            }

            return trafficRacingLineData.racingLineRouteStatus.CurrentRouteId != RacingLineRouteId.NULL;
        }

        /// <summary>
        /// Get a traffic car's spawn settings.
        /// </summary>
        public static TrafficCarTypeSpawnSetting GetCarTypeSpawnSetting(TrafficSettings trafficSettings, TrafficCarType trafficCarType)
        {
            // A linear search returns the first setting with a matching type, or null if none
            // matches; when types are duplicated, the later settings are never returned.
            int numberOfTrafficCarTypes = trafficSettings.TrafficCarSpawnSettings.Count;
            for (int i = 0; i < numberOfTrafficCarTypes; i++)
            {
                TrafficCarTypeSpawnSetting trafficCarTypeSpawnSetting = trafficSettings.TrafficCarSpawnSettings[i];

                if (trafficCarTypeSpawnSetting.CarType == trafficCarType)
                {
                    return trafficCarTypeSpawnSetting;
                }
            }

            return null;
        }

        /// <summary>
        /// Get the relative lane index (0 based)
        /// </summary>
        public static int GetRelativeLaneIndex(List<int> laneIndexes, int laneIndex)
        {
            // A lane present in the list gives its position. Otherwise the list is shifted so its
            // first element becomes 0 and searched again: [-2, -1, 0] with lane 1 becomes [0, 1,
            // 2] and gives position 1. A lane absent from both gives -1 from IndexOf.
            if (!laneIndexes.Contains(laneIndex))
            {
                return GetTranslatedIndexList(laneIndexes).IndexOf(laneIndex);
            }
            return laneIndexes.IndexOf(laneIndex);
        }

        /// <summary>
        /// Translate all indexes so that the lowest index is 0
        /// </summary>
        public static List<int> GetTranslatedIndexList(in List<int> indexes)
        {
            // The input is copied into a new list, so the caller's list is never shifted.
            List<int> translatedList = new List<int>(indexes);
            int laneCount = translatedList.Count;
            // The shift is minus the first element and only applies when that element is negative,
            // so [-3, -1, 2] becomes [0, 2, 5]. Empty lists, or lists starting at 0 or above, are
            // returned unshifted, and the lowest value reaches 0 only when the list starts with
            // its minimum.
            if (laneCount > 0 && translatedList[0] < 0)
            {
                int translate = translatedList[0] * -1;
                for (int i = 0; i < laneCount; i++)
                {
                    int newValue = translatedList[i] + translate;
                    translatedList[i] = newValue;
                }
            }
            return translatedList;
        }

        /// <summary>
        /// Retrieve the route entrance that has the most outer lane index
        /// </summary>
        public static RacingLineRouteId GetFirstOutermostRouteEntrance(RacingLine racingLine, List<RacingLineRouteId> routes, out int minValue, out int maxValue)
        {
            // minValue and maxValue start at the int extremes, so an empty route list returns them
            // that way, together with a NULL route.
            minValue = int.MaxValue;
            maxValue = int.MinValue;
            int routesCount = routes.Count;
            int currentLaneIndex = 0;
            RacingLineRouteId outermostRouteId = RacingLineRouteId.NULL;
            for (int i = 0; i < routesCount; i++)
            {
                RacingLineRouteId routeId = routes[i];
                // A running lane total follows the routes in list order: entrances add their lane
                // count, exits subtract theirs, and other routes leave it unchanged.
                int newLaneCount = GetLaneCountFromRouteTag(racingLine, routeId);

                if (IsRouteEntrance(racingLine, routeId))
                {
                    currentLaneIndex += newLaneCount;
                }
                else if (IsRouteExit(racingLine, routeId))
                {
                    currentLaneIndex -= newLaneCount;
                }

                // Strict greater-than keeps the first route that reaches the highest total. Routes
                // [entrance 2 lanes, exit 1 lane, entrance 1 lane] give totals 2, 1, 2, so the
                // first route is returned with max 2 and min 1. The first route always sets
                // maxValue whatever its kind, so it is returned whenever no later total is higher.
                if (currentLaneIndex > maxValue)
                {
                    maxValue = currentLaneIndex;
                    outermostRouteId = routeId;
                }

                if (currentLaneIndex < minValue)
                {
                    minValue = currentLaneIndex;
                }
            }
            return outermostRouteId;
        }

        /// <summary>
        /// Retrieve the spawn segments per lane
        /// Ex: { 0 : [{ SegmentStart : Route A Start, SegmentEnd : Route A End}, { SegmentStart : Route C Start, SegmentEnd : Route C End }],
        ///       1 : [{ SegmentStart : Route A Start, SegmentEnd : Route B End}] }
        /// </summary>
        public static Dictionary<int, List<SpawnNormalizedDistanceSegment>> GetSpawnSegmentsPerLaneIndex(RacingLine racingLine, List<RacingLineRouteId> routeIds, RacingLineRouteId outermostRouteId, bool isRightside, List<int> laneIndexes, out Dictionary<int, List<RacingLineRouteId>> routesPerLaneIndex)
        {
            routesPerLaneIndex = new();
            List<RacingLineRouteId> isolatedRoutes = new(routeIds);
            List<int> isolatedLaneIndexes = new(laneIndexes);
            // Lanes are used in sorted order, ascending for left-side traffic and descending when
            // isRightside is set, and position 0 of that order is where the walk below begins.
            // Each segment holds a normalized start and end on main, and routesPerLaneIndex
            // records every route that touched each lane.
            isolatedLaneIndexes.Sort();

            if (isRightside)
            {
                isolatedLaneIndexes.Reverse();
            }

            Dictionary<int, List<SpawnNormalizedDistanceSegment>> segmentsPerLaneIndex = new();
            foreach (int value in isolatedLaneIndexes)
            {
                // Every lane gets an empty segment list and route list up front, so later lookups
                // by lane can't miss. Duplicate lane indexes make Dictionary.Add throw.
                segmentsPerLaneIndex.Add(value, new());
                routesPerLaneIndex.Add(value, new());
            }

            // The starting route opens one segment on each of its first lanes in lane order. Each
            // segment starts at the route's limit-link distance and ends at float.MaxValue, which
            // a later exit overwrites. The lane list needs at least as many entries as the route
            // has lanes, or the indexing throws.
            int outermostLaneCount = GetLaneCountFromRouteTag(racingLine, outermostRouteId);
            for (int i = 0; i < outermostLaneCount; i++)
            {
                int currentLaneIndex = isolatedLaneIndexes[i];
                GetNormalizedDistanceFromLimitLinkId(racingLine, outermostRouteId, out float normalizedEndRoute);
                SpawnNormalizedDistanceSegment newSegment = new(normalizedEndRoute, float.MaxValue);
                segmentsPerLaneIndex[currentLaneIndex].Add(newSegment);

                routesPerLaneIndex[currentLaneIndex].Add(outermostRouteId);
            }

            // The walk begins on the first lane in lane order and on the route that follows the
            // starting route in routeIds, wrapping to index 0 after the last route.
            int lastLaneIndex = isolatedLaneIndexes[0];
            bool currentRouteIsEntrance = false;
            int routesCount = routeIds.Count;
            // With the starting route at index 2 of 3, (2 + 1) % 3 selects index 0. If the
            // starting route is the only route, it selects itself; after its removal the list is
            // empty, and only the starting route's segments are returned.
            int routeCircularIndex = (routeIds.IndexOf(outermostRouteId) + 1) % routesCount;
            RacingLineRouteId currentRouteId = isolatedRoutes[routeCircularIndex];
            isolatedRoutes.Remove(outermostRouteId);
            // Removing a route shifts positions, so the current route's index is looked up again
            // in the shortened list.
            routeCircularIndex = isolatedRoutes.IndexOf(currentRouteId);
            if (isolatedRoutes.Count == 0)
            {
                return segmentsPerLaneIndex;
            }
            // Routes are visited in circular order, and each is removed once handled, unless one
            // of its exit lanes has no segment yet.
            bool shouldRemoveRoute = true;
            for (int i = 0; i < routesCount; i++)
            {
                int isolatedRoutesCount = isolatedRoutes.Count;
                // An entrance sets the start of the first segment on its lane that still has no
                // start; if there is none, it opens a new segment starting at the entrance's limit
                // distance. Entrances move through the lane order toward position 0.
                if (IsRouteEntrance(racingLine, currentRouteId))
                {
                    int laneCount = GetLaneCountFromRouteTag(racingLine, currentRouteId);
                    // The flag is false after an entrance and true after an exit. When it is true,
                    // the entrance's first lane is the last lane used.
                    if (currentRouteIsEntrance)
                    {
                        for (int j = 0; j < laneCount; j++)
                        {
                            // Mathf.Clamp(j, 0, 1) is 0 for the first lane and 1 afterwards, so
                            // from position 3 a 2-lane entrance uses positions 3 and then 2.
                            // Stepping below position 0 throws.
                            lastLaneIndex = isolatedLaneIndexes[isolatedLaneIndexes.IndexOf(lastLaneIndex) - Mathf.Clamp(j, 0, 1)];
                            if (TryGetLastCompleteSegment(segmentsPerLaneIndex, isEntrance: true, lastLaneIndex, out SpawnNormalizedDistanceSegment lastCompleteSegment, out int lastCompleteSegmentIndex))
                            {
                                GetNormalizedDistanceFromLimitLinkId(racingLine, currentRouteId, out float normalizedStartLink);
                                lastCompleteSegment = new(normalizedStartLink, lastCompleteSegment.End);
                                segmentsPerLaneIndex[lastLaneIndex][lastCompleteSegmentIndex] = lastCompleteSegment;
                                routesPerLaneIndex[lastLaneIndex].Add(currentRouteId);
                            }
                            else
                            {
                                GetNormalizedDistanceFromLimitLinkId(racingLine, currentRouteId, out float normalizedLimitLinkValue);
                                SpawnNormalizedDistanceSegment segment = new(normalizedLimitLinkValue, float.MaxValue);
                                segmentsPerLaneIndex[lastLaneIndex].Add(segment);
                                routesPerLaneIndex[lastLaneIndex].Add(currentRouteId);
                            }
                        }
                    }
                    else
                    {
                        // After an entrance, the lane first steps one position back, so from
                        // position 3 a 2-lane entrance uses positions 2 and 1, away from the lanes
                        // the previous entrance used.
                        lastLaneIndex = isolatedLaneIndexes[isolatedLaneIndexes.IndexOf(lastLaneIndex) - 1];
                        for (int j = 0; j < laneCount; j++)
                        {
                            lastLaneIndex = isolatedLaneIndexes[isolatedLaneIndexes.IndexOf(lastLaneIndex) - Mathf.Clamp(j, 0, 1)];
                            if (TryGetLastCompleteSegment(segmentsPerLaneIndex, isEntrance: true, lastLaneIndex, out SpawnNormalizedDistanceSegment lastCompleteSegment, out int lastCompleteSegmentIndex))
                            {
                                GetNormalizedDistanceFromLimitLinkId(racingLine, currentRouteId, out float normalizedStartLink);
                                lastCompleteSegment = new(normalizedStartLink, lastCompleteSegment.End);
                                segmentsPerLaneIndex[lastLaneIndex][lastCompleteSegmentIndex] = lastCompleteSegment;
                                routesPerLaneIndex[lastLaneIndex].Add(currentRouteId);
                            }
                            else
                            {
                                GetNormalizedDistanceFromLimitLinkId(racingLine, currentRouteId, out float normalizedLimitLinkValue);
                                SpawnNormalizedDistanceSegment segment = new(normalizedLimitLinkValue, float.MaxValue);
                                segmentsPerLaneIndex[lastLaneIndex].Add(segment);
                                routesPerLaneIndex[lastLaneIndex].Add(currentRouteId);
                            }
                        }
                    }
                    currentRouteIsEntrance = false;
                }
                else if (IsRouteExit(racingLine, currentRouteId))
                {
                    // An exit sets the end of the first segment on its lane that still has no end;
                    // if there is none, it opens a segment ending at the exit's limit distance
                    // with float.MaxValue as its start. Exits move toward the end of the lane
                    // order, and running past the end throws.
                    int laneCount = GetLaneCountFromRouteTag(racingLine, currentRouteId);
                    if (!currentRouteIsEntrance)
                    {
                        for (int j = 0; j < laneCount; j++)
                        {
                            // After an entrance, the exit starts on the last lane used, so from
                            // position 1 a 2-lane exit uses positions 1 and 2.
                            lastLaneIndex = isolatedLaneIndexes[isolatedLaneIndexes.IndexOf(lastLaneIndex) + Mathf.Clamp(j, 0, 1)];
                            if (TryGetLastCompleteSegment(segmentsPerLaneIndex, isEntrance: false, lastLaneIndex, out SpawnNormalizedDistanceSegment lastCompleteSegment, out int lastCompleteSegmentIndex))
                            {
                                GetNormalizedDistanceFromLimitLinkId(racingLine, currentRouteId, out float normalizedEndLink);
                                lastCompleteSegment = new(lastCompleteSegment.Start, normalizedEndLink);
                                segmentsPerLaneIndex[lastLaneIndex][lastCompleteSegmentIndex] = lastCompleteSegment;
                                routesPerLaneIndex[lastLaneIndex].Add(currentRouteId);
                            }
                            else
                            {
                                GetNormalizedDistanceFromLimitLinkId(racingLine, currentRouteId, out float normalizedLimitLinkValue);
                                SpawnNormalizedDistanceSegment segment = new(float.MaxValue, normalizedLimitLinkValue);
                                segmentsPerLaneIndex[lastLaneIndex].Add(segment);
                                routesPerLaneIndex[lastLaneIndex].Add(currentRouteId);
                            }
                        }
                    }
                    else
                    {
                        // After an exit, the first lane steps one position forward, so from
                        // position 1 a 2-lane exit uses positions 2 and 3.
                        lastLaneIndex = isolatedLaneIndexes[isolatedLaneIndexes.IndexOf(lastLaneIndex) + 1];
                        for (int j = 0; j < laneCount; j++)
                        {
                            lastLaneIndex = isolatedLaneIndexes[isolatedLaneIndexes.IndexOf(lastLaneIndex) + Mathf.Clamp(j, 0, 1)];
                            if (TryGetLastCompleteSegment(segmentsPerLaneIndex, isEntrance: false, lastLaneIndex, out SpawnNormalizedDistanceSegment lastCompleteSegment, out int lastCompleteSegmentIndex))
                            {
                                GetNormalizedDistanceFromLimitLinkId(racingLine, currentRouteId, out float normalizedEndLink);
                                lastCompleteSegment = new(lastCompleteSegment.Start, normalizedEndLink);
                                segmentsPerLaneIndex[lastLaneIndex][lastCompleteSegmentIndex] = lastCompleteSegment;
                                routesPerLaneIndex[lastLaneIndex].Add(currentRouteId);
                            }
                            else
                            {
                                // No entrance yet on this lane: keep the route and check it again later
                                if (segmentsPerLaneIndex[lastLaneIndex].Count == 0)
                                {
                                    // i is lowered by one so the loop's increment leaves the pass
                                    // count unchanged; at i 0 it still advances to 1. The break
                                    // skips this exit's remaining lanes, but lanes updated earlier
                                    // in this exit keep their changes, and the flag below is still
                                    // set to true.
                                    shouldRemoveRoute = false;
                                    i = math.max(0, i - 1);
                                    break;
                                }

                                GetNormalizedDistanceFromLimitLinkId(racingLine, currentRouteId, out float normalizedLimitLinkValue);
                                SpawnNormalizedDistanceSegment segment = new(float.MaxValue, normalizedLimitLinkValue);
                                segmentsPerLaneIndex[lastLaneIndex].Add(segment);
                                routesPerLaneIndex[lastLaneIndex].Add(currentRouteId);
                            }
                        }
                    }
                    currentRouteIsEntrance = true;
                }

                // isolatedRoutesCount was read at the top of this pass, so the next route is
                // picked from the list as it was then, and the current route is removed only
                // afterwards.
                routeCircularIndex++;
                routeCircularIndex %= isolatedRoutesCount;
                RacingLineRouteId newRouteId = isolatedRoutes[routeCircularIndex];
                if (shouldRemoveRoute)
                {
                    isolatedRoutes.Remove(currentRouteId);
                }
                shouldRemoveRoute = true;

                // The walk stops when no routes remain or when i reaches routeIds.Count; routes
                // still left at that point add no segments.
                if (isolatedRoutes.Count == 0)
                {
                    break;
                }

                currentRouteId = newRouteId;
                routeCircularIndex = isolatedRoutes.IndexOf(currentRouteId);
            }
            return segmentsPerLaneIndex;
        }

        /// <summary>
        /// Retrieve the first segment of the lane index whose start (entrance) or end (exit), depending on isEntrance, is not initialized
        /// </summary>
        public static bool TryGetLastCompleteSegment(Dictionary<int, List<SpawnNormalizedDistanceSegment>> segmentsPerLaneIndex, bool isEntrance, int lastLaneIndex, out SpawnNormalizedDistanceSegment segment, out int segmentIndex)
        {
            // The lane must be a key of the dictionary, or the indexer throws
            // KeyNotFoundException. Because && binds tighter than ||, the test reads as entrance
            // with start unset, or exit with end unset. The first such segment in list order is
            // returned; otherwise null and index 0 are returned.
            int listCount = segmentsPerLaneIndex[lastLaneIndex].Count;
            for (int j = 0; j < listCount; j++)
            {
                SpawnNormalizedDistanceSegment currentSegment = segmentsPerLaneIndex[lastLaneIndex][j];
                if (isEntrance && !currentSegment.HasStartInitialized() || !isEntrance && !currentSegment.HasEndInitialized())
                {
                    segment = currentSegment;
                    segmentIndex = j;
                    return true;
                }
            }
            segment = null;
            segmentIndex = 0;
            return false;
        }

        /// <summary>
        /// Returns how many segments are segments containing the racing line start
        /// </summary>
        public static int GetSegmentsCrossingRacingLineStart(Dictionary<int, List<SpawnNormalizedDistanceSegment>> segmentsPerLane)
        {
            // A segment whose start is greater than its end wraps past the racing line start, for
            // example 0.9 to 0.1. A segment that still has float.MaxValue as its start and a set
            // end is also counted, while one with float.MaxValue as its end is not.
            int crossingSegmentsCount = 0;
            foreach (KeyValuePair<int, List<SpawnNormalizedDistanceSegment>> pair in segmentsPerLane)
            {
                foreach (SpawnNormalizedDistanceSegment segment in pair.Value)
                {
                    if (segment.Start > segment.End)
                    {
                        crossingSegmentsCount++;
                    }
                }
            }
            return crossingSegmentsCount;
        }

        /// <summary>
        /// Retrieve the first incomplete segment among the lane indexes, the laneIndex will be the first value on the list laneIndexes if there is none
        /// </summary>
        public static bool TryGetFirstIncompleteSegment(Dictionary<int, List<SpawnNormalizedDistanceSegment>> segmentsPerLaneIndex, List<int> laneIndexes, out int laneIndex, out int segmentIndex)
        {
            // Lanes are checked in the order of laneIndexes, and segments in list order within
            // each lane; a segment missing either bound counts as incomplete.
            segmentIndex = 0;
            for (int laneIndexIndex = 0; laneIndexIndex < laneIndexes.Count; laneIndexIndex++)
            {
                int checkedLaneIndex = laneIndexes[laneIndexIndex];
                int listCount = segmentsPerLaneIndex[checkedLaneIndex].Count;
                for (int j = 0; j < listCount; j++)
                {
                    SpawnNormalizedDistanceSegment currentSegment = segmentsPerLaneIndex[checkedLaneIndex][j];
                    if (!currentSegment.HasStartInitialized() || !currentSegment.HasEndInitialized())
                    {
                        segmentIndex = j;
                        laneIndex = checkedLaneIndex;
                        return true;
                    }

                }
            }

            // When no segment is incomplete, laneIndex falls back to the first listed lane and
            // segmentIndex stays 0. An empty laneIndexes throws here, and a lane missing from the
            // dictionary throws earlier.
            laneIndex = laneIndexes[0];
            return false;
        }

        /// <summary>
        /// Evaluates if the normalized distance is within the segments
        /// </summary>
        public static bool IsNormalizedDistanceWithinSegment(float normalizedDistance, List<SpawnNormalizedDistanceSegment> segments)
        {
            foreach (SpawnNormalizedDistanceSegment segment in segments)
            {
                // Bounds are inclusive. A wrapping segment, where start is greater than end,
                // covers both ends of the 0 to 1 range: for 0.9 to 0.1, 0.95 and 0.05 are inside
                // and 0.5 is not. An empty list returns false.
                if (segment.Start > segment.End)
                {
                    if (normalizedDistance <= segment.End || normalizedDistance >= segment.Start)
                    {
                        return true;
                    }
                }
                else
                {
                    if (normalizedDistance >= segment.Start && normalizedDistance <= segment.End)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Return the normalized distance for the limit linkId of a given route
        /// </summary>
        public static bool GetNormalizedDistanceFromLimitLinkId(RacingLine racingLine, RacingLineRouteId routeId, out float normalizedDistance)
        {
            // When the route has no limit link, the result is 0 with false. Callers that ignore
            // the return value, such as GetSpawnSegmentsPerLaneIndex, then use 0 as the distance.
            normalizedDistance = 0;
            if (TryGetRouteLimitLinkId(racingLine, routeId, out RacingLineGateLinkId linkId))
            {
                normalizedDistance = GetNormalizedDistanceOnMainFromLinkId(racingLine, linkId);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Get the minimal distance between progression.
        /// </summary>
        public static float GetMinimalDistanceBetweenProgression(float progression1, float progression2, bool forceForward = false)
        {
            // Distances are measured on a 0 to 1 loop. For 0.9 and 0.1, the forward gap wrapping
            // past 1 is 0.2 and the reverse gap is 0.8, so 0.2 is returned. For 0.1 and 0.9, the
            // forward gap is 0.8 and the reverse is 0.2: 0.2 is returned normally and 0.8 with
            // forceForward, which returns the gap going forward from progression1 to progression2.
            // Equal values give 0.
            float distance = 0;
            if (progression1 > progression2)
            {
                distance = (1 - progression1 + progression2);
                float reverseDist = (progression1 - progression2);

                if (reverseDist < distance && !forceForward)
                {
                    return reverseDist;
                }
            }
            else
            {
                distance = (progression2 - progression1);
                float reverseDist = (1 - progression2 + progression1);

                if (reverseDist < distance && !forceForward)
                {
                    return reverseDist;
                }
            }
            return distance;
        }

        /// <summary>
        /// Returns 1 if the routeTag says the route has 1 lanes
        /// Returns 2 if the routeTag says the route has 2 lanes
        /// Returns 3 if the routeTag says the route has 3 lanes
        /// Returns 4 if the routeTag says the route has 4 lanes
        /// Returns 5 if the routeTag says the route has 5 lanes
        /// </summary>
        public static int GetLaneCountFromRouteTag(RacingLine racingLine, RacingLineRouteId routeId)
        {
            // NULL routes have no tag and count as 0 lanes.
            if (routeId == RacingLineRouteId.NULL)
            {
                return 0;
            }

            uint tag = (uint)racingLine.GetRouteTag(routeId).Tags;

            // The lane bits are tested from one lane upward and the first set bit wins, so a tag
            // carrying both the one-lane and three-lane bits gives 1. A tag with none of the lane
            // bits gives 0.
            if ((tag & OneLaneRouteTag) != 0)
            {
                return 1;
            }
            else if ((tag & TwoLanesRouteTag) != 0)
            {
                return 2;
            }
            else if ((tag & ThreeLanesRouteTag) != 0)
            {
                return 3;
            }
            else if ((tag & FourLanesRouteTag) != 0)
            {
                return 4;
            }
            else if ((tag & FiveLanesRouteTag) != 0)
            {
                return 5;
            }

            return 0;
        }

        /// <summary>
        /// Returns true if the routeTag corresponds to a route that belongs to an outgoing racing line graph edge
        /// </summary>
        public static bool IsRouteExit(RacingLine racingLine, RacingLineRouteId routeId)
        {
            if (routeId == RacingLineRouteId.NULL)
            {
                return false;
            }

            int tag = racingLine.GetRouteTag(routeId).Tags;

            // Only the exit bit is tested, so a route tagged both exit and entrance passes both
            // this check and IsRouteEntrance.
            if ((tag & ExitRouteTag) != 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true if the routeTag corresponds to a route that belongs to an incomming racing line graph edge
        /// </summary>
        public static bool IsRouteEntrance(RacingLine racingLine, RacingLineRouteId routeId)
        {
            if (routeId == RacingLineRouteId.NULL)
            {
                return false;
            }

            int tag = racingLine.GetRouteTag(routeId).Tags;
            // Routes with neither the entrance nor the exit bit count as neither kind and do not
            // move the lane total in GetFirstOutermostRouteEntrance.
            if ((tag & EntranceRouteTag) != 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true if the routeTag corresponds to a route that belongs to a racing line edge that is on the left of the main racing line
        /// </summary>
        public static bool IsRouteOnLeft(RacingLine racingLine, RacingLineRouteId routeId)
        {
            if (routeId == RacingLineRouteId.NULL)
            {
                return false;
            }
            int tag = racingLine.GetRouteTag(routeId).Tags;

            // Left and right are separate bits, so a route can carry both flags or neither.
            if ((tag & LeftRouteTag) != 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true if the routeTag corresponds to a route that belongs to a racing line edge that is on the right of the main racing line
        /// </summary>
        public static bool IsRouteOnRight(RacingLine racingLine, RacingLineRouteId routeId)
        {
            if (routeId == RacingLineRouteId.NULL)
            {
                return false;
            }
            int tag = racingLine.GetRouteTag(routeId).Tags;

            // The right flag is the sign bit, so a tag that reads as a negative int still tests
            // true: the int operand widens to long with its sign bits kept.
            if ((tag & RightRouteTag) != 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true if the gateLink is part of a route that is in a zone active for traffic
        /// </summary>
        /// <param name="racingLine">The racing line.</param>
        /// <param name="linkId">The traffic's gate link registration.</param>
        public static bool IsLinkOnActiveTrafficZone(RacingLine racingLine, RacingLineGateLinkId linkId)
        {
            // A NULL link counts as active, as does any link on main.
            if (linkId == RacingLineGateLinkId.NULL)
            {
                return true;
            }

            RacingLineRouteId routeId;
            racingLine.TryGetRouteIdFromLink(linkId, out routeId);

            if (routeId == racingLine.GetMainRouteId())
            {
                return true;
            }

            // Only the link's from gate is checked. The link counts as active when IsGateInZone
            // finds a zone whose tag has the bit at index ActiveZoneTag set; a gate in no zone
            // gives false.
            GateLinkGatesIds gateLinkGatesIds = racingLine.GetGateLinkGatesIds(linkId);
            if (IsGateInZone(racingLine, gateLinkGatesIds.fromGateId, routeId, out RacingLineZoneId zoneId))
            {
                RacingLineZone racingLineZone = racingLine.GetCurve(zoneId);
                if (racingLineZone.zoneTag.Tags.GetBit(ActiveZoneTag))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Find out if the gate is registered in a zone that corresponds to the RouteId
        /// </summary>
        /// <param name="racingLine">The racing line.</param>
        /// <param name="routeId">The route id to check.</param>
        /// <param name="gateId">The gate to check.</param>
        public static bool IsGateInZone(RacingLine racingLine, RacingLineGateId gateId, RacingLineRouteId routeId, out RacingLineZoneId zoneId)
        {
            ref BlobArray<RacingLineZone> racingLineZones = ref racingLine.GetZonesArray();
            int zoneLength = racingLineZones.Length;
            // zoneId stays NULL when no zone matches; otherwise the first matching zone in array
            // order is returned.
            zoneId = RacingLineZoneId.NULL;
            for (int i = 0; i < zoneLength; i++)
            {
                RacingLineGateId startGateId = racingLineZones[i].zoneStartGateId;
                RacingLineGateId endGateId = racingLineZones[i].zoneEndGateId;

                // The route's limit gate is the last gate of an entrance's final link or the first
                // gate of an exit's first link. For other routes it stays NULL, which leaves only
                // the range test.
                RacingLineGateId routeLimitGateId = RacingLineGateId.NULL;
                if (IsRouteEntrance(racingLine, routeId))
                {
                    RacingLineRoute route = racingLine.GetRoute(routeId);
                    routeLimitGateId = racingLine.GetGateLinkGatesIds(route.toGateLinkId).toGateId;
                }
                else if (IsRouteExit(racingLine, routeId))
                {
                    routeLimitGateId = racingLine.GetGateLinkGatesIds(racingLine.GetRoute(routeId).fromGateLinkId).fromGateId;
                }

                // The gate matches if it lies in the zone's gate range, or if this is the route's
                // own zone and the gate is the route's limit gate: the entrance's last gate or the
                // exit's first gate. Gate ids are compared by order.
                if ((gateId >= startGateId && gateId <= endGateId) || (gateId == routeLimitGateId && TryGetZoneFromRoute(racingLine, routeId, out RacingLineZone routeZone) && routeZone.zoneStartGateId == startGateId && routeZone.zoneEndGateId == endGateId))
                {
                    // The zone id is obtained from the zone's array index through GetCurveId.
                    zoneId = racingLine.GetCurveId(i);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Return the RacingLineGateLinkId for the limit gate that is contained in a given route
        /// </summary>
        public static bool TryGetRouteLimitLinkId(RacingLine racingLine, RacingLineRouteId routeId, out RacingLineGateLinkId linkId)
        {
            // An entrance's limit link is the first link for its zone's start gate, and an exit's
            // is the first link for its zone's end gate. Routes that are neither, or whose zone is
            // not found, give NULL and false.
            RacingLineRoute route = racingLine.GetRoute(routeId);
            if (IsRouteEntrance(racingLine, routeId))
            {
                if (TryGetZoneFromRoute(racingLine, routeId, out RacingLineZone racingLineZone))
                {
                    linkId = RacingLineHelpers.GetFirstLinkFromGateId(racingLineZone.zoneStartGateId, racingLine);
                    return true;
                }
            }
            else if (IsRouteExit(racingLine, routeId))
            {
                if (TryGetZoneFromRoute(racingLine, routeId, out RacingLineZone racingLineZone))
                {
                    linkId = RacingLineHelpers.GetFirstLinkFromGateId(racingLineZone.zoneEndGateId, racingLine);
                    return true;
                }
            }
            linkId = RacingLineGateLinkId.NULL;
            return false;
        }

        /// <summary>
        /// Find out on which racing line zone is this route happening
        /// </summary>
        public static bool TryGetZoneFromRoute(RacingLine racingLine, RacingLineRouteId routeId, out RacingLineZone racingLineZone)
        {
            // A zone matches when it lies inside the route's inner gates: its start gate is no
            // lower than the to gate of the route's first link, and its end gate no higher than
            // the from gate of its last link, compared by gate id order. The first such zone in
            // array order is returned; if none matches, default and false are returned.
            RacingLineRoute racingLineRoute = racingLine.GetRoute(routeId);
            int startGateIndex = racingLine.GetGateLinkIndex(racingLineRoute.fromGateLinkId);
            GateLinkGatesIds startGateIndexs = racingLine.GetGateLinkGatesIdsFromIndex(startGateIndex);
            int endGateIndex = racingLine.GetGateLinkIndex(racingLineRoute.toGateLinkId);
            GateLinkGatesIds endGateIndexs = racingLine.GetGateLinkGatesIdsFromIndex(endGateIndex);
            ref BlobArray<RacingLineZone> racingLineZones = ref racingLine.GetZonesArray();
            int numberOfRacingLineZones = racingLineZones.Length;
            for (int i = 0; i < numberOfRacingLineZones; i++)
            {
                RacingLineGateId startGateId = racingLineZones[i].zoneStartGateId;
                RacingLineGateId endGateId = racingLineZones[i].zoneEndGateId;
                
                if (startGateId >= startGateIndexs.toGateId && endGateId <= endGateIndexs.fromGateId)
                {
                    racingLineZone = racingLineZones[i];
                    return true;
                }
            }
            racingLineZone = default;
            return false;
        }

        /// <summary>
        /// Returns the origin gate id from that route, if its an entrance, the first id is retrieved and if its an exit the second id will be retrieved 
        /// </summary>
        public static RacingLineGateLinkId GetOriginLinkIdFromRoute(RacingLine racingLine, RacingLineRouteId routeId)
        {
            // An entrance gives its first link and an exit its last link; a route that is neither
            // gives NULL.
            RacingLineRoute route = racingLine.GetRoute(routeId);
            if (IsRouteEntrance(racingLine, routeId))
            {
                return route.fromGateLinkId;
            }
            else if (IsRouteExit(racingLine, routeId))
            {
                return route.toGateLinkId;
            }
            return RacingLineGateLinkId.NULL;
        }

        /// <summary>
        /// Return if given linkId is before the route start
        /// </summary>
        public static bool IsLinkBeforeRoute(RacingLine racingLine, RacingLineRouteId routeId, RacingLineGateLinkId linkId)
        {
            // Link ids are compared by order. For an exit the result is true when its first link
            // id is lower than linkId, and for an entrance when its last link id is lower. Routes
            // that are neither give false.
            RacingLineRoute route = racingLine.GetRoute(routeId);
            if (IsRouteExit(racingLine, routeId))
            {
                if (route.fromGateLinkId < linkId)
                {
                    return true;
                }
            }
            else if (IsRouteEntrance(racingLine, routeId))
            {
                if (route.toGateLinkId < linkId)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Retrieve the racers distance
        /// </summary>
        public static float GetDistanceRarcers(RacingLineRegistrationData firstRegistrationData, RacingLineRegistrationData secondRegistrationData, RacingLine racingLine)
        {
            // The smallest absolute normalized gap between the two registrations is converted into
            // length on main: 0.05 on a 4000 m main gives 200 m.
            float minDistanceInNormalizedDistanceInsideMainRoute = RacingLineDistancesRequests.GetMinAbsNormalizedDistanceBetweenLinks(firstRegistrationData, secondRegistrationData, racingLine);
            float mainRouteLength = racingLine.GetMainRouteLength();
            return minDistanceInNormalizedDistanceInsideMainRoute * mainRouteLength;
        }

        /// <summary>
        /// The job is compiled with Burst and runs on the job system, so it holds only unmanaged
        /// data. It writes the command buffer and the event list and only reads the other fields.
        /// </summary>
        [BurstCompile]
        private struct AddRacingLineAnalysisComponentsJob : IJob
        {
            public EntityCommandBuffer entityCommandsBuffer;
            [ReadOnly] public Entity entity;
            [ReadOnly] public RacingLine racingLine;
            [ReadOnly] public RacingLineCreationData creationData;
            public NativeList<RacinglineAnalysisEventData> racingLineEventDataList;
            public void Execute()
            {
                // The ComponentsCreated event is appended after the commands are recorded. The
                // components themselves exist on the entity only once the begin-simulation buffer
                // has been played back.
                AddRacingLineAnalysisComponents(entity, racingLine, entityCommandsBuffer, creationData);

                // Add the new event data to the list
                racingLineEventDataList.Add(new RacinglineAnalysisEventData() { entity = entity, eventType = RacingLineAnalysisEventType.ComponentsCreated });
            }
        }
    }
}
