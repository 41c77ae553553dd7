/*
 * Runs the per-frame suspension step for active traffic vehicles, last in the dynamics group and
 * after TrafficDynamicsUpdateSystem. On each update it reads the raycast settings, physics world,
 * racing-line registration parameters and fixed delta time from singletons, then schedules a
 * parallel job over the matching vehicles. For each vehicle the job first applies the pending
 * linear and angular impulses and, when enabled, velocity limits. It then asks
 * TrafficSuspensionUpdateHelper to predict next frame's ground plane. Only when that prediction
 * succeeds does it store the ground's material info and apply the suspension correction.
 */
using Drasario.Common;
using Drasario.DOTS;
using Drasario.Physics;
using Drasario.Physics.DOTS;
using Drasario.Physics.Dynamics;
using Drasario.RacingLine.DOTS;
using Drasario.Vehicle.DOTS;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Physics;
using PhysicsMaterialExtraInfosSingleton = Drasario.Physics.PhysicsMaterialExtraInfosSingleton;

namespace Drasario.GCU3.Dynamics.System
{
    [UpdateInGroup(typeof(DynamicsUpdateSystemGroup), OrderLast = true)]
    [UpdateAfter(typeof(TrafficDynamicsUpdateSystem))]
    [BurstCompile]
    public partial struct TrafficSuspensionUpdateSystem : ISystem
    {
        /// <summary>
        /// Matches entities that have every listed component and lack
        /// ControlFromLocalTransformComponentData; ActivateTag is not an Execute parameter, so it
        /// only narrows the match.
        /// </summary>
        private EntityQuery _trafficVehicleQuery;
        /// <summary>
        /// Read-only lookup built in OnCreate; it must be refreshed with Update in every OnUpdate
        /// before being copied into the job.
        /// </summary>
        private ComponentLookup<PhysicsMaterialExtraInfosComponentData> _physicsMaterialExtraInfosComponentDataFromEntityRO;
        /// <summary>
        /// Fetched once in OnCreate and copied into every job, so changes made to the singleton
        /// asset after creation are not picked up here.
        /// </summary>
        private PhysicsMaterialExtraInfosBlob _defaultMaterialExtraInfosBlob;
        public void OnCreate(ref SystemState state)
        {
            // Execute's ref parameters need write access, which is why
            // TrafficDynamicsComponentData and DynamicsComponentData are ReadWrite while the rest
            // are ReadOnly.
            _trafficVehicleQuery = state.GetEntityQuery(new EntityQueryDesc[] {new EntityQueryDesc
                                                                                   {All = new[]
                                                                                    {ComponentType.ReadWrite<TrafficDynamicsComponentData>(),
                                                                                     ComponentType.ReadWrite<DynamicsComponentData>(),
                                                                                     ComponentType
                                                                                        .ReadOnly<DynamicsDataBlobContainer>(),
                                                                                     ComponentType
                                                                                        .ReadOnly<TrafficDynamicsDataBlobContainer>(),
                                                                                     ComponentType
                                                                                        .ReadOnly<RacingLineContainer>(),
                                                                                     ComponentType
                                                                                        .ReadOnly<RacingLineRegistration>(),
                                                                                     ComponentType
                                                                                        .ReadOnly<RacingLinePreferredRoute>(),
                                                                                     ComponentType
                                                                                        .ReadOnly<ActivateTag>()},
                                                                                    None = new[]
                                                                                    {ComponentType
                                                                                         .ReadOnly<ControlFromLocalTransformComponentData>()}}});
            // The argument true requests a read-only lookup, which matches the [ReadOnly] field on
            // the job and lets parallel chunks share it.
            _physicsMaterialExtraInfosComponentDataFromEntityRO =
                state.GetComponentLookup<PhysicsMaterialExtraInfosComponentData>(true);
            // Reads a scriptable-object singleton on the main thread; this happens once, unlike
            // the ECS singletons, which are read on every update.
            _defaultMaterialExtraInfosBlob = SingletonScriptableObject<PhysicsMaterialExtraInfosSingleton>.Instance
                                                                                                          .GetDefaultPhysicsMaterialExtraInfosBlob();
            
            // With this requirement the system skips OnUpdate when no entity matches the query, so
            // an empty job is never scheduled.
            state.RequireForUpdate(_trafficVehicleQuery);

            // These requirements make sure each singleton read in OnUpdate exists before the
            // system runs.
            state.RequireForUpdate<VehicleDynamicsRaycastComponentData>();
            state.RequireForUpdate<PhysicsWorldSingleton>();
            state.RequireForUpdate<RacingLineRegistrationParametersBlobContainer>();
            state.RequireForUpdate<FixedDeltaTimeComponentData>();
            
        }

        #region Job
        
        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Singletons are read on the main thread and copied by value into the job, so every
            // vehicle in one update sees the same settings and delta time.
            var vehicleDynamicsRaycastComponentData = SystemAPI.GetSingleton<VehicleDynamicsRaycastComponentData>();
            var physicsWorldSingleton               = SystemAPI.GetSingleton<PhysicsWorldSingleton>();
            var registrationParameters              = SystemAPI.GetSingleton<RacingLineRegistrationParametersBlobContainer>();
            var deltaTime                           = SystemAPI.GetSingleton<FixedDeltaTimeComponentData>().DeltaTime;

            // Refreshes the lookup's internal state for this frame; skipping it would leave a
            // stale lookup that Entities rejects when the job uses it.
            _physicsMaterialExtraInfosComponentDataFromEntityRO.Update(ref state);
            
            var job = new TrafficSuspensionUpdateJob
                      {
                          PhysicsMaterialExtraInfosComponentDataFromEntityRO = _physicsMaterialExtraInfosComponentDataFromEntityRO,
                          DefaultMaterialExtraInfosBlob                      = _defaultMaterialExtraInfosBlob,
                          RegistrationParameters                             = registrationParameters,
                          PhysicsWorld                                       = physicsWorldSingleton.PhysicsWorld,
                          CollisionFilter                                    = vehicleDynamicsRaycastComponentData.RaycastCollisionFilter,
                          UpperRaycastDistance                               = vehicleDynamicsRaycastComponentData.UpperRaycastDistance,
                          LowerRaycastDistance                               = vehicleDynamicsRaycastComponentData.LowerRaycastDistance,
                          DeltaTime                                          = deltaTime
                      };
                          
            // Chaining on state.Dependency makes the job wait for earlier scheduled work that
            // writes the same components, such as TrafficDynamicsUpdateSystem, and later systems
            // then wait on this job.
            state.Dependency = job.ScheduleParallel(_trafficVehicleQuery, state.Dependency);
        }

        
        [BurstCompile]
        private partial struct TrafficSuspensionUpdateJob : IJobEntity
        {
            /// <summary>
            /// All job fields are read-only shared inputs; per-entity state travels only through
            /// Execute's parameters.
            /// </summary>
            [ReadOnly]
            public RacingLineRegistrationParametersBlobContainer RegistrationParameters;

            /// <summary>
            /// Used in the helper together with DefaultMaterialExtraInfosBlob when it resolves the
            /// ground material.
            /// </summary>
            [ReadOnly]
            public ComponentLookup<PhysicsMaterialExtraInfosComponentData> PhysicsMaterialExtraInfosComponentDataFromEntityRO;

            [ReadOnly]
            public PhysicsMaterialExtraInfosBlob DefaultMaterialExtraInfosBlob;
                                
            /// <summary>
            /// The collision world copied from PhysicsWorldSingleton; the helper receives it along
            /// with CollisionFilter and the two raycast distances.
            /// </summary>
            [ReadOnly]
            public PhysicsWorld PhysicsWorld;
                                
            [ReadOnly]
            public CollisionFilter CollisionFilter;
                                
            [ReadOnly]
            public float UpperRaycastDistance;
                                
            [ReadOnly]
            public float LowerRaycastDistance;
                                
            /// <summary>
            /// Fixed-step duration, used both for predicting the next frame and for the correction.
            /// </summary>
            [ReadOnly]
            public float DeltaTime;
                                
            /// <summary>
            /// The order inside Execute matters: impulses, then limits, then the ground prediction,
            /// so the prediction uses the velocities that already include this frame's impulses and
            /// clamps.
            /// </summary>
            [BurstCompile]
            public void Execute(ref TrafficDynamicsComponentData trafficDynamicsComponentData,
                                ref DynamicsComponentData        dynamicsComponentData,
                                in  DynamicsDataBlobContainer    dynamicsDataBlobContainer,
                                in  TrafficDynamicsDataBlobContainer    trafficDynamicsDataBlobContainer,
                                in  RacingLineContainer          racingLineContainer,
                                in  RacingLineRegistration       racingLineRegistration,
                                in  DynamicBuffer<RacingLinePreferredRoute> racingLinePreferredRouteBuffer)
            {
                // Gives the helper an array view over the entity's preferred-route buffer without
                // copying its elements.
                var racingLinePreferredRouteArray = racingLinePreferredRouteBuffer.AsNativeArray();

                // Linear and angular impulses are applied before the limits, so the clamps act on
                // the velocity that results from the impulses.
                dynamicsComponentData.NativeDynamics.ApplyImpulse(in dynamicsDataBlobContainer.BlobReference);
                dynamicsComponentData.NativeDynamics.ApplyAngularImpulse(in dynamicsDataBlobContainer.BlobReference);

                // Velocity clamping is per vehicle and only runs when its dynamics report
                // HasMaxVelocity; otherwise the post-impulse velocity goes straight to the
                // prediction.
                if (dynamicsComponentData.NativeDynamics.HasMaxVelocity)
                {
                    // Clamps horizontal, vertical and rotational speed separately, using the
                    // limits from the vehicle's dynamics blob.
                    dynamicsComponentData.NativeDynamics
                                         .ApplyMaxVelocityLimitation(dynamicsDataBlobContainer.BlobReference.Value.MaxHorizontalSpeed,
                                                                     dynamicsDataBlobContainer.BlobReference.Value.MaxVerticalSpeed,
                                                                     dynamicsDataBlobContainer.BlobReference.Value.MaxRotationSpeed);
                    // Takes the not-moving speed threshold and a rotation threshold that is
                    // already squared, so this call can compare it with a squared value.
                    dynamicsComponentData.NativeDynamics
                                         .ApplyCutMinVelocityLimitation(dynamicsDataBlobContainer.BlobReference.Value.MaxNotMovingSpeed,
                                                                        dynamicsDataBlobContainer.BlobReference.Value.MaxVerySlowRotationSpeedSquare);
                }

                {
                    // Cleared every frame, so a frame with no predicted ground leaves no material
                    // info from an earlier frame on the vehicle.
                    trafficDynamicsComponentData.NativeTrafficDynamics.PhysicsMaterialExtraInfosBlob = default;
                    // Takes the dynamics by ref and returns, through out parameters, the predicted
                    // ground plane and its material blob when it returns true.
                    if (TrafficSuspensionUpdateHelper.TryComputePredictedGroundNextFrame(ref dynamicsComponentData.NativeDynamics,
                                                                                         trafficDynamicsDataBlobContainer.BlobReference,
                                                                                         PhysicsWorld,
                                                                                         racingLineContainer,
                                                                                         racingLineRegistration,
                                                                                         racingLinePreferredRouteArray,
                                                                                         RegistrationParameters,
                                                                                         PhysicsMaterialExtraInfosComponentDataFromEntityRO,
                                                                                         DefaultMaterialExtraInfosBlob,
                                                                                         CollisionFilter,
                                                                                         UpperRaycastDistance,
                                                                                         LowerRaycastDistance,
                                                                                         DeltaTime,
                                                                                         out var predictedGroundPlane,
                                                                                         out var groundPhysicsMaterialExtraInfosBlob))
                    {
                        // Material info is stored only when ground was predicted; otherwise it
                        // keeps the default set just above.
                        trafficDynamicsComponentData.NativeTrafficDynamics.PhysicsMaterialExtraInfosBlob = groundPhysicsMaterialExtraInfosBlob;
                        // The suspension correction runs only when the prediction succeeded, and
                        // it gets the predicted plane and DeltaTime to adjust both the traffic
                        // dynamics and the general dynamics.
                        TrafficSuspensionUpdateHelper.ApplyTrafficSuspensionCorrection(ref trafficDynamicsComponentData
                                                                                           .NativeTrafficDynamics,
                                                                                       ref dynamicsComponentData
                                                                                           .NativeDynamics,
                                                                                       dynamicsDataBlobContainer.BlobReference,
                                                                                       trafficDynamicsDataBlobContainer.BlobReference,
                                                                                       predictedGroundPlane,
                                                                                       DeltaTime);
                    }
                }
            }
        }
        #endregion
    }
}
