/*
 * After the physics step, makes the rigid-body velocity of active traffic cars agree with their
 * own dynamics model along the ground normal. For each entity whose NativeDynamics allows it, the
 * linear velocity keeps its physics-computed in-plane part and takes its normal part from the
 * dynamics model. The angular velocity keeps its physics-computed normal part and takes its
 * in-plane part from the dynamics model. OnCreate builds the query and handles, and OnUpdate
 * refreshes them and schedules the chunk job in parallel on the system dependency.
 */
using Unity.Entities;
using Unity.Physics.Systems;
using Unity.Transforms;
using Unity.Physics;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Mathematics;

using Drasario.DOTS;
using Drasario.Physics.Dynamics;

namespace Drasario.GCU3.Dynamics
{
    [UpdateInGroup(typeof(AfterPhysicsSystemGroup))]
    public partial struct TrafficDynamicsAxisConstraintUpdateSystem : ISystem
    {
        private EntityQuery _trafficCarQuery;
        private ComponentTypeHandle<DynamicsComponentData> _dynamicsComponentDataTypeHandleRO;
        private ComponentTypeHandle<PhysicsVelocity> _physicsVelocityComponentDataTypeHandleRW;
        private ComponentTypeHandle<LocalTransform> _localTransformComponentDataTypeHandleRW;

        public void OnCreate(ref SystemState systemState)
        {
            // Entities must have all five components; TrafficDynamicsComponentData and ActivateTag
            // only narrow the match and are not read by the job.
            _trafficCarQuery = systemState.GetEntityQuery(new ComponentType[] 
            { 
                ComponentType.ReadOnly<DynamicsComponentData>(),
                ComponentType.ReadOnly<TrafficDynamicsComponentData>(),
                ComponentType.ReadOnly<ActivateTag>(),
                ComponentType.ReadWrite<PhysicsVelocity>(),
                ComponentType.ReadWrite<LocalTransform>()
            });

            _dynamicsComponentDataTypeHandleRO = systemState.GetComponentTypeHandle<DynamicsComponentData>(true);
            _physicsVelocityComponentDataTypeHandleRW = systemState.GetComponentTypeHandle<PhysicsVelocity>(false);
            _localTransformComponentDataTypeHandleRW = systemState.GetComponentTypeHandle<LocalTransform>(false);

            // The system does not update while no entity matches.
            systemState.RequireForUpdate(_trafficCarQuery);
        }

        public void OnUpdate(ref SystemState systemState)
        {
            _dynamicsComponentDataTypeHandleRO.Update(ref systemState);
            _physicsVelocityComponentDataTypeHandleRW.Update(ref systemState);
            _localTransformComponentDataTypeHandleRW.Update(ref systemState);

            // The job receives only the dynamics and velocity handles.
            var jobHandle = new TrafficDynamicsAxisConstraintUpdateJob(_dynamicsComponentDataTypeHandleRO, _physicsVelocityComponentDataTypeHandleRW)
            .ScheduleParallel(_trafficCarQuery, systemState.Dependency);

            // Later systems reading or writing PhysicsVelocity wait on this job through the stored
            // dependency.
            systemState.Dependency = jobHandle;
        }

        private struct TrafficDynamicsAxisConstraintUpdateJob : IJobChunk
        {
            public TrafficDynamicsAxisConstraintUpdateJob(ComponentTypeHandle<DynamicsComponentData> dynamicsComponentDataTypeHandleRO,
                                                          ComponentTypeHandle<PhysicsVelocity> physicsVelocityComponentDataTypeHandleRW)
            {
                _dynamicsComponentDataTypeHandleRO = dynamicsComponentDataTypeHandleRO;
                _physicsVelocityComponentDataTypeHandleRW = physicsVelocityComponentDataTypeHandleRW;
            }

            [ReadOnly]
            private ComponentTypeHandle<DynamicsComponentData> _dynamicsComponentDataTypeHandleRO;
            private ComponentTypeHandle<PhysicsVelocity> _physicsVelocityComponentDataTypeHandleRW;

            public void Execute(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask, in v128 chunkEnabledMask)
            {
                NativeArray<DynamicsComponentData> nativeArrayDynamicsComponentData = chunk.GetNativeArray(ref _dynamicsComponentDataTypeHandleRO);
                NativeArray<PhysicsVelocity> nativeArrayPhysicsVelocity = chunk.GetNativeArray(ref _physicsVelocityComponentDataTypeHandleRW);

                int chunkEntityCount = chunk.Count;
                // Entities whose dynamics do not allow applying to the rigid body keep their
                // physics velocity untouched.
                for (int entityIndex = 0; entityIndex < chunkEntityCount; entityIndex++)
                {
                    var dynamicsComponentData = nativeArrayDynamicsComponentData[entityIndex];
                    //After the simulation we need to force the velocity on the ground's plane
                    if (dynamicsComponentData.NativeDynamics.CanApplyDynamicsToRigidBody())
                    {
                        var physicsVelocity = nativeArrayPhysicsVelocity[entityIndex];

                        // This replaces the normal component of the physics velocity with the
                        // dynamics one, assuming Ground.Normal has unit length. Example: normal
                        // (0,1,0), physics (5,2,0), dynamics (4,0,1): dot((-1,-2,1), n) = -2,
                        // giving (5,0,0). The in-plane motion comes from physics and the vertical
                        // component comes from dynamics.
                        var linearVelocity = physicsVelocity.Linear + dynamicsComponentData.NativeDynamics.Ground.Normal *
                                             math.dot(dynamicsComponentData.NativeDynamics.Velocity - physicsVelocity.Linear, dynamicsComponentData.NativeDynamics.Ground.Normal);

                        physicsVelocity.Linear = linearVelocity;

                        //Same but on the angular velocity
                        var angularVelocity = dynamicsComponentData.NativeDynamics.AngularVelocity + dynamicsComponentData.NativeDynamics.Ground.Normal *
                                              math.dot(physicsVelocity.Angular - dynamicsComponentData.NativeDynamics.AngularVelocity, dynamicsComponentData.NativeDynamics.Ground.Normal);

                        physicsVelocity.Angular = angularVelocity;

                        // Only modified entities are written back to the chunk.
                        nativeArrayPhysicsVelocity[entityIndex] = physicsVelocity;
                    }
                }
            }
        }
    }
}
