/*
 * ECS component wrapping a NativeCarDynamics and exposing its per-step entry points: PreUpdate,
 * Update, input application and LateUpdate. Each takes the shared NativeVehicleDynamics by
 * reference, so car-specific and generic vehicle state move forward in the same call. It also
 * gives per-wheel access: GetWheel maps a four-wheel index to a copy of that wheel, and each
 * Set...Ground method passes ground contact info to one wheel.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Drasario.Physics.Dynamics;
using Unity.Physics;
using Unity.Transforms;

namespace Drasario.Vehicle.DOTS
{
    public struct CarDynamicsComponentData : IComponentData
    {
        public NativeCarDynamics NativeCarDynamics;

        internal void PreUpdate(ref NativeVehicleDynamics nativeDynamics, float deltaTime, PhysicsWorld physicsWorld)
        {
            NativeCarDynamics.PreUpdate(ref nativeDynamics, deltaTime, physicsWorld);
        }

        internal void Update(
            ref NativeVehicleDynamics nativeDynamics,
            in DynamicBuffer<CollisionEventArgs> collisionEventArgsBuffer,
            float deltaTime,
            PhysicsWorld physicsWorld)
        {
            // Both trailing boolean arguments are fixed to false for every call made through this
            // component.
            NativeCarDynamics.Update(ref nativeDynamics, in collisionEventArgsBuffer, deltaTime, physicsWorld, false, false);
        }

        internal void ApplyInputControllerData(
            ref NativeVehicleDynamics nativeDynamics,
            in NativeInputControllers inputControllerData)
        {
            // The generic vehicle dynamics receive the input first. The car dynamics then get the
            // same nativeDynamics by reference, so they see whatever the first call changed.
            nativeDynamics.ApplyInputControllerData(in inputControllerData);
            NativeCarDynamics.ApplyInputControllerData(ref nativeDynamics, in inputControllerData);
        }

        internal void LateUpdate(
            ref NativeVehicleDynamics nativeDynamics,
            ref NativeVehicleDynamicsInfos nativeDynamicsInfos,
            float deltaTime,
            in LocalTransform localTransform,
            float3 physicsLinearVelocity,
            float3 physicsAngularVelocity
            )
        {
            NativeCarDynamics.LateUpdate(ref nativeDynamics, ref nativeDynamicsInfos, deltaTime, localTransform, physicsLinearVelocity, physicsAngularVelocity);
        }

        //Return a NativeWheel as a copy
        internal NativeWheel GetWheel(int wheelIdentifier)
        {
            // The integer is cast straight to FourWheel. Any value outside the four named cases
            // falls through to NativeWheel.NULL instead of throwing.
            FourWheel fourWheel = (FourWheel)wheelIdentifier;
            switch (fourWheel) {
                case FourWheel.FrontLeft:
                    return NativeCarDynamics.FrontLeftWheel;
                case FourWheel.FrontRight:
                    return NativeCarDynamics.FrontRightWheel;
                case FourWheel.RearLeft:
                    return NativeCarDynamics.RearLeftWheel;
                case FourWheel.RearRight:
                    return NativeCarDynamics.RearRightWheel;
            }

            return NativeWheel.NULL;
        }

        internal void SetFrontLeftWheelGround(GroundInfos groundInfos)
        {
            NativeCarDynamics.SetFrontLeftWheelGround(groundInfos);
        }

        internal void SetFrontRightWheelGround(GroundInfos groundInfos)
        {
            NativeCarDynamics.SetFrontRightWheelGround(groundInfos);
        }

        internal void SetRearLeftWheelGround(GroundInfos groundInfos)
        {
            NativeCarDynamics.SetRearLeftWheelGround(groundInfos);
        }

        internal void SetRearRightWheelGround(GroundInfos groundInfos)
        {
            NativeCarDynamics.SetRearRightWheelGround(groundInfos);
        }

        internal void SetDragReductionRatio(float dragReductionRatio)
        {
            // Forwards the ratio as is; no clamping happens in this wrapper.
            NativeCarDynamics.SetDragReductionRatio(dragReductionRatio);
        }
    }
}
