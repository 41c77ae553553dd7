/*
 * Constrains a body's velocity relative to its ground plane. Velocity is split into a part along
 * the ground normal and a part in the plane, and each enabled constraint replaces that part's
 * magnitude with a target speed converted from km/h. Simulate applies pending impulse first,
 * rebuilds the velocity, turns it into an impulse through ForceImpulseFromVelocity, then applies
 * again. Nothing happens when NativeDynamicsHelper.CanUpdateDifferentialCalculations returns
 * false.
 */
using Drasario.Common;
using Drasario.DOTS;
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.Physics.Dynamics {

    public struct NativeConstantSpeedDynamics
    {
        /// <summary>
        /// A squared length, so the threshold is a planar speed of 0.001. Below it, the planar
        /// velocity is too small to give a direction.
        /// </summary>
        private const float SQUARE_THRESHOLD_FOR_HORIZONTAL_VELOCITY_DIRECTION = 1e-6f;

        public bool IsHorizontalSpeedConstrained;
        public bool IsVerticalSpeedConstrained;

        public float TargetHorizontalSpeed;
        public float TargetVerticalSpeed;

        public void Init(ConstantSpeedDynamicsData constantImpulseApplierData)
        {
            ApplyData(constantImpulseApplierData);
        }

        public void ApplyData(ConstantSpeedDynamicsData constantImpulseApplierData)
        {
            IsHorizontalSpeedConstrained = constantImpulseApplierData.IsHorizontalSpeedConstrained;
            IsVerticalSpeedConstrained = constantImpulseApplierData.IsVerticalSpeedConstrained;

            // Targets are converted once with Constants.KmphToMps when the data is applied, not on
            // each Simulate call.
            TargetHorizontalSpeed = constantImpulseApplierData.TargetHorizontalSpeedInKmph * Constants.KmphToMps;
            TargetVerticalSpeed = constantImpulseApplierData.TargetVerticalSpeedInKmph * Constants.KmphToMps;
        }

        public void Simulate(ref NativeDynamics nativeDynamics, in BlobAssetReference<DynamicsDataBlob> dynamicsDataBlobReference)
        {

            // Without this check no impulse is applied in this step, not even the pending one.
            if (!NativeDynamicsHelper.CanUpdateDifferentialCalculations(in nativeDynamics))
            {
                return;
            }

            // Apply force
            nativeDynamics.ApplyImpulse(in dynamicsDataBlobReference);

            // Compute vertical and horizontal velocities
            float3 normal = nativeDynamics.Ground.Normal;
            // Reading Velocity after the first ApplyImpulse means the split below includes the
            // impulse applied just before.
            float3 velocity = nativeDynamics.Velocity;

            // Vertical components
            float speedVerticalSigned = math.dot(velocity, normal);
            // This is the part of the velocity along the ground normal, and
            // horizontalVelocity is the part in the ground plane.
            float3 verticalVelocity = speedVerticalSigned * normal;
            float3 horizontalVelocity = velocity - verticalVelocity;

            // Horizontal components
            float3 horizontalDirection = nativeDynamics.Forward;
            // For near-zero planar motion the body's Forward is used. This lets a horizontal
            // constraint start a body from rest along its facing.
            if (math.lengthsq(horizontalVelocity) > SQUARE_THRESHOLD_FOR_HORIZONTAL_VELOCITY_DIRECTION)
            {
                horizontalDirection = math.normalize(horizontalVelocity);
            }

            // Update components
            if (IsHorizontalSpeedConstrained)
            {
                // An unconstrained component keeps its current value and only the constrained one
                // is rescaled.
                horizontalVelocity = horizontalDirection * TargetHorizontalSpeed;
            }

            if (IsVerticalSpeedConstrained)
            {
                // math.sign keeps the direction of motion along the normal. For example, with
                // target 5 and signed speed -2 the result is -5 times the normal. If the signed
                // speed is exactly 0, sign gives 0 and the vertical part becomes zero whatever the
                // target.
                verticalVelocity = math.sign(speedVerticalSigned) * normal * TargetVerticalSpeed;
            }

            // Then apply the velocities
            nativeDynamics.ForceImpulseFromVelocity(in dynamicsDataBlobReference, horizontalVelocity + verticalVelocity);

            // Finally apply force
            nativeDynamics.ApplyImpulse(in dynamicsDataBlobReference);
        }

    }
}
