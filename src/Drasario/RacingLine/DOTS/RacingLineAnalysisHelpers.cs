using System;
using System.Runtime.CompilerServices;
using Drasario.Common;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Profiling;

namespace Drasario.RacingLine.DOTS
{
    public static class RacingLineAnalysisHelpers
    {
        /// <summary>
        /// This service method facilitates the adding of the components required by the RacingLine's analysis system on a single entity.
        /// It is a non burst-compatible method, and it is registered as such as for the sake of convenience.
        /// You should call this method sparsely, and not very frequently (not at runtime).
        ///
        /// It leverages an EntityCommandBuffer as a parameter in order for being significantly more performant when invoked during a job which requires it.
        /// </summary>
        /// <remarks>
        /// You should add the RacingLineRegistrationParametersBlobContainer component as you add this,
        /// else you will break the whole racing-line-based module, and it will add back the blob asset with the default registration parameters.
        /// Same goes for the RouteConfigurationBlobContainer component.
        /// </remarks>
        internal static EntityCommandBuffer AddRacingLineAnalysisComponents(Entity entity, RacingLine racingLine, EntityCommandBuffer entityCommandBuffer, RacingLineCreationData data)
        {
            // Every analysis component is added here in one batch. Adding it again to an entity
            // that already has it is left to the command buffer's playback rules.
            entityCommandBuffer.AddComponent(entity, new RacingLineContainer { racingLine = racingLine });
            entityCommandBuffer.AddComponent(entity, new RacingLineRegistration { value = data.racingLineRegistrationData });
            entityCommandBuffer.AddComponent(entity, new RacingLineLateralDeviation { Value = 0 });
            // Previous and current route start out equal, so the first update does not see a route
            // change.
            entityCommandBuffer.AddComponent(entity, new RacingLineRouteStatus() { CurrentRouteId = new RacingLineRouteId(data.currentRoute), PreviousRouteId = new RacingLineRouteId(data.currentRoute) });
            entityCommandBuffer.AddComponent(entity, new RacingLineTraveledDistance { value = data.crossedDistance });
            // The offset starts at 0, and only the normalized distance comes from the creation
            // data.
            entityCommandBuffer.AddComponent(entity, new RacingLineNormalizedTraveledDistance { normalizedDistance = data.normalizedDistance, offset = 0f });
            entityCommandBuffer.AddComponent(entity, new RacingLineWrongWayStatus { isOnWrongWay = data.isOnWrongWay, wasPreviouslyOnWrongWay = data.wasPreviouslyOnWrongWay });

            // The buffer is added and then set. SetBuffer returns a recordable buffer whose
            // contents replace the empty one at playback.
            entityCommandBuffer.AddBuffer<RacingLinePreferredRoute>(entity);
            var buffer = entityCommandBuffer.SetBuffer<RacingLinePreferredRoute>(entity);
            // Every route gets an entry, in id order. Since the buffer position is the preference,
            // a lower route id ranks first by default.
            for (int i = 0; i < racingLine.RoutesCount; i++)
            {
                buffer.Add(new RacingLinePreferredRoute() { RouteId = new RacingLineRouteId(i) });
            }

            entityCommandBuffer.AddBuffer<RacingLineOverlappingRegistration>(entity);

            entityCommandBuffer.AddComponent<ClosestZoneData>(entity);
            entityCommandBuffer.AddComponent(entity, new InitialRacingLineLap());
            entityCommandBuffer.AddComponent(entity, new RacingLineLap { CurrentLapIndex = data.lapIndex });
            // The lap count is narrowed to short; values outside the short range do not survive
            // the cast.
            entityCommandBuffer.AddComponent(entity, new RacingLineLapCount { value = (short)data.raceLapCount });

            return entityCommandBuffer;
        }

        /// <summary>
        /// Facilitates the scheduling of the Racing Line Solo PreManagedSystem component, and adds a command buffer producer job handle to the BeginSimulationBufferSystem.
        /// </summary>
        public static JobHandle ScheduleRacingLineSingletonCreation(World world, BlobAssetReference<RouteConfiguration> routeConfig, BlobAssetReference<RacingLineRegistrationParametersBlob> registrationBlobAssetRerence)
        {
            var beginSimulationSystem = world.GetExistingSystemManaged<BeginSimulationEntityCommandBufferSystem>();
            var entityCommandsBuffer = beginSimulationSystem.CreateCommandBuffer();

            var createRacingLineJob = new CreateRacingLineSingletonJob
            {
                entityCommandsBuffer = entityCommandsBuffer,
                routeConfig = routeConfig,
                registrationBlobAssetRerence = registrationBlobAssetRerence
            };

            JobHandle jobHandle = createRacingLineJob.Schedule();

            // The buffer system must wait on this job before it plays back the commands the job
            // records.
            beginSimulationSystem.AddJobHandleForProducer(jobHandle);

            return jobHandle;
        }

        [BurstCompile]
        internal struct CreateRacingLineSingletonJob : IJob
        {
            public EntityCommandBuffer entityCommandsBuffer;
            [ReadOnly] public BlobAssetReference<RouteConfiguration> routeConfig;
            [ReadOnly] public BlobAssetReference<RacingLineRegistrationParametersBlob> registrationBlobAssetRerence;

            public void Execute()
            {
                // The management entity is created inside the command buffer. It exists only once
                // the BeginSimulation system plays the buffer back.
                var entity = entityCommandsBuffer.CreateEntity();
                entityCommandsBuffer.AddComponent<RacingLineManagementTag>(entity);
                entityCommandsBuffer.AddComponent(entity, new RouteConfigurationBlobContainer { Value = routeConfig });
                entityCommandsBuffer.AddComponent(entity, new RacingLineRegistrationParametersBlobContainer { blobReference = registrationBlobAssetRerence });
            }
        }

        /// <inheritdoc cref="RacingLineAnalysisHelpers.AddRacingLineAnalysisComponents(Entity, RacingLine,EntityCommandBuffer, RacingLineCreationData)"/>
        public static JobHandle ScheduleRacingLineAnalysisComponentsCreation(Entity entity, RacingLineDataContainer racingLineDataContainer, World world, int raceLapCount)
        {
            var beginSimulationSystem = world.GetExistingSystemManaged<BeginSimulationEntityCommandBufferSystem>();

            var entityCommandsBuffer = beginSimulationSystem.CreateCommandBuffer();
            // This overload registers the producer handle itself. The ECB overload below does not,
            // so a caller passing its own buffer must do that.
            var handle = ScheduleRacingLineAnalysisComponentsCreation(entity, entityCommandsBuffer, racingLineDataContainer, world, raceLapCount);

            beginSimulationSystem.AddJobHandleForProducer(handle);
            return handle;
        }

        /// <inheritdoc cref="RacingLineAnalysisHelpers.AddRacingLineAnalysisComponents(Entity, RacingLine,EntityCommandBuffer, RacingLineCreationData)"/>
        public static JobHandle ScheduleRacingLineAnalysisComponentsCreation(Entity entity, EntityCommandBuffer entityCommandBuffer, RacingLineDataContainer racingLineDataContainer, World world, int raceLapCount)
        {
            var racingLineEventSystem = world.GetExistingSystemManaged<RacingLineAnalysisEventsSystem>();
            // The event list is shared with the events system. Scheduling after EventWritersHandle
            // and reporting the handle back keeps writers to it ordered.
            var racingLineEventDataList = racingLineEventSystem.GetRacingLineEventDataList();

            var racingLine = new RacingLine(racingLineDataContainer);
            var creationJob = new AddRacingLineAnalysisComponentsJob
            {
                entity = entity,
                entityCommandsBuffer = entityCommandBuffer,
                racingLine = racingLine,
                creationData = new RacingLineCreationData(raceLapCount),
                racingLineEventDataList = racingLineEventDataList,
            };

            // The creation job depends only on the event writers. Any other dependency must
            // already be complete.
            var handle = creationJob.Schedule(racingLineEventSystem.EventWritersHandle);
            racingLineEventSystem.AddJobHandleFromRacingLineAnalysisSystem(handle);
            return handle;
        }

        /// <summary>
        /// Facilitates the scheduling of the RacingLine components creation job, using the provided <see cref="RacingLineCreationData"/> and adds a command buffer producer job handle to the BeginSimulationBufferSystem.
        /// </summary>
        public static JobHandle ScheduleRacingLineAnalysisComponentsCreationWithData(Entity entity, RacingLineDataContainer racingLineDataContainer, World world, RacingLineCreationData data)
        {
            var beginSimulationSystem = world.GetExistingSystemManaged<BeginSimulationEntityCommandBufferSystem>();
            var racingLineEventSystem = world.GetExistingSystemManaged<RacingLineAnalysisEventsSystem>();

            var entityCommandsBuffer = beginSimulationSystem.CreateCommandBuffer();

            var racingLineEventDataList = racingLineEventSystem.GetRacingLineEventDataList();

            var racingLine = new RacingLine(racingLineDataContainer);
            var creationJob = new AddRacingLineAnalysisComponentsJob
            {
                entity = entity,
                entityCommandsBuffer = entityCommandsBuffer,
                racingLine = racingLine,
                creationData = data,
                racingLineEventDataList = racingLineEventDataList,
            };

            var handle = creationJob.Schedule(racingLineEventSystem.EventWritersHandle);
            racingLineEventSystem.AddJobHandleFromRacingLineAnalysisSystem(handle);
            // This one handle is registered both with the events system and with the buffer system
            // that plays back the commands.
            beginSimulationSystem.AddJobHandleForProducer(handle);

            return handle;
        }

        [BurstCompile]
        public struct AddRacingLineAnalysisComponentsJob : IJob
        {
            public EntityCommandBuffer entityCommandsBuffer;
            [ReadOnly] public Entity entity;
            [ReadOnly] public RacingLine racingLine;
            [ReadOnly] public RacingLineCreationData creationData;
            public NativeList<RacinglineAnalysisEventData> racingLineEventDataList;

            public void Execute()
            {
                // The components are recorded first and the ComponentsCreated event is added
                // second. Both come from the same job, so the event is queued together with the
                // recorded commands.
                AddRacingLineAnalysisComponents(entity, racingLine, entityCommandsBuffer, creationData);

                RacinglineAnalysisEventData eventData = new RacinglineAnalysisEventData() { entity = entity, eventType = RacingLineAnalysisEventType.ComponentsCreated };
                racingLineEventDataList.Add(eventData);
            }
        }

        #region Initialization

        /// <summary>
        /// Facilitates the scheduling of the initialization required by Racing Line analysis system past component creation and after the first checkpoint intersection.
        /// Calling this method enables to build proper skeleton instances from the prefab.
        /// </summary>
        public static JobHandle ScheduleRacingLineAnalysisInitializationPreparation(Entity entity, World world, int initialLap, JobHandle dependencies = default)
        {
            // Get system to obtain an ECB
            var endSimulationSystem = world.GetExistingSystemManaged<EndSimulationEntityCommandBufferSystem>();

            // Create job and schedule it
            var entityCommandsBuffer = endSimulationSystem.CreateCommandBuffer();

            var creationJob = new PrepareRacingLineAnalysisInitializationComponentsJob
            {
                entity = entity,
                entityCommandsBuffer = entityCommandsBuffer,
                initialLap = initialLap,
            };

            // The caller's dependencies are chained in. The returned handle also guards the
            // end-of-simulation buffer.
            dependencies = creationJob.Schedule(dependencies);
            endSimulationSystem.AddJobHandleForProducer(dependencies);
            return dependencies;
        }

        /// <summary>
        /// Facilitates the scheduling of the initialization required by Racing Line analysis system past component creation and after the first checkpoint intersection.
        /// Calling this method enables to build proper skeleton instances from the prefab.
        /// </summary>
        public static JobHandle ScheduleRacingLineAnalysisInitializationPreparation(Entity entity, EntityCommandBuffer entityCommandBuffer, int initialLap, JobHandle dependencies)
        {
            var creationJob = new PrepareRacingLineAnalysisInitializationComponentsJob
            {
                entity = entity,
                entityCommandsBuffer = entityCommandBuffer,
                initialLap = initialLap,
            };

            // The caller owns this buffer and must register the returned handle with whichever
            // system plays it back.
            return creationJob.Schedule(dependencies);
        }

        public static EntityCommandBuffer PrepareRacingLineInitializationComponents(Entity entity, EntityCommandBuffer entityCommandBuffer, int initialLap = -1)
        {
            entityCommandBuffer.AddComponent(entity, new InitializeRacingLineData());
            entityCommandBuffer.AddComponent(entity, new InitializeCheckpointsData());
            // SetComponent expects InitialRacingLineLap to exist by playback, and
            // AddRacingLineAnalysisComponents adds it. The default of -1 is stored as short.
            entityCommandBuffer.SetComponent(entity, new InitialRacingLineLap { value = (short)initialLap });

            return entityCommandBuffer;
        }

        [BurstCompile]
        public struct PrepareRacingLineAnalysisInitializationComponentsJob : IJob
        {
            public EntityCommandBuffer entityCommandsBuffer;
            [ReadOnly] public Entity entity;
            [ReadOnly] public int initialLap;

            public void Execute()
            {
                PrepareRacingLineInitializationComponents(entity, entityCommandsBuffer, initialLap);
            }
        }

        #endregion

        #region Reinitialization

        /// <summary>
        /// Facilitates the scheduling of the reinitialization of a racing line data container in the racing line system.
        /// </summary>
        public static void ScheduleRacingLineAnalysisReinitializationPreparation(Entity entity, World world)
        {
            // Get system to obtain an ECB
            var endSimulationSystem = world.GetExistingSystemManaged<EndSimulationEntityCommandBufferSystem>();

            // Create job and schedule it
            var entityCommandsBuffer = endSimulationSystem.CreateCommandBuffer();

            var creationJob = new PrepareRacingLineAnalysisReinitializationComponentsJob
            {
                entity = entity,
                entityCommandsBuffer = entityCommandsBuffer,
            };

            // The handle is not returned. Only the end-of-simulation buffer system waits on this
            // job.
            var handle = creationJob.Schedule();
            endSimulationSystem.AddJobHandleForProducer(handle);
        }

        public static EntityCommandBuffer PrepareRacingLineReinitializationComponents(Entity entity, EntityCommandBuffer entityCommandBuffer)
        {
            // These are the same two initialization tags as the first-time preparation, but the
            // initial lap is left untouched.
            entityCommandBuffer.AddComponent(entity, new InitializeRacingLineData());
            entityCommandBuffer.AddComponent(entity, new InitializeCheckpointsData());

            return entityCommandBuffer;
        }

        [BurstCompile]
        public struct PrepareRacingLineAnalysisReinitializationComponentsJob : IJob
        {
            public EntityCommandBuffer entityCommandsBuffer;
            [ReadOnly] public Entity entity;

            public void Execute()
            {
                PrepareRacingLineReinitializationComponents(entity, entityCommandsBuffer);
            }
        }

        #endregion

        #region Checkpoints

        /// <summary>
        /// Explicitely schedules a checkpoints initialization job in order for the next step of the racing line initialization to be used multithreadingly.
        /// </summary>
        [Obsolete("Use the method ScheduleCheckpointsInitializationPreparation from the CheckpointsHelper instead.")]
        public static JobHandle ScheduleCheckpointsInitializationPreparation(Entity entity, World world, CheckpointId initialCheckpointId)
        {
            return CheckpointsHelper.ScheduleCheckpointsInitializationPreparation(entity, world, initialCheckpointId);
        }

        /// <summary>
        /// Explicitely schedules a checkpoints initialization job in order for the checkpoints to be initialized on this racing line prefab.
        /// </summary>
        [Obsolete("Use the method ScheduleCheckpointsAnalysisComponentsCreation from the CheckpointsHelper instead.")]
        public static JobHandle ScheduleCheckpointsAnalysisComponentsCreation(Entity entity, float3 localFrontCenter, float3 localRightCenter, float3 localLeftCenter, float3 localRearCenter, World world)
        {
            return CheckpointsHelper.ScheduleCheckpointsAnalysisComponentsCreation(entity, localFrontCenter, localRightCenter, localLeftCenter, localRearCenter, world);
        }

        #endregion

        #region IsGateLinkEligible

        private static readonly ProfilerMarker _isGateLinkEligiblePerfMarker = new ProfilerMarker(ProfilerCategory.Ai, "RacingLineAnalysisHelper.IsGateLinkEligible");

        /// <param name="longitudinalRegistration">[Out] the longitudinal registration of the query.</param>
        /// <param name="approximatePosition">[Out] Hijacking of the other return to avoid useless computation.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool IsGateLinkEligible(float3 position, int linkIndex, in GateLinkEligibilityParameters parameters, RacingLine racingLine, out float longitudinalRegistration, out float3 approximatePosition)
        {
            ref var gatePositions = ref racingLine.GetGatePositionsArray();
            ref var gateUpDirections = ref racingLine.GetGateUpDirectionsArray();
            ref var gateRightDirections = ref racingLine.GetGateRightDirectionArray();
            ref var gateLinks = ref racingLine.GetGateLinksArray();
            ref var gateNormals = ref racingLine.GetGateNormalsArray();
            ref var gateWaypoints = ref racingLine.GetGateWaypointsArray();

            // Links name their gates by id. The ids are mapped to array indices before all the
            // per-gate arrays are read with them.
            var startGateIndex = racingLine.GetGateIndex(gateLinks[linkIndex].currentGate);
            var endGateIndex = racingLine.GetGateIndex(gateLinks[linkIndex].nextGate);

            return IsGateLinkEligible(position,

                gatePositions[startGateIndex],
                gatePositions[endGateIndex],
                gateUpDirections[startGateIndex],
                gateUpDirections[endGateIndex],
                gateRightDirections[startGateIndex],
                gateRightDirections[endGateIndex],
                gateNormals[startGateIndex],
                gateNormals[endGateIndex],
                gateWaypoints[startGateIndex].RacingLimits,
                gateWaypoints[endGateIndex].RacingLimits,
                in parameters,
                out longitudinalRegistration,
                out approximatePosition);
        }

        /// <summary>
        /// Is the point eligible to project on quad link ? <para/>
        /// We cannot rely simply on distance when two quads are too close one to another, we must also check if the projected point is in the plane of the first quad, and ensure that this plane exclusively is at the right of the cross point.<para/>
        /// This condition is computationnally heavier, hence we don't systematically use it.
        /// </summary>
        /// <param name="longitudinalRegistration">[Out] the longitudinal registration of the query.</param>
        /// <param name="approximatePosition">[Out] Hijacking of the other return to avoid useless computation.</param>
        internal static bool IsGateLinkEligible(float3 position,
                                                float3 startGatePosition, float3 endGatePosition,
                                                float3 startGateUpDirection, float3 endGateUpDirection,
                                                float3 startGateRightDirection, float3 endGateRightDirection,
                                                float3 startGateNormal, float3 endGateNormal,
                                                float2 startGateWaypoint, float2 endGateWaypoint,
                                                in GateLinkEligibilityParameters parameters,
                                                out float longitudinalRegistration,
                                                out float3 approximatePosition)
        {
            var startToPosition = position - startGatePosition;
            // A position within single-precision epsilon (squared) of the start gate is accepted
            // at once with registration 0. This skips the plane tests, which would be degenerate
            // for a zero-length offset.
            if (math.lengthsq(startToPosition) <= 1.1920929e-07f)
            {
                longitudinalRegistration = 0;
                approximatePosition = startGatePosition;
                return true;
            }
            var endToPosition = position - endGatePosition;
            // The same shortcut applies at the end gate, with registration 1.
            if (math.lengthsq(endToPosition) <= 1.1920929e-07f)
            {
                longitudinalRegistration = 1;
                approximatePosition = endGatePosition;
                return true;
            }

            // The point must lie on or in front of the start gate plane along its normal; anything
            // behind it belongs to an earlier link.
            var startNormalProjection = math.dot(startToPosition, startGateNormal);
            if (startNormalProjection < 0)
            {
                approximatePosition = default;
                longitudinalRegistration = 0;
                return false;
            }
            // The point must lie on or behind the end gate plane. Together with the start test,
            // this keeps it between the two gate planes.
            var endNormalProjection = math.dot(endToPosition, endGateNormal);
            if (endNormalProjection > 0)
            {
                approximatePosition = default;
                longitudinalRegistration = 0;
                return false;
            }
            // From here the outs are always written. The early returns further down still leave a
            // valid registration and approximate position behind.
            longitudinalRegistration = RacingLineHelpers.ComputeLongitudinalRegistration(startNormalProjection, endNormalProjection);
            var up = RacingLineHelpers.GetUp(startGateUpDirection, endGateUpDirection, longitudinalRegistration);

            approximatePosition = RacingLineHelpers.GetApproximateGatePosition(startGatePosition, endGatePosition, longitudinalRegistration);
            // The height plane is moved along the interpolated up by BottomOffset. Heights are
            // measured from that shifted base, not from the gate centre line.
            var planePosition = approximatePosition + up * parameters.BottomOffset;

            // altitude check
            Plane heightPlane = new Plane(up, -math.dot(up, planePosition));
            // A positive distance means above the shifted plane. Only points more than
            // MaxHeightDistanceToLink above it are rejected; points below pass this check.
            var heightDistance = heightPlane.SignedDistanceToPoint(position);
            if (heightDistance > parameters.MaxHeightDistanceToLink)
                return false;

            var targetPointPosition = position - planePosition;
            var right = RacingLineHelpers.GetRightDirection(startGateRightDirection, endGateRightDirection, longitudinalRegistration);
            // The sign of the projection on the interpolated right picks the side. Negative uses
            // the x racing limits, zero or positive uses the y limits.
            var scalarRight = math.dot(targetPointPosition, right);

            // lateral distance check
            float startGateSumWidth = math.dot(startGateRightDirection, endGateRightDirection);
            // The end gate limits are scaled by the dot of the two right directions. For parallel
            // gates the factor is 1; the more the gates turn, the narrower the end side becomes.
            var w4 = startGateSumWidth * endGateWaypoint.x;
            var w1 = startGateSumWidth * endGateWaypoint.y;
            var width = scalarRight < 0 ? RacingLineHelpers.GetWidth(startGateWaypoint.x, w4, longitudinalRegistration) : RacingLineHelpers.GetWidth(startGateWaypoint.y, w1, longitudinalRegistration);

            // Squared length minus squared height is the squared in-plane offset from the base
            // point. It is compared with the squared width times the squared multiplier, so no
            // square roots are needed. For example, width 5 and multiplier 1.2 give a limit of 36.
            if (math.lengthsq(targetPointPosition) - heightDistance * heightDistance > width * width * parameters.LinkBoundsMultiplierFactor * parameters.LinkBoundsMultiplierFactor)
                return false;

            // above the gate
            if (parameters.ShouldBeAboveGates && math.dot(targetPointPosition, up) < 0)
                return false;

            return true;
        }
        #endregion

        #region Link Util

        /// <remarks>Check the code comments for <see cref="TryGetNextLinkWithMainRoutePriority(ref RacingLine, RacingLineRegistrationData, out int)"/> to know more about main route priority.</remarks>
        public static bool TryGetNextLinkWithMainRoutePriority(ref RacingLine racingLine, RacingLineRegistrationData registrationData, out int nextLinkIndex)
        {
            // The link index is read before the route lookup, so an unknown link id only reaches
            // the false return after that lookup.
            int currentLinkIndex = racingLine.GetGateLinkIndex(registrationData.linkId);
            RacingLineRouteId currentRouteId;
            if (!racingLine.TryGetRouteIdFromLink(registrationData.linkId, out currentRouteId))
            {
                nextLinkIndex = -1;
                return false;
            }

            RouteData routeData;
            // Route bounds and flags are computed once here and then handed to the index-based
            // overload.
            FillRouteData(in racingLine, currentRouteId, out routeData);
            return TryGetNextLinkWithMainRoutePriority(currentLinkIndex, ref racingLine, ref routeData, out nextLinkIndex);
        }

        /// <summary>
        /// <para>Continue to the next link in the current route if possible, otherwise try to continue onto the main route if it connects to the current route.</para>
        /// <para>If it is not possible to continue onto the main route it will simply try to input anywhere though another route connection allows.</para>
        /// <para>If the branching route does not rejoin the current route or main route again, the process in only going to fail.</para>
        /// </summary>
        /// <returns><see langword="false"/> only if the linkId is invalid, or route connection cannot be found.</returns>
        public static bool TryGetNextLinkWithMainRoutePriority(int currentLinkIndex, ref RacingLine racingLine, ref RouteData routeData, out int nextLinkIndex)
        {
            // The current route is tried first. A route connection is only consulted when the
            // current link is the end of a non-looping route.
            if (!TryGetNextLinkOnRoute(currentLinkIndex, routeData.routeFirstLinkIndex, routeData.routeLastLinkIndex, routeData.isRouteLooping, out nextLinkIndex))
            {
                if (TryGetRacingLineRouteForwardConnection(routeData.routeId, racingLine, out var mainRouteId))
                {
                    // some routes are loop back onto themself and while it is technically speaking a new route, the next link will still exist on it
                    var currentGateId = racingLine.GetGateLinkGatesIdsFromIndex(currentLinkIndex).toGateId;
                    if (TryGetLinkInRouteFromGateId(mainRouteId, currentGateId, racingLine, out var mainGateLinkId))
                    {
                        // routeData is passed by ref and is overwritten with the new route.
                        // Callers iterating with it keep following the route they jumped onto.
                        FillRouteData(in racingLine, mainRouteId, out routeData);
                        nextLinkIndex = racingLine.GetGateLinkIndex(mainGateLinkId);
                    }
                    // otherwise, we don't know where the next link should go, but it's not a valid link either, hence the return false
                    else
                    {
                        nextLinkIndex = -1;
                        return false;
                    }
                }
                else
                {
                    nextLinkIndex = -1;
                    return false;
                }
            }

            return true;
        }

        public static void FillRouteData(in RacingLine racingLine, RacingLineRouteId routeId, out RouteData routeData)
        {
            // The route is fetched twice, once here and once in the initializer; both calls use
            // the same id.
            var route = racingLine.GetRoute(routeId);
            routeData = new RouteData()
            {
                routeId = routeId,
                route = racingLine.GetRoute(routeId),
                routeFirstLinkIndex = racingLine.GetGateLinkIndex(route.fromGateLinkId),
                routeLastLinkIndex = racingLine.GetGateLinkIndex(route.toGateLinkId),
                isRouteLooping = racingLine.IsRouteLooping(routeId),
                isMainRoute = racingLine.IsMainRoute(routeId)
            };
        }

        /// <summary>
        /// Try get the next <see cref="RacingLineGateLinkId"/> from provided <paramref name="linkIndex"/> and <paramref name="gateLink"/>, taking into consideration parent/child routes.
        /// </summary>
        /// <returns><see langword="false"/> if the next route doesn't exist, either because the provided route is the main route, or because the child doesn't exist in the indexed cache there.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryGetNextLinkId(int linkIndex, RacingLineGateLink gateLink, RacingLine racingLine, ref RouteData routeData, ref RacingLineRouteId routeId, out RacingLineGateLinkId nextGateLinkId)
        {
            if (!TryGetNextLinkOnRoute(linkIndex, routeData.routeFirstLinkIndex, routeData.routeLastLinkIndex, routeData.isRouteLooping, out var nextLinkIndex))
            {
                if (TryGetRacingLineRouteForwardConnection(routeId, racingLine, out var mainRouteId))
                {
                    // some routes are loop back onto themself and while it is technically speaking a new route, the next link will still exist on it
                    var currentGateId = gateLink.nextGate;
                    if (!TryGetLinkInRouteFromGateId(mainRouteId, currentGateId, racingLine, out nextGateLinkId))
                    {
                        nextGateLinkId = RacingLineGateLinkId.NULL;
                        return false;
                    }

                    #region Route Data and Route Id can be changed within this function bc of parent/child route link.

                    // if we did jump a route, the route id should be updated to be subsequently coherent
                    routeId = mainRouteId;

                    FillRouteData(in racingLine, routeId, out routeData);

                    #endregion
                }
                else
                {
                    nextGateLinkId = RacingLineGateLinkId.NULL;
                    return false;
                }
            }
            else
            {
                nextGateLinkId = racingLine.GetGateLinkId(nextLinkIndex);
            }

            return true;
        }

        #region Try Get Next/Previous Link On Route

        /// <summary>
        /// Does not take link continuation into account.<para/>
        /// The invalid value of nextLinkIndex is always <see langword="0"/>.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryGetNextLinkOnRoute(RacingLine racingLine, RacingLineRouteId routeId, int currentLinkIndex, out int nextLinkIndex)
        {
            var route = racingLine.GetRoute(routeId);

            int routeFirstLinkIndex = racingLine.GetGateLinkIndex(route.fromGateLinkId);
            int routeLastLinkIndex = racingLine.GetGateLinkIndex(route.toGateLinkId);

            // Non-looping routes reject indices outside the route and the last link itself. On
            // failure the out index is 0, not -1.
            if (!racingLine.IsRouteLooping(routeId))
                if (currentLinkIndex < routeFirstLinkIndex || currentLinkIndex >= routeLastLinkIndex)
                {
                    nextLinkIndex = 0;
                    return false;
                }

            // Looping routes fold an index that lies before the first link back onto the end. With
            // first 10 and last 20, index 8 becomes 20 - (10 - 9) = 19, and the next link is 20.
            if (currentLinkIndex < routeFirstLinkIndex)
                currentLinkIndex = routeLastLinkIndex - (routeFirstLinkIndex - (currentLinkIndex + 1));
            // An index at or past the last link is folded with a modulo. With first 10 and last
            // 20, index 22 becomes 2 + 9 = 11 and the next is 12; index 20 becomes 0 + 9 = 9 and
            // the next is 10, the first link.
            if (currentLinkIndex >= routeLastLinkIndex)
                currentLinkIndex = (currentLinkIndex % routeLastLinkIndex) + (routeFirstLinkIndex - 1);

            nextLinkIndex = currentLinkIndex + 1;
            return true;
        }

        /// <summary>
        /// Does not take link continuation into account.<para/>
        /// The invalid value of nextLinkIndex is always <see langword="-1"/>.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryGetNextLinkOnRoute(int linkIndex, int routeFirstLinkIndex, int routeLastLinkIndex, bool isRouteLooping, out int nextLinkIndex)
        {
            // The last link of a non-looping route has no successor. An index past the last link
            // is treated the same way.
            if (linkIndex >= routeLastLinkIndex && !isRouteLooping)
            {
                nextLinkIndex = -1;
                return false;
            }

            nextLinkIndex = linkIndex + 1;
            // On a looping route, the last link (or anything past it) wraps to the first link
            // instead of going to index last + 1.
            if (isRouteLooping && linkIndex >= routeLastLinkIndex)
                nextLinkIndex = routeFirstLinkIndex;

            return true;
        }

        /// <summary>
        /// Does not take link continuation into account.<para/>
        /// The invalid value of previousLinkIndex is always <see langword="-1"/>.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryGetPreviousLinkOnRoute(int linkIndex, RacingLine racingLine, RacingLineRouteId routeId, out int previousLinkIndex)
        {
            var route = racingLine.GetRoute(routeId);

            int routeFirstLinkIndex = racingLine.GetGateLinkIndex(route.fromGateLinkId);
            int routeLastLinkIndex = racingLine.GetGateLinkIndex(route.toGateLinkId);

            // Any index after the first link simply steps back by one, without reading the looping
            // flag.
            if (linkIndex > routeFirstLinkIndex)
            {
                previousLinkIndex = linkIndex - 1;
                return true;
            }

            return TryGetPreviousLinkOnRoute(linkIndex, routeFirstLinkIndex, routeLastLinkIndex, racingLine.IsRouteLooping(routeId), out previousLinkIndex);
        }

        /// <summary>
        /// Does not take link continuation into account.<para/>
        /// The invalid value of previousLinkIndex is always <see langword="-1"/>.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryGetPreviousLinkOnRoute(int linkIndex, int routeFirstLinkIndex, int routeLastLinkIndex, bool isRouteLooping, out int previousLinkIndex)
        {
            // The first link of a non-looping route has no predecessor.
            if (linkIndex <= routeFirstLinkIndex && !isRouteLooping)
            {
                previousLinkIndex = -1;
                return false;
            }

            previousLinkIndex = linkIndex - 1;
            // On a looping route, the first link wraps to the last link.
            if (isRouteLooping && linkIndex <= routeFirstLinkIndex)
                previousLinkIndex = routeLastLinkIndex;

            return true;
        }
        #endregion

        /// <summary>
        /// <inheritdoc cref="RacingLine.GetRouteConnection(RacingLineRouteId)"/>
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryGetRacingLineRouteForwardConnection(RacingLineRouteId routeId, RacingLine racingLine, out RacingLineRouteId nextRouteId)
        {
            var routeConnection = racingLine.GetRouteConnection(routeId);
            // A NULL toRouteId means the route has no forward connection; that is the only failure
            // case here.
            nextRouteId = routeConnection.toRouteId;
            return nextRouteId != RacingLineRouteId.NULL;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryGetRacingLineRouteBackwardConnection(RacingLineRouteId routeId, RacingLine racingLine, out RacingLineRouteId previousRouteId)
        {
            var routeConnection = racingLine.GetRouteConnection(routeId);
            // A NULL fromRouteId means the route has no backward connection.
            previousRouteId = routeConnection.fromRouteId;
            return previousRouteId != RacingLineRouteId.NULL;
        }

        /// <summary>
        /// Check if the specific link is part of the provided route, by scanning up each <see cref="RacingLineGateLink"/> from the fromGateLinkId to the toGateLinkId range. <para/>
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryGetLinkInRouteFromGateId(RacingLineRouteId routeId, RacingLineGateId gateId, RacingLine racingLine, out RacingLineGateLinkId gateLinkId)
        {
            var route = racingLine.GetRoute(routeId);
            int firstLinkIndex = racingLine.GetGateLinkIndex(route.fromGateLinkId);
            int lastLinkIndex = racingLine.GetGateLinkIndex(route.toGateLinkId);
            ref var links = ref racingLine.GetGateLinksArray();
            // The scan is inclusive of both route ends and returns the first link whose start gate
            // matches. If a gate appears twice, the earlier link wins.
            for (int linkIndex = firstLinkIndex; linkIndex <= lastLinkIndex; linkIndex++)
            {
                if (links[linkIndex].currentGate == gateId)
                {
                    gateLinkId = racingLine.GetGateLinkId(linkIndex);
                    return true;
                }
            }
            gateLinkId = RacingLineGateLinkId.NULL;
            return false;
        }

        /// <summary>
        /// Check if the specific link is part of the provided route, by scanning up each <see cref="RacingLineGateLink"/> from the fromGateLinkId to the toGateLinkId range. <para/>
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool TryGetLinkInRouteToGateId(RacingLineRouteId routeId, RacingLineGateId gateId, RacingLine racingLine, out RacingLineGateLinkId gateLinkId)
        {
            var route = racingLine.GetRoute(routeId);
            int firstLinkIndex = racingLine.GetGateLinkIndex(route.fromGateLinkId);
            int lastLinkIndex = racingLine.GetGateLinkIndex(route.toGateLinkId);
            ref var links = ref racingLine.GetGateLinksArray();
            // This is the same inclusive scan, but it matches on the link's end gate rather than
            // its start gate.
            for (int linkIndex = firstLinkIndex; linkIndex <= lastLinkIndex; linkIndex++)
            {
                if (links[linkIndex].nextGate == gateId)
                {
                    gateLinkId = racingLine.GetGateLinkId(linkIndex);
                    return true;
                }
            }
            gateLinkId = RacingLineGateLinkId.NULL;
            return false;
        }
        #endregion

        #region Curvature Radius

        /// <summary>
        /// Computes the interpolated curvature radius between the Racing Line segments surrounding the given point.
        /// Returns false if the second computation fails due to the absence of a next link.
        /// </summary>
        public static bool ComputeLerpedCurvatureRadius(RacingLine racingLine, RacingLineRegistrationData registrationData, out float curvatureRadius, out float signCoef)
        {
            int linkIndex = racingLine.GetGateLinkIndex(registrationData.linkId);
            var startCurvatureRadius = racingLine.GetCurvatureRadiusFromGateLinkIndex(linkIndex);
            var sta = racingLine.GetCurvatureRadiusSignCoefFromGateLinkIndex(linkIndex);

            if (TryGetNextLinkWithMainRoutePriority(ref racingLine, registrationData, out var nextLinkIndex))
            {
                var endCurvatureRadius = racingLine.GetCurvatureRadiusFromGateLinkIndex(nextLinkIndex);
                var endCurvatureSignCoef = racingLine.GetCurvatureRadiusSignCoefFromGateLinkIndex(nextLinkIndex);

                // The inverse radii, i.e. curvatures, are interpolated rather than the radii.
                // Radii 10 and 20 at registration 0.5 give 1 / 0.075 ≈ 13.3 instead of 15, so the
                // sharper bend weighs more.
                curvatureRadius = 1 / math.lerp(1 / startCurvatureRadius, 1 / endCurvatureRadius, registrationData.longitudinalRegistration);
                signCoef = math.lerp(sta, endCurvatureSignCoef, registrationData.longitudinalRegistration);
                return true;
            }
            // Without a next link, the current link's radius and sign are returned unchanged
            // together with false, so callers still get a usable value.
            curvatureRadius = startCurvatureRadius;
            signCoef = sta;

            return false;
        }

        /// <summary>
        /// Finds the gate link with the lowest curvature radius in the absolute value between the two provided gate links (inclusive).
        /// </summary>
        public static bool TryFindGateLinkWithLowestAbsCurvatureRadius(RacingLine racingLine, RacingLineGateLinkId fromLinkId, RacingLineGateLinkId toLinkd, bool excludeFirstLink, bool excludeLastLink, out float lowestCurvatureRadius, out float signCoef, out RacingLineGateLinkId lowestCurvatureRadiusLinkId)
        {
            ref var links = ref racingLine.GetGateLinksArray();
            ref var curvatures = ref racingLine.GetCurvatureRadiusArray();
            ref var curvatureSignCoeffs = ref racingLine.GetCurvatureSignCoefArray();
            lowestCurvatureRadius = 0;
            lowestCurvatureRadiusLinkId = RacingLineGateLinkId.NULL;
            signCoef = 0;

            RacingLineGateLinkId currentLinkId;
            // A link that belongs to no route returns false with zero radius and a NULL link id.
            if (!racingLine.TryGetRouteIdFromLink(fromLinkId, out var currentRouteId))
            {
                return false;
            }
            FillRouteData(in racingLine, currentRouteId, out var routeData);

            if (excludeFirstLink)
            {
                var link = links[racingLine.GetGateLinkIndex(fromLinkId)];

                // Excluding the first link starts the scan at its successor. This may already
                // switch routes through the forward connection.
                if (TryGetNextLinkId(racingLine.GetGateLinkIndex(fromLinkId), link, racingLine, ref routeData, ref currentRouteId, out var nextGateLinkId))
                {
                    currentLinkId = nextGateLinkId;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                currentLinkId = fromLinkId;
            }

            // The running minimum starts at float.MaxValue, so the first visited link always
            // becomes the candidate.
            var lowestCurvatureRadiusAbs = float.MaxValue;
            lowestCurvatureRadius = 0;
            lowestCurvatureRadiusLinkId = RacingLineGateLinkId.NULL;
            var finished = false;

            while (!finished)
            {
                int currentLinkIndex = racingLine.GetGateLinkIndex(currentLinkId);
                float currentCurvatureRadius = curvatures[currentLinkIndex];
                // Links are compared by absolute radius, but the signed radius and its sign
                // coefficient are what is reported.
                float absCurvatureRadius = math.abs(currentCurvatureRadius);
                if (absCurvatureRadius < lowestCurvatureRadiusAbs)
                {
                    lowestCurvatureRadiusAbs = absCurvatureRadius;
                    lowestCurvatureRadius = currentCurvatureRadius;
                    lowestCurvatureRadiusLinkId = currentLinkId;
                    signCoef = curvatureSignCoeffs[currentLinkIndex];
                }

                // With the last link included, the loop stops right after evaluating it.
                if (excludeLastLink == false && currentLinkId == toLinkd)
                    break;

                // If the walk runs off a route with no connection before reaching the target, the
                // whole search fails. A partial minimum is left in the outs.
                if (TryGetNextLinkId(racingLine.GetGateLinkIndex(currentLinkId), links[currentLinkIndex], racingLine, ref routeData, ref currentRouteId, out var nextGateLinkId))
                {
                    currentLinkId = nextGateLinkId;
                }
                else
                {
                    return false;
                }

                // With the last link excluded, the loop ends as soon as the walk reaches it,
                // before its radius is read.
                if (excludeLastLink && currentLinkId == toLinkd)
                    finished = true;
            }

            return true;
        }
        #endregion

        #region RouteEligibility

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool IsRouteEligible(RacingLineRouteId racingLineRouteId, in RouteEligibilityParameters routeEligibilityParameters, out int routePreferenceIndex)
        {
            // When the parameters are disabled, every route is eligible at the lowest priority.
            if (routeEligibilityParameters.UseRouteEligibilityParameters)
            {
                if (routeEligibilityParameters.RacingLinePreferredRoutes.IsCreated)
                {
                    var buffer_length = routeEligibilityParameters.RacingLinePreferredRoutes.Length;
                    for (int bufferIndex = 0; bufferIndex < buffer_length; bufferIndex++)
                    {
                        // The buffer position is the priority, with 0 being the most preferred.
                        // The first match wins if a route is listed twice.
                        if (routeEligibilityParameters.RacingLinePreferredRoutes[bufferIndex].RouteId == racingLineRouteId)
                        {
                            routePreferenceIndex = bufferIndex;
                            return true;
                        }
                    }
                }

                // if we are in here, it means the buffer is uncreated, or the route was not found in the buffer
                // so if we do not want to discard unspecified routes, means it's allowed
                // else means it isn't allowed
                if (routeEligibilityParameters.DiscardUnspecifiedRoutes)
                {
                    // routePreferenceIndex must be positive or zero, and bigger than all capacity of the buffer so we know it comes from nowhere and only target low priority
                    routePreferenceIndex = int.MaxValue;
                    return false;
                }
            }

            // Routes that are unlisted but not discarded stay eligible with int.MaxValue as the
            // index, which ranks them after every listed route.
            routePreferenceIndex = int.MaxValue;
            return true;
        }
        #endregion

        #region Distance between gates project

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float GetRouteDistance(RacingLine racingLine, RacingLineRouteId routeId, RacingLineRegistrationData fromRegistration, RacingLineRegistrationData toRegistration)
        {
            // When we compare 2 routes, this method is the one doing the comparison,
            // It returns SIGNED distance from our position on a Route, to another position.
            // Use of sign, if:
            // - positive: the front vehicle is ahead of our route
            // - negative: the front vehicle is behind of our route
            // We use this signed distance from there to know a lot of metadata for our
            // RouteComparisonInfo.

            // We need to find the distance travelled over the current route and the target vehicle.
            // This is done by comparing the current registration to the registration of the target

            float routeLength = racingLine.GetRouteLength(routeId);
            // Both registrations are converted to route-normalized distances, and the difference
            // is taken in the 0..1 range before scaling.
            float normalizedtravelledDistance = RacingLineHelpers.GetNormalizedRouteDistance(fromRegistration, racingLine);
            float routeNormalizedDistance = RacingLineHelpers.GetNormalizedRouteDistance(toRegistration, racingLine) - normalizedtravelledDistance;

            float j = float.MaxValue;
            if (racingLine.IsRouteLooping(routeId))
            {
                // On a looping route, a gap over half a lap is taken the other way round. With
                // length 1000 and a difference of 0.8, the result is (0.8 - 1) × 1000 = -200. With
                // -0.7 it is (−0.7 + 1) × 1000 = 300.
                j = routeLength * (math.abs(routeNormalizedDistance) > 0.5f ? routeNormalizedDistance - math.sign(routeNormalizedDistance) : routeNormalizedDistance);
            }
            else
            {
                // Non-looping routes keep the raw signed difference, so a target behind always
                // yields a negative distance.
                j = routeLength * routeNormalizedDistance;
            }

            return j;
        }

        /// <summary>
        /// Get the normalized route distance from the fromGate to the toGate on the specified route. Use the main route if there is an invalid configuration (such as a distance to target from a branching route to the end gate of the main route).
        /// </summary>
        /// <returns>A negative distance if the target gate is lower than the actual registration.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float GetRouteDistance(RacingLine racingLine, RacingLineRouteId routeId, RacingLineRegistrationData fromRegistration, RacingLineGateId toGateId)
        {
            // When we compare 2 routes, this method is the one doing the comparison,
            // It returns SIGNED distance from our position on a Route, to another position.
            // Use of sign, if:
            // - positive: the front vehicle is ahead of our route
            // - negative: the front vehicle is behind of our route
            // We use this signed distance from there to know a lot of metadata for our
            // RouteComparisonInfo.

            // We need to find the distance travelled over the current route and the target vehicle.
            // This is done by comparing the current registration to the registration of the target

            float routeLength = racingLine.GetRouteLength(routeId);
            float normalizedtravelledDistance = RacingLineHelpers.GetNormalizedRouteDistance(fromRegistration, racingLine);
            // The target is a gate position on the given route, not another registration.
            float routeNormalizedDistance = racingLine.GetNormalizedRouteDistance(routeId, toGateId) - normalizedtravelledDistance;

            float distance = float.MaxValue;
            if (racingLine.IsRouteLooping(routeId))
            {
                // This uses the same half-lap wrap as the registration overload: |difference| >
                // 0.5 is shifted by one lap toward zero.
                distance = routeLength * (math.abs(routeNormalizedDistance) > 0.5f ? routeNormalizedDistance - math.sign(routeNormalizedDistance) : routeNormalizedDistance);
            }
            else
            {
                distance = routeLength * routeNormalizedDistance;
            }

            return distance;
        }

        /// <summary>
        /// Get the normalized route distance from the fromGate to the toGate on the specified route. Use the main route if there is an invalid configuration (such as a distance to target from a branching route to the end gate of the main route).
        /// </summary>
        /// <returns>A negative distance if the target gate is lower than the actual registration.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float GetRouteDistance(RacingLine racingLine, RacingLineRouteId routeId, RacingLineGateId fromGateId, RacingLineGateId toGateId)
        {
            // When we compare 2 routes, this method is the one doing the comparison,
            // It returns SIGNED distance from our position on a Route, to another position.
            // Use of sign, if:
            // - positive: the front vehicle is ahead of our route
            // - negative: the front vehicle is behind of our route
            // We use this signed distance from there to know a lot of metadata for our
            // RouteComparisonInfo.

            // We need to find the distance travelled over the current route and the target vehicle.
            // This is done by comparing the current registration to the registration of the target

            float routeLength = racingLine.GetRouteLength(routeId);
            float normalizedtravelledDistance = racingLine.GetNormalizedRouteDistance(routeId, fromGateId);
            // Both ends are gate positions on the same route, so the difference only depends on
            // gate order.
            float routeNormalizedDistance = racingLine.GetNormalizedRouteDistance(routeId, toGateId) - normalizedtravelledDistance;

            float j = float.MaxValue;
            if (racingLine.IsRouteLooping(routeId))
            {
                j = routeLength * (math.abs(routeNormalizedDistance) > 0.5f ? routeNormalizedDistance - math.sign(routeNormalizedDistance) : routeNormalizedDistance);
            }
            else
            {
                j = routeLength * routeNormalizedDistance;
            }

            return j;
        }

        /// <summary>
        /// Get the normalized route distance from the fromGate to the toGate. Use the main route Racing Line value since the solution is temporary.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float GetRouteDistanceBasedOnMain(RacingLine racingLine, RacingLineGateId fromGateId, RacingLineGateId toGateId)
        {
            // When we compare 2 routes, this method is the one doing the comparison,
            // It returns SIGNED distance from our position on a Route, to another position.
            // Use of sign, if:
            // - positive: the front vehicle is ahead of our route
            // - negative: the front vehicle is behind of our route
            // We use this signed distance from there to know a lot of metadata for our
            // RouteComparisonInfo.

            // We need to find the distance travelled over the current route and the target vehicle.
            // This is done by comparing the current registration to the registration of the target

            float routeLength = racingLine.GetMainRouteLength();
            // Main-route normalized distances are used regardless of which route the gates are on.
            float normalizedFromDistance = racingLine.GetNormalizedDistance(fromGateId);
            float normalizedToDistance = racingLine.GetNormalizedDistance(toGateId);
            float routeNormalizedDistance = normalizedToDistance - normalizedFromDistance;
            // A negative difference is wrapped forward a full lap, so this result is never
            // negative. From 0.9 to 0.1 gives 1 - 0.9 + 0.1 = 0.2 of the main route length.
            if (routeNormalizedDistance < 0)
                routeNormalizedDistance = 1 - normalizedFromDistance + normalizedToDistance;

            return routeLength * routeNormalizedDistance;
        }

        /// <summary>
        /// <para>Calculate the route distance when merging onto a different route (from the gate of a route, onto a second route who shares the same beginning/ending gate).</para>
        /// <para>The value is computed by taking the closest gate difference:
        /// <code>
        /// |fromRouteId| will always merge onto toRouteId from its ending gate.
        /// 
        /// gate0                                       
        ///   •
        ///    \
        ///     \
        ///      • gate1---•-◆-•---4 gate4
        ///     /         0   1   2      
        ///    /               
        ///   -
        /// </code>
        /// In this case being on fromRouteId '•' merging onto toRouteId, we will want to merge in advance to avoid closing the gaps, which is logical.
        /// Thus we compute the distance from fromRouteId to gate1 then added the distance from gate1 to gate4 on toRouteId, finally returned.
        /// </para>
        /// <para>If you are thinking on a route A being behind route B in the old coordonates convention of the moving agents Racing Line, you will get the right value if you do 'destinationRoute - currentRoute'.</para>
        /// </summary>
        /// <remarks>See <see cref="GetRouteDistance(RacingLine, RacingLineRouteId, RacingLineRegistrationData, RacingLineRegistrationData)"/> to understand how an individual route distance is calculated.</remarks>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float GetMergingRouteDistance(RacingLine racingLine, RacingLineRouteId fromRouteId, RacingLineRouteId toRouteId, RacingLineRegistrationData fromRegistration, RacingLineRegistrationData toRegistration)
        {
            RacingLineRoute toRoute = racingLine.GetRoute(toRouteId);
            GateLinkGatesIds routeFirstGates = racingLine.GetGateLinkGatesIds(toRoute.fromGateLinkId);
            GateLinkGatesIds routeLastGates = racingLine.GetGateLinkGatesIds(toRoute.toGateLinkId);

            // Distances are taken to both the first gate and the last gate of the target route.
            // Each sum measures the gap between the two registrations through that shared gate.
            var distance1 = math.abs(GetRouteDistance(racingLine, fromRouteId, fromRegistration, routeFirstGates.fromGateId));
            var distance2 = math.abs(GetRouteDistance(racingLine, toRouteId, toRegistration, routeFirstGates.fromGateId));

            var distance3 = math.abs(GetRouteDistance(racingLine, fromRouteId, fromRegistration, routeLastGates.toGateId));
            var distance4 = math.abs(GetRouteDistance(racingLine, toRouteId, toRegistration, routeLastGates.toGateId));

            var dist1sum = distance1 + distance2;
            var dist2sum = distance3 + distance4;

            var distance = float.MaxValue;
            var normalizedTraveledDistance = RacingLineHelpers.GetNormalizedRouteDistance(fromRegistration, racingLine);
            // The merge gate with the smaller combined gap is used; on a tie, the route's last
            // gate is chosen.
            if (dist1sum < dist2sum)
            {
                distance = dist1sum;

                // retrieve normalized distance from the fromRegistrationData origin, not the traveled distance like in the previous racing lines
                // so we need to substract the from link normalized value to get the proper result.
                var heuristicNormalizedTraveledDistance = racingLine.GetNormalizedRouteDistance(fromRouteId, routeFirstGates.fromGateId);

                // Through the first gate, the sign turns negative only when the source is already
                // past that gate on its own route and is also farther from it than the target.
                if (normalizedTraveledDistance > heuristicNormalizedTraveledDistance && distance1 > distance2)
                {
                    distance = math.mul(distance, -1);
                }
            }
            else
            {
                distance = dist2sum;

                var heuristicNormalizedTraveledDistance = racingLine.GetNormalizedRouteDistance(fromRouteId, routeLastGates.toGateId);

                // Through the last gate, the sign is negative when the source is past that gate,
                // or otherwise when the source is closer to it than the target.
                if (normalizedTraveledDistance > heuristicNormalizedTraveledDistance)
                {
                    distance = math.mul(distance, -1);
                }
                else if (distance3 < distance4)
                {
                    distance = math.mul(distance, -1);
                }
            }

            return distance;
        }
        #endregion
        #region Utils
        /// <summary>
        /// Check if the cached <see cref="RacingLineRegistrationData.Direction"/> is the opposite of the provided direction.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Obsolete("You should use the Component RacingLineWrongWayStatus instead of recomputing it manually with this method.")]
        public static bool IsOnWrongWay(RacingLine racingLine, RacingLineRegistrationData racingLineRegistrationData, float3 direction)
        {
            // Opposite means a dot product below minus the epsilon. Perpendicular and
            // near-perpendicular directions do not count as wrong way.
            return math.dot(racingLine.GetLinkDirection(racingLineRegistrationData.linkId), direction) < -Constants.Epsilon;
        }
        #endregion

        #region RefineRankingNormalizedDistanceNearStartCheckpoint
        public static float RoundNormalizedDistance(float normalizedDistance, int inversePrecision = 1000000)
        {
            // The value is rounded to steps of 1 / inversePrecision, which is 1e-6 by default. A
            // zero inversePrecision divides by zero.
            normalizedDistance = (math.round(normalizedDistance * inversePrecision) / inversePrecision);
            // Anything that rounds to 1 or more is wrapped to 0, so 0.9999996 becomes 0 and the
            // result stays in [0, 1).
            if (normalizedDistance >= 1) normalizedDistance = 0;

            return normalizedDistance;
        }

        public static bool TryRefineRankingNormalizedDistance(in CheckpointIntersectionRequestResult startCheckpointIntersectionResult, float maxRefinementDistance, float racingLineMainRouteLength, out float refinedRankingNormalizedDistance)
        {
            // Refinement only applies when the start checkpoint was checked and its front distance
            // is within maxRefinementDistance, in either direction.
            if (!startCheckpointIntersectionResult.IsTooFarToCheck
                && math.abs(startCheckpointIntersectionResult.DistanceToCheckpointRequestResult.frontSignedDistance) < maxRefinementDistance)
            {
                refinedRankingNormalizedDistance = ComputeRankingNormalizedDistanceNearStartCheckpoint(startCheckpointIntersectionResult.DistanceToCheckpointRequestResult.frontSignedDistance, racingLineMainRouteLength);
                return true;
            }
            // float.MaxValue marks "not refined"; it comes together with the false return.
            refinedRankingNormalizedDistance = float.MaxValue;
            return false;
        }

        /// <summary>
        /// Computes the ranking normalized distance of an entity near the start checkpoint.
        /// </summary>
        /// <returns>See doc in <see cref="RankingProgresses"/> for more info about how this value is to be used.</returns>
        public static float ComputeRankingNormalizedDistanceNearStartCheckpoint(float closestDistanceToStart, float racingLineMainRouteLength)
        {
            // distance to start should be positive if the vehicle is IN the checkpoint (nothing left to travel)
            // but if it's outside (normally upstream) we want to add the remaining length AND to face a negative sign
            // because we see the checkpoint in the wrong direction
            //
            //  We normally get the normalized distance per chekpoint IN the checpoint (thus >= 0, small)
            //  here the idea is to project the distance as the DISTANCE TO THE NEXT NORMALIZED DISTANCE (thus we'll get 1+midValue)
            //
            //  In theory for projecting in 0-1 we could <here> compute mod 1 of rankingNormalizedDistTmp
            //  But since on the first checkpoint we computed normalized dist to 0 as well (the sign was negative)
            //  and since the value we refine is always the smallest value we should sort out the priority of the current 0-1 already computed & refined at the first checkpoint :)

            float rankingNormalizedDistTmp = 1 + (closestDistanceToStart / racingLineMainRouteLength);
            // A zero or positive distance is brought back near 0 and clamped at 0. With length
            // 1000 and 30, the result is 0.03; exactly 0 gives 0.
            if (math.sign(closestDistanceToStart) >= 0)
                rankingNormalizedDistTmp = math.max(0, rankingNormalizedDistTmp - 1);

            return rankingNormalizedDistTmp;
        }
        #endregion
    }
}
