using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Transforms;
using UnityEngine;
using Drasario.DOTS;

namespace Drasario.RacingLine.DOTS
{
    /// <summary>Synchronous system for racing-line-related initialization simulation operations (e.g. registering the initial racing line entry so that another system can use it during its update).</summary>
    [UpdateInGroup(typeof(RacingLineSystemGroup))]
    [UpdateAfter(typeof(RacingLineCallbackSystem))]
    public partial class RacingLineInitializationSystem : SystemBase
    {
        /* * * * * * * * * * * * * * * *
         * PRIVATE FIELDS
         * * * * * * * * * * * * * * * */

        /// <summary>Reference to the synchronous entity command buffer system, that allows for simplifying the logic of entity command buffer creations and playbacks.</summary>
        private BeginFixedStepSimulationEntityCommandBufferSystem _entityCommandBufferSystem;

        /// <summary>The racing-line initialization query.</summary>
        private EntityQuery _initialRacingLineRegistrationQuery;

        /// <summary>The racing-line lap initialization job query.</summary>
        private EntityQuery _lapInitializationJobQuery;

        /* * * * * * * * * * * * * * * *
         * UNITY MESSAGES
         * * * * * * * * * * * * * * * */
        /// <summary>Unity manages subsequent calls with MonoBehaviour, this system, and EntityManager.</summary>
        [UnityEngine.Scripting.Preserve]
        protected override void OnCreate()
        {
            base.OnCreate();

            // Get singletons.
            _entityCommandBufferSystem = World.GetExistingSystemManaged<BeginFixedStepSimulationEntityCommandBufferSystem>();

            // Setup the queries.
            _initialRacingLineRegistrationQuery = GetEntityQuery(ComponentType.ReadOnly<InitializeRacingLineData>(),
                                                                 ComponentType.ReadWrite<RacingLineRegistration>(),
                                                                 ComponentType.ReadOnly<LocalToWorld>(),
                                                                 ComponentType.ReadOnly<RacingLineContainer>());
            // InitializeCheckpointsData is what makes lap setup happen only once.
            // RacingLineRegistration must already be present for an entity to match.
            _lapInitializationJobQuery = GetEntityQuery(ComponentType.ReadOnly<ActivateTag>(),
                                                        ComponentType.ReadOnly<InitializeCheckpointsData>(),
                                                        ComponentType.ReadWrite<RacingLineLap>(),
                                                        ComponentType.ReadWrite<RacingLineTraveledDistance>(),
                                                        ComponentType.ReadWrite<RacingLineNormalizedTraveledDistance>(),
                                                        ComponentType.ReadOnly<RacingLineRegistration>(),
                                                        ComponentType.ReadOnly<RacingLineContainer>(),
                                                        ComponentType.ReadOnly<InitialRacingLineLap>());
            // The system updates while either query has matches, so each kind of initialization
            // can run on its own. Once playback removes the marker components, both queries become
            // empty and the system stops updating.
            RequireAnyForUpdate(_initialRacingLineRegistrationQuery, _lapInitializationJobQuery);
        }

        /// <summary>Unity manages subsequent calls with MonoBehaviour and this system.</summary>
        [UnityEngine.Scripting.Preserve]
        protected override void OnDestroy()
        {
            // Nothing to destroy.
            _entityCommandBufferSystem = default;
            base.OnDestroy();
        }

        /// <summary>Schedules the different jobs managing synchronous racing-line-related initialization operations.</summary>
        [UnityEngine.Scripting.Preserve]
        protected override void OnUpdate()
        {
            // Get Entity Command Buffers.
            if (!SystemAPI.TryGetSingleton(out RacingLineRegistrationParametersBlobContainer registrationParameters))
            {
                // Without the registration parameters singleton nothing is scheduled. The
                // initialization components stay, so both jobs run on a later update once the
                // singleton exists.
                return;
            }

            // One command buffer is shared by both jobs, and the chunk index serves as the sort
            // key for deterministic playback.
            EntityCommandBuffer.ParallelWriter entityCommandBufferParallelWriter = _entityCommandBufferSystem.CreateCommandBuffer().AsParallelWriter();

            // Perform initial entity racing lines registration job.
            PerformInitialRacingLineRegistrationJob performInitialRacingLineRegistrationJob = new PerformInitialRacingLineRegistrationJob
            {
                EntityCommandBufferParallelWriter = entityCommandBufferParallelWriter,
                RegistrationParameters = registrationParameters,
            };
            // Registration runs first, and the lap job is chained on its handle. Even so, the
            // removal of InitializeRacingLineData is only recorded here and takes effect at buffer
            // playback.
            Dependency = performInitialRacingLineRegistrationJob.ScheduleParallel(_initialRacingLineRegistrationQuery, Dependency);

            // Perform laps initialization job.
            LapInitializationJob lapInitializationJob = new LapInitializationJob
            {
                EntityCommandBufferParallelWriter = entityCommandBufferParallelWriter,
                RegistrationParameters = registrationParameters,
            };
            // The lap job runs on a single thread, but it still writes through the parallel writer
            // because it shares that buffer.
            Dependency = lapInitializationJob.Schedule(_lapInitializationJobQuery, Dependency);

            // The command buffer system must wait on these jobs before playing back the recorded
            // component removals. Without this call, playback could race the jobs.
            _entityCommandBufferSystem.AddJobHandleForProducer(Dependency);
        }
        
        
        /* * * * * * * * * * * * * * * *
         * PRIVATE AUXILIARY REGION
         * * * * * * * * * * * * * * * */
        #region PRIVATE AUXILIARY REGION

        /// <summary>Lap initialization Aspect.</summary>
        private readonly partial struct LapInitializationAspect : IAspect
        {
            #region Fields

            /// <summary>
            /// The entity must carry ActivateTag to match the aspect, which adds that requirement
            /// to the lap job.
            /// </summary>
            private readonly RefRO<ActivateTag> _activateTagRefRO;

            /// <summary>
            /// Optional lets entities without CrossedCheckpoint still match. The chosen start
            /// reference then depends on whether the component is present.
            /// </summary>
            [Optional]
            private readonly RefRO<CrossedCheckpoint> _crossedCheckpointRefRO;
            internal bool HasCrossedCheckpointRefRO => _crossedCheckpointRefRO.IsValid;

            #endregion

            public LapInitializationAspect(RefRO<CrossedCheckpoint> crossedCheckpointRefRO)
            {
                _crossedCheckpointRefRO = crossedCheckpointRefRO;
                _activateTagRefRO = new RefRO<ActivateTag>();
            }
        }

        /// <summary>Burst-compiled job to be completed during the initialization phase to register initial racing lines the racing-cars stream along during the race.</summary>
        [BurstCompile]
        private partial struct PerformInitialRacingLineRegistrationJob : IJobEntity
        {
            #region Fields

            /// <summary>Entity command buffer.</summary>
            public EntityCommandBuffer.ParallelWriter EntityCommandBufferParallelWriter;

            /// <summary>Racing-line registration parameters.</summary>
            [ReadOnly] public RacingLineRegistrationParametersBlobContainer RegistrationParameters;

            #endregion

            /// <summary>Burst-compiled method.</summary>
            /// <param name="entity">The entity performing the initial registration at some position.</param>
            /// <param name="racingLineRegistration">Entity-based racing line information.</param>
            /// <param name="localToWorld">Translation component of the entity, cached here for easy entity position access.</param>
            /// <param name="racingLineContainer">The racing-line reference.</param>
            /// <param name="chunkIndex">The index of the chunk, of this job, in the query.</param>
            [BurstCompile]
            public void Execute(in Entity entity, ref RacingLineRegistration racingLineRegistration, in LocalToWorld localToWorld, in RacingLineContainer racingLineContainer,
                                [ChunkIndexInQuery] int chunkIndex)
            {
                // Register the RCC.
                float3 position = localToWorld.Position;
                RacingLine racingLine = racingLineContainer.racingLine;

                int numberOfAvailableRoutes = racingLine.RoutesCount;
                // Temp memory is allocated for each entity and disposed before Execute returns. An
                // empty route count gives an empty preferred-route list.
                NativeArray<RacingLinePreferredRoute> racingLinePreferredRoutes = new NativeArray<RacingLinePreferredRoute>(numberOfAvailableRoutes, Allocator.Temp);
                for (int r = 0; r < numberOfAvailableRoutes; r++)
                {
                    // Every route on the racing line is listed as preferred, and each route id
                    // equals its index.
                    racingLinePreferredRoutes[r] = new RacingLinePreferredRoute {RouteId = new RacingLineRouteId(r)};
                }

                // Set the eligibility parameters from a custom overridden to the default value.
                bool shouldRegisterAboveRacingLine = RegistrationParameters.blobReference.Value.ShouldRegisterAboveRacingLine;
                float lateralBoundsFactor = RegistrationParameters.blobReference.Value.LateralBoundsFactor;
                float maxRegistrationHeight = RegistrationParameters.blobReference.Value.MaxRegistrationHeight;
                float bottomOffset = RegistrationParameters.blobReference.Value.BottomOffset;
                // The three blob-driven values are passed through unchanged. The other arguments
                // are fixed for initial registration.
                GateLinkEligibilityParameters gateLinkEligibilityParameters = new GateLinkEligibilityParameters(true, 100.0f, 100.0f, true, true, shouldRegisterAboveRacingLine, lateralBoundsFactor, maxRegistrationHeight, bottomOffset);
                RouteEligibilityParameters routeEligibilityParameters = new RouteEligibilityParameters(true, racingLinePreferredRoutes, true);
                // The last argument is false here, unlike the true flags passed to the eligibility
                // parameters.
                RacingLineRegistrationParameters registrationParameters = new RacingLineRegistrationParameters(gateLinkEligibilityParameters, routeEligibilityParameters, false);
                // The car's world position is projected onto the racing line once, at start-up.
                bool registrationResult = RacingLineRegistrationRequests.TryRegisterOnRacingLine(position, racingLine, registrationParameters, out RacingLineRegistrationDataResult registrationDataResult);
                if (!registrationResult)
                {
                    // Failure is only logged. The entity still loses its initialization component
                    // below, so the registration is not retried.
                    Debug.LogError($"The initial registration at position {position} failed. This shouldn't happen at any cost..");
                }

                // A failed registration is stored as RacingLineRegistrationData.NULL rather than
                // partial result data. The lap job relies on this to skip the normalized-distance
                // step.
                racingLineRegistration = new RacingLineRegistration {value = registrationResult ? registrationDataResult.racingLineRegistrationData : RacingLineRegistrationData.NULL};

                // Dispose.
                racingLinePreferredRoutes.Dispose();

                // Remove the initialization component, to avoid performing the operation twice on the entity.
                EntityCommandBufferParallelWriter.RemoveComponent<InitializeRacingLineData>(chunkIndex, entity);
            }
        }

        /// <summary>Burst-compiled job to be completed during the initialization phase to initialize racing-car laps.</summary>
        [BurstCompile]
        private partial struct LapInitializationJob : IJobEntity
        {
            #region Fields

            /// <summary>Entity command buffer.</summary>
            public EntityCommandBuffer.ParallelWriter EntityCommandBufferParallelWriter;

            /// <summary>Racing-line registration parameters.</summary>
            [ReadOnly] public RacingLineRegistrationParametersBlobContainer RegistrationParameters;

            #endregion

            /* * * * * * * * * * * * * * * *
             * PUBLIC REGION
             * * * * * * * * * * * * * * * */
            #region PUBLIC REGION

            /// <summary>Burst-compiled method.</summary>
            /// <param name="entity">The entity a lap is being initialized for.</param>
            /// <param name="racingLineLap">The racing-line lap counter component, derived from the racing-line checkpoints.</param>
            /// <param name="racingLineTraveledDistance">The racing-line traveled-distance component.</param>
            /// <param name="racingLineNormalizedTraveledDistance">The racing-line normalized traveled-distance component.</param>
            /// <param name="racingLineRegistration">The racing-line registration component.</param>
            /// <param name="racingLineContainer">The racing-line reference.</param>
            /// <param name="initialRacingLineLap">The initial racing-line lap component.</param>
            /// <param name="lapInitializationAspect">The lap initialization aspect.</param>
            /// <param name="chunkIndex">The index of the chunk, of this job, in the query.</param>
            [BurstCompile]
            public void Execute(in Entity entity, ref RacingLineLap racingLineLap, ref RacingLineTraveledDistance racingLineTraveledDistance,
                                ref RacingLineNormalizedTraveledDistance racingLineNormalizedTraveledDistance, in RacingLineRegistration racingLineRegistration,
                                in RacingLineContainer racingLineContainer, in InitialRacingLineLap initialRacingLineLap, LapInitializationAspect lapInitializationAspect, [ChunkIndexInQuery] int chunkIndex)
            {
                // Compute the vehicle traveled-distance.
                float traveledDistance = 0.0f;

                // Fetch the start-checkpoint registration data.
                // If the vehicle starts in front of the first checkpoint, consider the start registration data the start of the racing line system.
                // Else we assume a checkpoint was already passed.
                RacingLineRegistrationData startRegistrationData = lapInitializationAspect.HasCrossedCheckpointRefRO 
                    ? racingLineContainer.racingLine.GetStartCheckpointRegistrationData() 
                    : racingLineContainer.racingLine.GetMainRouteStartRegistration();

                // If the vehicle is behind of the start registration position, the registration distance is negative.
                if (RacingLineDistancesRequests.TryComputeRacingLineForwardDistanceOnMainRoute(racingLineRegistration.value, startRegistrationData, racingLineContainer.racingLine,
                                                                                               out traveledDistance))
                {
                    // A successful forward measure from the car's registration to the start means
                    // the car sits behind the start, so the stored distance is negated. A car 12 m
                    // before the start stores -12.
                    racingLineTraveledDistance.value = -traveledDistance;
                }
                // Or if the vehicle is in front of the start registration position, the registration distance is positive.
                else if (RacingLineDistancesRequests.TryComputeRacingLineForwardDistanceOnMainRoute(startRegistrationData, racingLineRegistration.value, racingLineContainer.racingLine,
                                                                                                    out traveledDistance))
                {
                    // Here the start lies behind the car, so the forward distance is kept as a
                    // positive value. A car 12 m past the start stores 12.
                    racingLineTraveledDistance.value = traveledDistance;
                }
                else
                {
                    // Neither direction could be measured on the main route, for example when the
                    // registration is NULL after a failed initial registration. The car then
                    // starts at zero distance.
                    traveledDistance = 0.0f;
                    racingLineTraveledDistance.value = traveledDistance;
                }

                // Deduct the normalized traveled-distance from the vehicle registration.
                if (racingLineRegistration.value != RacingLineRegistrationData.NULL)
                {
                    // Gate link is known?
                    int linkIndex = (int)racingLineRegistration.value.linkId.value;
                    // The link id comes from the registration and is only used for lookups when it
                    // falls inside the gate links array. Otherwise the normalized traveled
                    // distance keeps its previous values.
                    if (linkIndex < racingLineContainer.racingLine.GetGateLinksArray().Length)
                    {
                        float registrationNormalizedDistance = RacingLineHelpers.GetNormalizedDistance(racingLineRegistration.value, racingLineContainer.racingLine);
                        // This uses the signed value stored in racingLineTraveledDistance, which is
                        // negative behind the start and positive ahead of it.
                        float registrationOffset = RacingLineHelpers.ComputeNormalizedDistanceFromOffset(racingLineContainer.racingLine, racingLineTraveledDistance.value, true);
                        // The offset is the normalized position of the signed start distance minus
                        // the car's own normalized position on its gate link. Later readings can
                        // add it to realign progress to the chosen start.
                        racingLineNormalizedTraveledDistance.offset = registrationOffset - registrationNormalizedDistance;
                        racingLineNormalizedTraveledDistance.normalizedDistance =
                            RacingLineAnalysisHelpers.RoundNormalizedDistance(racingLineNormalizedTraveledDistance.offset, 1000000);
                    }
                }

                // Initialize the lap with the chosen initialization lap.
                racingLineLap.RaceLapIndex = initialRacingLineLap.value;
                // Race lap and current lap start equal. Both are taken from the entity's
                // configured initial lap.
                racingLineLap.CurrentLapIndex = initialRacingLineLap.value;

                // Remove the initialization component, to avoid performing the operation twice on the entity.
                EntityCommandBufferParallelWriter.RemoveComponent<InitializeCheckpointsData>(chunkIndex, entity);
            }

            #endregion
        }

        #endregion
    }
}
