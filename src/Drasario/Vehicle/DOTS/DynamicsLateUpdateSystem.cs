/*
 * After the physics step in each fixed step, this system syncs each active vehicle's physics body
 * with its native vehicle dynamics state. OnCreate builds a query over the dynamics, transform and
 * physics components, filtered by ActivateTag, and makes the system run only when such vehicles
 * and the fixed delta-time singleton exist. OnUpdate reads the fixed delta and schedules the job
 * in parallel. For each vehicle, the job either feeds the body's post-physics velocities into the
 * car dynamics late update, or drives the body's velocity directly. It then copies the native pose
 * back into the entity's transforms.
 */
using Unity.Burst;
using Unity.Entities;
using Unity.Transforms;
using Unity.Physics;
using Drasario.DOTS;
using Drasario.Physics;
using Drasario.Physics.Dynamics;
using Unity.Physics.Systems;
using Unity.Physics.Extensions;
using Unity.Collections;
using Unity.Mathematics;

namespace Drasario.Vehicle.DOTS
{
    [UpdateBefore(typeof(PostPhysicsUpdateSystemGroup))]
    [UpdateAfter(typeof(PhysicsToDynamicsUpdateSystem))]
    [UpdateAfter(typeof(PhysicsSystemGroup))]
    [UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
    [BurstCompile]
    public partial struct DynamicsLateUpdateSystem : ISystem
    {
        /// <summary>
        /// Includes ActivateTag, so only vehicles carrying that tag are processed.
        /// </summary>
        private EntityQuery _vehicleQuery;

        [BurstCompile]
        partial struct DynamicsLateUpdateJob : IJobEntity
        {
            /// <summary>
            /// Fixed-step delta from the FixedDeltaTimeComponentData singleton, not the frame
            /// delta.
            /// </summary>
            [ReadOnly] internal float DeltaTime;

            public void Execute(
                CarDynamicsComponentData carDynamicsComponentData,
                ref VehicleDynamicsComponentData vehicleDynamicsComponentData,
                ref VehicleDynamicsInfosComponentData vehicleDynamicsInfosComponentData,
                ref LocalToWorld localToWorld,
                ref LocalTransform localTransform,
                ref PhysicsVelocity physicsVelocity,
                in PhysicsMass physicsMass)
            {
                // A value of -1 means no rigid body is attached, which the else-if branch below
                // checks.
                var rigidBodyIndex = vehicleDynamicsComponentData.NativeVehicleDynamics.RigidBodyIndex;

                if (vehicleDynamicsComponentData.NativeVehicleDynamics.CanApplyCarDynamicsToRigidBody())
                {
                    float3 linearVelocity = physicsVelocity.Linear;

                    // PhysicsVelocity.Angular is stored in the body's inertia space, so it is
                    // converted to world space with the mass and current rotation before the
                    // dynamics code uses it.
                    float3 angularVelocity = physicsVelocity.GetAngularVelocityWorldSpace(physicsMass, in localTransform.Rotation);

                    carDynamicsComponentData.LateUpdate(ref vehicleDynamicsComponentData.NativeVehicleDynamics, ref vehicleDynamicsInfosComponentData.NativeVehicleDynamicsInfos,
                                                        DeltaTime, in localTransform, linearVelocity, angularVelocity);
                }
                else if (rigidBodyIndex != -1)
                {
                    // The dynamics are not driving the body, but the body exists. Record mode
                    // pushes the stored velocities into the body so physics follows them; any
                    // other mode zeroes both velocities.
                    if (vehicleDynamicsComponentData.NativeVehicleDynamics.ControlMode == ControlMode.Record)
                    {
                        physicsVelocity.SetAngularVelocityWorldSpace(physicsMass, vehicleDynamicsComponentData.NativeVehicleDynamics.Rotation, vehicleDynamicsComponentData.NativeVehicleDynamics.AngularVelocity);
                        physicsVelocity.Linear = vehicleDynamicsComponentData.NativeVehicleDynamics.Velocity;
                    }
                    else
                    {
                        physicsVelocity.Angular = float3.zero;
                        physicsVelocity.Linear = float3.zero;
                    }
                }

                // This runs on every path, so the native dynamics state always decides the final
                // pose, overriding whatever the physics step produced.
                localTransform.Rotation = vehicleDynamicsComponentData.NativeVehicleDynamics.Rotation;
                localTransform.Position = vehicleDynamicsComponentData.NativeVehicleDynamics.Position;

                // LocalToWorld is also set directly, so it matches LocalTransform within this
                // step.
                localToWorld.Value = vehicleDynamicsComponentData.NativeVehicleDynamics.LocalToWorld;
            }
        }

        public void OnCreate(ref SystemState state)
        {
            _vehicleQuery = state.GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadWrite<CarDynamicsComponentData>(),
                    ComponentType.ReadWrite<VehicleDynamicsComponentData>(),
                    ComponentType.ReadWrite<VehicleDynamicsInfosComponentData>(),
                    ComponentType.ReadWrite<LocalToWorld>(),
                    ComponentType.ReadWrite<LocalTransform>(),
                    ComponentType.ReadWrite<PhysicsVelocity>(),
                    ComponentType.ReadOnly<PhysicsMass>(),
                    ComponentType.ReadOnly<ActivateTag>()
                }
            });
            // Together with the singleton requirement, this ensures GetSingleton in OnUpdate has a
            // value to read.
            state.RequireForUpdate(_vehicleQuery);
            state.RequireForUpdate<FixedDeltaTimeComponentData>();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var deltaTimeComponentData = SystemAPI.GetSingleton<FixedDeltaTimeComponentData>();
            
            var job = new DynamicsLateUpdateJob
            {
                DeltaTime = deltaTimeComponentData.DeltaTime
            };

            // Chained on state.Dependency so the job runs after earlier writers of these
            // components.
            state.Dependency = job.ScheduleParallel(_vehicleQuery, state.Dependency);
        }
    }
}
