using Drasario.DOTS;
using Drasario.Physics.Dynamics;
using Unity.Burst;
using Unity.Entities;
using Unity.Physics;
using Unity.Physics.Extensions;
using Unity.Physics.Systems;

namespace Drasario.Vehicle.DOTS
{
    /// <summary>
    /// The vehicles' side of DynamicsToPhysicsUpdateSystem: the velocities that the car dynamics computed this step are
    /// given to the rigid body before the physics step, which DynamicsLateUpdateSystem reads back after it.
    /// </summary>
    [UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
    [UpdateAfter(typeof(PostDynamicsUpdateSystemGroup))]
    [UpdateBefore(typeof(PhysicsSystemGroup))]
    [BurstCompile]
    public partial struct VehicleDynamicsToPhysicsUpdateSystem : ISystem
    {
        [BurstCompile]
        private partial struct VehicleDynamicsToPhysicsUpdateJob : IJobEntity
        {
            public void Execute(in VehicleDynamicsComponentData vehicleDynamicsComponentData, ref PhysicsVelocity physicsVelocity, in PhysicsMass physicsMass, in ActivateTag activateTag)
            {
                if (vehicleDynamicsComponentData.NativeVehicleDynamics.CanApplyCarDynamicsToRigidBody())
                {
                    physicsVelocity.SetAngularVelocityWorldSpace(in physicsMass, vehicleDynamicsComponentData.NativeVehicleDynamics.Rotation, vehicleDynamicsComponentData.NativeVehicleDynamics.AngularVelocity);
                    physicsVelocity.Linear = vehicleDynamicsComponentData.NativeVehicleDynamics.Velocity;
                }
            }
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            state.Dependency = new VehicleDynamicsToPhysicsUpdateJob().ScheduleParallel(state.Dependency);
        }
    }
}
