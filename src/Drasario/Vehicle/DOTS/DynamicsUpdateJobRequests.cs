/*
 * Advances one car's simulation by a single step for use inside DOTS job code. When the vehicle
 * allows it, it first resamples the ground under each of the four wheels and writes the results
 * back into the car data. It then runs the pre-update, applies the current input if the entity has
 * an input controller, and finally, if permitted, steps the car dynamics with this frame's
 * collision events. Both dynamics structs are passed by ref, so every stage sees the writes of the
 * stages before it, and the order ground, PreUpdate, input, Update must be kept.
 */
using System.Runtime.CompilerServices;

using Drasario.DOTS;
using Drasario.Physics.Dynamics;
using Drasario.Physics.DOTS;
using static Drasario.DOTS.DebugDrawSystem;
using Drasario.RacingLine.DOTS;

using Unity.Entities;
using Unity.Collections;
using Unity.Physics;

namespace Drasario.Vehicle.DOTS
{
    /// <summary>
    /// Static holder for per-entity update routines; it keeps no state of its own, and everything
    /// it touches comes in through parameters.
    /// </summary>
    public class DynamicsUpdateJobRequests
    {
        #region Car Update
        /// <summary>
        /// Asks the compiler to inline this routine into its callers, so the per-entity work runs
        /// without an extra call.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static void UpdateCarDynamics(
            ref CarDynamicsComponentData carDynamicsComponentData,
            ref VehicleDynamicsComponentData dynamicsComponentData,
            float deltaTime,
            in PhysicsWorld physicsWorld,
            in ComponentLookup<RacingLineContainer> racingLineContainerFromEntityRO,
            in ComponentLookup<RacingLineRegistration> racingLineRegistrationFromEntityRO,
            in PhysicsMaterialExtraInfosBlob defaultMaterialExtraInfosBlob,
            in ComponentLookup<RaycastComponentData> raycastComponentDataTypeRO,
            in ComponentLookup<PhysicsMaterialExtraInfosComponentData>
                physicsMaterialExtraInfosComponentDataTypeRO,
            CurrentInputControllerComponentDataAspect currentInputControllerComponentDataAspect,
            ref NativeList<Segment>.ParallelWriter debugDrawSegmentsParallelWriter,
            in DynamicBuffer<CollisionEventArgs> collisionEventArgsBuffer)
        {
            #region Ground
            // All four wheels are sampled before PreUpdate and the dynamics step, so those steps
            // see this frame's ground.
            if (dynamicsComponentData.NativeVehicleDynamics.CanUdpateGround())
            {
                // GroundInfos is copied out, changed, then written back through the setter;
                // editing the copy alone would leave the wheel unchanged.
                var groundInfos = carDynamicsComponentData.NativeCarDynamics.FrontLeftWheel.GroundInfos;
                // The wheel's entity is passed alongside the read-only lookups so ComputeGround
                // can resolve that wheel's own component data.
                var entityWheel = carDynamicsComponentData.NativeCarDynamics.FrontLeftWheel.EntityWheel;
                // ComputeGround receives the vehicle dynamics only by in, so the only ground state
                // it changes is the local groundInfos copy.
                GroundInfos.ComputeGround(
                    ref groundInfos,
                    in dynamicsComponentData,
                    entityWheel,
                    in racingLineContainerFromEntityRO,
                    in racingLineRegistrationFromEntityRO,
                    in defaultMaterialExtraInfosBlob,
                    in raycastComponentDataTypeRO,
                    in physicsMaterialExtraInfosComponentDataTypeRO);
                // Runs after ComputeGround so the offset is derived from the freshly sampled
                // ground.
                GroundInfos.UpdateOffset(ref groundInfos);
                // Writes the finished front-left result back before the shared locals are reused
                // for the next wheel.
                carDynamicsComponentData.SetFrontLeftWheelGround(groundInfos);
                
                // The same two locals are reused for every wheel, so both must be reassigned here;
                // otherwise the front-left wheel's ground or entity would be carried into the
                // front-right computation.
                groundInfos = carDynamicsComponentData.NativeCarDynamics.FrontRightWheel.GroundInfos;
                entityWheel = carDynamicsComponentData.NativeCarDynamics.FrontRightWheel.EntityWheel;
                // Same sequence as the front-left wheel: compute, offset, then store through the
                // wheel's setter.
                GroundInfos.ComputeGround(
                    ref groundInfos,
                    in dynamicsComponentData,
                    entityWheel,
                    in racingLineContainerFromEntityRO,
                    in racingLineRegistrationFromEntityRO,
                    in defaultMaterialExtraInfosBlob,
                    in raycastComponentDataTypeRO,
                    in physicsMaterialExtraInfosComponentDataTypeRO);
                GroundInfos.UpdateOffset(ref groundInfos);
                carDynamicsComponentData.SetFrontRightWheelGround(groundInfos);
                
                // Rear-left wheel: both locals are reloaded from this wheel before sampling.
                groundInfos = carDynamicsComponentData.NativeCarDynamics.RearLeftWheel.GroundInfos;
                entityWheel = carDynamicsComponentData.NativeCarDynamics.RearLeftWheel.EntityWheel;
                // Same compute, offset and store sequence as the front wheels, using the rear-left
                // entity.
                GroundInfos.ComputeGround(
                    ref groundInfos,
                    in dynamicsComponentData,
                    entityWheel,
                    in racingLineContainerFromEntityRO,
                    in racingLineRegistrationFromEntityRO,
                    in defaultMaterialExtraInfosBlob,
                    in raycastComponentDataTypeRO,
                    in physicsMaterialExtraInfosComponentDataTypeRO);
                GroundInfos.UpdateOffset(ref groundInfos);
                carDynamicsComponentData.SetRearLeftWheelGround(groundInfos);

                // Rear-right wheel, the last of the four; after its setter call every wheel holds
                // this frame's ground.
                groundInfos = carDynamicsComponentData.NativeCarDynamics.RearRightWheel.GroundInfos;
                entityWheel = carDynamicsComponentData.NativeCarDynamics.RearRightWheel.EntityWheel;
                GroundInfos.ComputeGround(
                    ref groundInfos,
                    in dynamicsComponentData,
                    entityWheel,
                    in racingLineContainerFromEntityRO,
                    in racingLineRegistrationFromEntityRO,
                    in defaultMaterialExtraInfosBlob,
                    in raycastComponentDataTypeRO,
                    in physicsMaterialExtraInfosComponentDataTypeRO);
                // Offset again follows ComputeGround so it uses this wheel's new sample.
                GroundInfos.UpdateOffset(ref groundInfos);
                carDynamicsComponentData.SetRearRightWheelGround(groundInfos);
            }
            #endregion // Ground
            
            #region Update
            // PreUpdate runs whether or not the ground was refreshed or car dynamics are allowed
            // to update.
            carDynamicsComponentData.PreUpdate(
                ref dynamicsComponentData.NativeVehicleDynamics, 
                deltaTime, physicsWorld);
            
            // Input is applied only when the entity has a current input controller, and before
            // Update so this step's input is used.
            if (currentInputControllerComponentDataAspect.HasCurrentInputControllerComponentDataRefRO)
            {
                // The component is copied into a local so that its inputControllerData field can
                // be passed by in.
                var currentInputControllerComponentData = currentInputControllerComponentDataAspect.CurrentInputControllerComponentData;
                carDynamicsComponentData.ApplyInputControllerData(
                    ref dynamicsComponentData.NativeVehicleDynamics,
                    in currentInputControllerComponentData.inputControllerData);
            }

            // When this is false, ground and input may still have changed state, but no dynamics
            // step is taken.
            if (dynamicsComponentData.NativeVehicleDynamics.CanUpdateCarDynamics())
            {
                // Receives the same deltaTime and physicsWorld that PreUpdate received, together
                // with the collision events from the buffer, so both stages work on the same time
                // step and world.
                carDynamicsComponentData.Update(
                    ref dynamicsComponentData.NativeVehicleDynamics, 
                    in collisionEventArgsBuffer, 
                    deltaTime,
                    physicsWorld);
            }
            #endregion // Update
        }
        #endregion // Car Update
    }
}
