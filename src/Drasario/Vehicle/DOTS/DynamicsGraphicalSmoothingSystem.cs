/*
 * Adjusts vehicle graphics each frame, running after the physics smoothing system and before
 * local-to-world and rigid-body motion smoothing. A first parallel job clears the ApplySmoothing
 * flag on active vehicles whose dynamics are paused or opt out of smoothing. A second job reads
 * that flag and, where it is still set, pushes each of the four wheel rotor angles forward by the
 * singleton's TimeAhead. The second job is chained on the first job's handle, so it sees the flags
 * the first one cleared.
 */
using Drasario.DOTS;
using Drasario.Physics.DOTS;
using Unity.Burst;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics.GraphicsIntegration;
using Unity.Transforms;
using quaternion = Unity.Mathematics.quaternion;
using SmoothRigidBodiesGraphicalMotion = Drasario.Physics.SmoothRigidBodiesGraphicalMotion;

namespace Drasario.Vehicle.DOTS
{
    #region Graphically Smoothing

    [UpdateInGroup(typeof(TransformSystemGroup))]
    [UpdateAfter(typeof(PhysicsGraphicalSmoothingSystem))]
    [UpdateBefore(typeof(LocalToWorldSystem))]
    [UpdateBefore(typeof(SmoothRigidBodiesGraphicalMotion))]
    [BurstCompile]
    public partial struct DynamicsGraphicalSmoothingSystem : ISystem
    {
        #region Variables

        /// <summary>
        /// Matches active vehicles whose PhysicsGraphicalSmoothing the first job may switch off,
        /// based on their read-only vehicle dynamics.
        /// </summary>
        private EntityQuery _entityQueryPhysicsGraphicalSmoothingDynamicsComponentData;
        /// <summary>
        /// Matches active cars whose wheel rotations the second job rewrites, reading the smoothing
        /// flag only.
        /// </summary>
        private EntityQuery _entityQueryPhysicsGraphicalSmoothingWheelsComponentData;

        #endregion

        #region Functions

        public void OnCreate(ref SystemState systemState)
        {
            _entityQueryPhysicsGraphicalSmoothingDynamicsComponentData =
                systemState.GetEntityQuery(ComponentType.ReadWrite<PhysicsGraphicalSmoothing>(),
                    ComponentType.ReadOnly<VehicleDynamicsComponentData>(), ComponentType.ReadOnly<ActivateTag>());

            _entityQueryPhysicsGraphicalSmoothingWheelsComponentData =
                systemState.GetEntityQuery(ComponentType.ReadWrite<CarDynamicsComponentData>(),
                    ComponentType.ReadOnly<PhysicsGraphicalSmoothing>(), ComponentType.ReadOnly<ActivateTag>());

            // The system updates when either query has a match, so one kind of entity alone is
            // enough to run it.
            systemState.RequireAnyForUpdate(_entityQueryPhysicsGraphicalSmoothingDynamicsComponentData,
                _entityQueryPhysicsGraphicalSmoothingWheelsComponentData);

            // OnUpdate reads this singleton through GetSingleton, so the system must not run while
            // it is absent.
            systemState.RequireForUpdate<PhysicsGraphicalSmoothingSingletonComponentData>();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState systemState)
        {
            // Read once on the main thread and handed to the wheel job by value.
            var i = SystemAPI.GetSingleton<PhysicsGraphicalSmoothingSingletonComponentData>();

            systemState.Dependency = new PhysicsGraphicalSmoothingVehicleDynamicsComponentDataJob()
                    .ScheduleParallel(_entityQueryPhysicsGraphicalSmoothingDynamicsComponentData,
                        systemState.Dependency);

            // Taking the first job's handle as input orders the two jobs, so flags cleared for
            // paused or opted-out vehicles stop their wheel updates in the same frame.
            systemState.Dependency = new PhysicsGraphicalSmoothingVehicleWheelsComponentDataJob()
                { PhysicsGraphicalSmoothingSingleton = i }.ScheduleParallel(
                    _entityQueryPhysicsGraphicalSmoothingWheelsComponentData, systemState.Dependency);
        }

        [BurstCompile]
        private partial struct PhysicsGraphicalSmoothingVehicleDynamicsComponentDataJob : IJobEntity
        {
            #region Functions

            [BurstCompile]
            public void Execute(
                ref PhysicsGraphicalSmoothing physicsGraphicalSmoothing,
                in VehicleDynamicsComponentData vehicleDynamicsComponentData)
            {
                // Either condition turns smoothing off for this frame. Otherwise the flag is left
                // as it is, never set back to a nonzero value here.
                if (vehicleDynamicsComponentData.NativeVehicleDynamics.IsSimulationPaused ||
                    vehicleDynamicsComponentData.NativeVehicleDynamics.DontApplyGraphicalSmoothing)
                {
                    physicsGraphicalSmoothing.ApplySmoothing = 0;
                }
            }

            #endregion
        }

        [BurstCompile]
        private partial struct PhysicsGraphicalSmoothingVehicleWheelsComponentDataJob : IJobEntity
        {
            #region Variables

            /// <summary>
            /// Supplies TimeAhead, the span each rotor angle is extrapolated over.
            /// </summary>
            internal PhysicsGraphicalSmoothingSingletonComponentData PhysicsGraphicalSmoothingSingleton;

            #endregion

            #region Functions

            [BurstCompile]
            public void Execute(ref CarDynamicsComponentData carDynamicsComponentData,
                in PhysicsGraphicalSmoothing physicsGraphicalSmoothing)
            {
                // With smoothing off, the wheels keep whatever rotation they already had.
                if (physicsGraphicalSmoothing.ApplySmoothing == 0)
                {
                    return;
                }

                #region FrontAxle

                //Left Wheel
                var nativeWheel = carDynamicsComponentData.NativeCarDynamics.NativeFrontAxle.LeftWheel;

                // Linear prediction of the angle: for example, angle 1.0, angular velocity 10 and
                // TimeAhead 0.005 give 1.05.
                var rotorNewRotorLocalAngleX = nativeWheel.RotorLocalAngleX +
                                               nativeWheel.AngularVelocity *
                                               PhysicsGraphicalSmoothingSingleton.TimeAhead;

                // The rotation is built about the local X axis from the predicted angle.
                // RotorLocalAngleX itself is left unchanged, so the prediction does not add up
                // across frames.
                nativeWheel.RotorLocalRotation =
                    quaternion.AxisAngle(math.right(), rotorNewRotorLocalAngleX);

                // Writing the wheel back stores the new rotation in the component. The same read,
                // predict and write steps repeat for each remaining wheel.
                carDynamicsComponentData.NativeCarDynamics.NativeFrontAxle.LeftWheel = nativeWheel;

                //Right Wheel
                nativeWheel = carDynamicsComponentData.NativeCarDynamics.NativeFrontAxle.RightWheel;

                // Same prediction as the left front wheel, using this wheel's own angle and
                // velocity.
                rotorNewRotorLocalAngleX = nativeWheel.RotorLocalAngleX +
                                           nativeWheel.AngularVelocity *
                                           PhysicsGraphicalSmoothingSingleton.TimeAhead;

                nativeWheel.RotorLocalRotation =
                    quaternion.AxisAngle(math.right(), rotorNewRotorLocalAngleX);

                // Both front wheels now carry predicted rotations.
                carDynamicsComponentData.NativeCarDynamics.NativeFrontAxle.RightWheel = nativeWheel;

                #endregion

                #region RearAxle

                //Left Wheel
                nativeWheel = carDynamicsComponentData.NativeCarDynamics.NativeRearAxle.LeftWheel;

                // Rear wheels use the same formula and the same TimeAhead as the front.
                rotorNewRotorLocalAngleX = nativeWheel.RotorLocalAngleX +
                                           nativeWheel.AngularVelocity *
                                           PhysicsGraphicalSmoothingSingleton.TimeAhead;

                nativeWheel.RotorLocalRotation =
                    quaternion.AxisAngle(math.right(), rotorNewRotorLocalAngleX);

                // Stores the left rear wheel's predicted rotation.
                carDynamicsComponentData.NativeCarDynamics.NativeRearAxle.LeftWheel = nativeWheel;

                //Right Wheel
                nativeWheel = carDynamicsComponentData.NativeCarDynamics.NativeRearAxle.RightWheel;

                // Same formula, applied to the last of the four wheels.
                rotorNewRotorLocalAngleX = nativeWheel.RotorLocalAngleX +
                                           nativeWheel.AngularVelocity *
                                           PhysicsGraphicalSmoothingSingleton.TimeAhead;

                nativeWheel.RotorLocalRotation =
                    quaternion.AxisAngle(math.right(), rotorNewRotorLocalAngleX);

                // Completes the update, so every wheel of a smoothed car is rotated by the same
                // look-ahead.
                carDynamicsComponentData.NativeCarDynamics.NativeRearAxle.RightWheel = nativeWheel;

                #endregion
            }

            #endregion
        }

        #endregion
    }

    #endregion
}
