/*
 * Damps yaw on a grounded vehicle through a NativeContext state machine. Update advances the state
 * and damps yaw only while Activated. It then requests Activation when the car is on the ground
 * and Deactivation when it is in the air. The damping strength is the product of two curves, one
 * over longitudinal speed in km/h and one over absolute steering position.
 */
using Drasario.Common;
using Drasario.DOTS;
using System.Runtime.CompilerServices;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Vehicle.DOTS
{
    internal struct NativeYawDampingContext
    {
        internal NativeContext NativeContext;

        private NativeCurve _stabilityAssistanceCoefficientAgainstVelocityInKmphCurve;
        private NativeCurve _stabilityAssistanceCoefficientAgainstAbsSteeringControlPositionCurve;

        internal NativeYawDampingContext(YawDampingContextData yawDampingContextData)
        {
            NativeContext = new NativeContext(yawDampingContextData.ActivationTime, yawDampingContextData.DeactivationTime);

            _stabilityAssistanceCoefficientAgainstVelocityInKmphCurve = yawDampingContextData.StabilityAssistanceCoefficientAgainstVelocityInKmphNativeCurve;
            _stabilityAssistanceCoefficientAgainstAbsSteeringControlPositionCurve = yawDampingContextData.StabilityAssistanceCoefficientAgainstAbsSteeringControlPositionNativeCurve;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void Update(ref NativeVehicleDynamics nativeVehicleDynamics, in NativeCarDynamics nativeCarDynamics, float deltaTime)
        {
            if (nativeVehicleDynamics.CanUpdateCarDynamics() == false) return;

            ContextUpdateHelper.UpdateState(ref NativeContext, deltaTime);

            if (NativeContext.State == ContextState.Activated)
            {
                TryApplyYawDampingImpulse(ref nativeVehicleDynamics, deltaTime);
            }

            // IsActivable and IsDeactivable are exact complements, so every frame requests one of
            // the two transitions.
            if (IsActivable(in nativeCarDynamics))
            {
                ContextUpdateHelper.TrySetState(ref NativeContext, ContextState.Activation);
                return;
            }

            if (IsDeactivable(in nativeCarDynamics))
            {
                ContextUpdateHelper.TrySetState(ref NativeContext, ContextState.Deactivation);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal bool IsActivable(in NativeCarDynamics nativeCarDynamics) => nativeCarDynamics.IsInTheAir() == false;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal bool IsDeactivable(in NativeCarDynamics nativeCarDynamics) => nativeCarDynamics.IsInTheAir();

        private bool TryApplyYawDampingImpulse(ref NativeVehicleDynamics nativeVehicleDynamics, float deltaTime)
        {
            float longitudinalVelocityInKmph = nativeVehicleDynamics.LongitudinalVelocity * Constants.MpsToKmph;
            float absSteeringControlPosition = Mathf.Abs(nativeVehicleDynamics.SteeringControl.Position);

            // If either curve evaluates to 0 the damping is off. Example: 0.5 from speed times 0.8
            // from steering gives a coefficient of 0.4.
            float stabilityAssistanceCoefficient = _stabilityAssistanceCoefficientAgainstVelocityInKmphCurve.Evaluate(longitudinalVelocityInKmph) * _stabilityAssistanceCoefficientAgainstAbsSteeringControlPositionCurve.Evaluate(absSteeringControlPosition);

            if (stabilityAssistanceCoefficient == 0.0f)
            {
                return false;
            }

            float damping = 1000.0f * stabilityAssistanceCoefficient;
            float inertiaMultiplier = 1.5f; // resistant threshold - if the change of yaw velocity is too fast, rotation is applied immediately
            float3 axis = new float3(0.0f, 1.0f, 0.0f); // always in local frame

            // The yaw rate is the component of angular velocity along the car's local up axis, not
            // world up.
            float yawVelocity = math.dot(nativeVehicleDynamics.GetLocalAngularVelocity(), axis);

            if (math.abs(yawVelocity) > Constants.Epsilon)
            {
                // The cap on the impulse is the up component of InertiaTensor times yaw rate times
                // 1.5. Example: a coefficient of 0.5 gives damping of 500, and with yaw 0.2 and
                // deltaTime 0.02 the impulse is 2. For an inertia of 1000 the cap is 300, so the
                // impulse is applied. For an inertia of 5 the cap is 1.5, so yaw is cleared
                // instead.
                float yawMaxVelocityOffset = math.abs(math.dot(nativeVehicleDynamics.InertiaTensor, axis) * yawVelocity * inertiaMultiplier);
                float yawImpulse = damping * yawVelocity * deltaTime;

                if (math.abs(yawImpulse) <= yawMaxVelocityOffset)
                {
                    float3 newAngularVelocityInWorldSpace = nativeVehicleDynamics.GetVector(-yawImpulse * axis);
                    nativeVehicleDynamics.AngularVelocity += nativeVehicleDynamics.GetAngularVelocityOffset(newAngularVelocityInWorldSpace);
                }
                else
                {
                    // reset yaw angular velocity
                    float3 axisInWorldSpace = nativeVehicleDynamics.GetVector(axis);
                    // Removes the whole world-space projection of angular velocity onto the car's
                    // up axis and leaves the perpendicular components untouched.
                    nativeVehicleDynamics.AngularVelocity -= axisInWorldSpace * math.dot(axisInWorldSpace, nativeVehicleDynamics.AngularVelocity);
                }
            }

            // Returns true whenever the coefficient is nonzero, even if yaw was below
            // Constants.Epsilon and nothing changed; Update ignores the result.
            return true;
        }
    }
}
