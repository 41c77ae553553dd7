using Drasario.Common;
using Drasario.Physics.DOTS;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;

namespace Drasario.Physics.Dynamics {

    /// <summary>
    /// Keeps the body at a minimum height above the predicted ground and turns it to match the
    /// ground.
    /// </summary>
    public struct NativeGroundColliderDynamics
    {
        /// <summary>
        /// Example: half height 0.5 and minimal height 0.2 give 0.7.
        /// </summary>
        public float OffsetBetweenCenterAndGround; // distance between center of dynamics and floor center, in normal direction
        public float MaxCorrectionAngularSpeed;

        public bool IsHeightCorrectionActive;
        /// <summary>
        /// Correction velocity added in the previous step; it is taken off again next step, which
        /// gives damping.
        /// </summary>
        public float3 NormalVelocityCorrectedLastFrame;

        public void Init(GroundColliderDynamicsData nativeGroundColliderDynamicsData, float colliderHalfHeight)
        {
            ApplyData(nativeGroundColliderDynamicsData, colliderHalfHeight);
            IsHeightCorrectionActive = true;
            NormalVelocityCorrectedLastFrame = float3.zero;
        }

        public void ApplyData(GroundColliderDynamicsData nativeGroundColliderDynamicsData, float colliderHalfHeight)
        {
            OffsetBetweenCenterAndGround = colliderHalfHeight + nativeGroundColliderDynamicsData.MinimalHeightToGround;
            MaxCorrectionAngularSpeed = nativeGroundColliderDynamicsData.MaxCorrectionRotationSpeedInDegPerSecond * Constants.DegToRad;
        }

        public void Simulate(ref NativeDynamics nativeDynamics, in BlobAssetReference<DynamicsDataBlob> dynamicsDataBlobReference, in PhysicsWorld physicsWorld,
                             CollisionFilter collisionFilter, float3 upperRaycastOffset, float3 lowerRaycastOffset,
                             float groundColliderRaisingDamperCoefficient, float deltaTime)
        {

            // First, apply forces since max velocity is now applied by a constraint
            nativeDynamics.ApplyImpulse(in dynamicsDataBlobReference);
            // Pending impulses are applied before the limits so the speed caps see the full
            // velocity.
            nativeDynamics.ApplyAngularImpulse(in dynamicsDataBlobReference);

            // Then compute max velocity limitation
            if (IsHeightCorrectionActive)
            {
                // Apply max velocity constraint
                if (nativeDynamics.HasMaxVelocity)
                {
                    ref DynamicsDataBlob dynamicsDataBlob = ref dynamicsDataBlobReference.Value;
                    // Caps speeds, then cuts very small linear and rotation speeds, in that order.
                    nativeDynamics.ApplyMaxVelocityLimitation(dynamicsDataBlob.MaxHorizontalSpeed, dynamicsDataBlob.MaxVerticalSpeed, dynamicsDataBlob.MaxRotationSpeed);
                    nativeDynamics.ApplyCutMinVelocityLimitation(dynamicsDataBlob.MaxNotMovingSpeed, dynamicsDataBlob.MaxVerySlowRotationSpeedSquare);
                }

                // Raycast closest ground to predicted point
                Plane groundNextFrame = GetGroundNextFrame(in nativeDynamics, physicsWorld, collisionFilter, upperRaycastOffset, lowerRaycastOffset, deltaTime);
                // Height correction uses the ground predicted at the next position, not the
                // current ground.
                ApplyLinearCorrection(ref nativeDynamics, dynamicsDataBlobReference, groundColliderRaisingDamperCoefficient, groundNextFrame, deltaTime);
            }

            float3 normal = nativeDynamics.Ground.Normal;
            float3 currentVelocity = nativeDynamics.Velocity;

            // Compute angular orientation
            float3 verticalVelocity = math.dot(currentVelocity, normal) * normal;
            // Zero when the body has no speed along the ground, which skips the turn below.
            float3 horizontalVelocityDir = math.normalizesafe(currentVelocity - verticalVelocity, float3.zero);

            // Correct orientation to be aligned with ground
            if (NativeDynamicsHelper.CanUpdateDifferentialCalculations(in nativeDynamics) && math.lengthsq(horizontalVelocityDir) > 0.0f && deltaTime > 0.0f)
            {
                // The turn rate toward the ground normal and travel direction is limited to
                // MaxCorrectionAngularSpeed.
                float3 angularVelocity = DynamicsUtils.ComputeAngularVelocity(nativeDynamics.Rotation, normal, horizontalVelocityDir, MaxCorrectionAngularSpeed, deltaTime);
                nativeDynamics.ForceAngularImpulseFromLocalAngularVelocity(dynamicsDataBlobReference, angularVelocity);
            }

            // Apply forces computed during constraint solving
            nativeDynamics.ApplyImpulse(in dynamicsDataBlobReference);
            nativeDynamics.ApplyAngularImpulse(in dynamicsDataBlobReference);
        }

        /// <summary>
        /// Pushes the body up when its predicted position would be closer to the ground than the
        /// allowed offset.
        /// </summary>
        private void ApplyLinearCorrection(ref NativeDynamics nativeDynamics, in BlobAssetReference<DynamicsDataBlob> dynamicsDataBlobReference,
                                           float groundColliderRaisingDamperCoefficient,
                                           Plane predictedGroundNextFrame, float deltaTime)
        {
            // Setup for next call, start by cleaning velocity when needed
            nativeDynamics.ForceVelocity(nativeDynamics.Velocity - NormalVelocityCorrectedLastFrame);

            float3 nextPosition = nativeDynamics.Position + nativeDynamics.Velocity * deltaTime;
            // Negative means the predicted center would be too low; example: distance 0.5 with
            // offset 0.7 gives -0.2.
            float distanceBetweenCenterAndGround = predictedGroundNextFrame.SignedDistanceToPoint(nextPosition) - OffsetBetweenCenterAndGround;
            // Reset so no correction is removed next step unless one is applied now.
            NormalVelocityCorrectedLastFrame = float3.zero; // Untouched by default

            // If something is closer than expected - correct
            if (distanceBetweenCenterAndGround < 0.0f)
            {
                // Correct by updating velocity
                float correctionValue = -distanceBetweenCenterAndGround / deltaTime;
                // Example: -0.2 over a 0.02 step gives 10 m/s; with mass 2 that is an impulse of
                // 20 along the normal.
                float3 correctionForce = correctionValue * dynamicsDataBlobReference.Value.Mass * predictedGroundNextFrame.Normal;

                // Do not directly correct by updating velocity - just add forces
                nativeDynamics.AddImpulse(correctionValue * dynamicsDataBlobReference.Value.Mass * predictedGroundNextFrame.Normal);

                // For damping, apply velocity then cancel it next call, which mimics a force
                float3 deltaVelocity = dynamicsDataBlobReference.Value.InvMass * correctionForce;
                // Only the outward part of the predicted velocity is stored, scaled by the damper
                // coefficient.
                float3 predictedVelocity = nativeDynamics.Velocity + deltaVelocity;

                // Only damp projection according to the new normal
                NormalVelocityCorrectedLastFrame = math.max(math.dot(predictedVelocity, predictedGroundNextFrame.Normal), 0.0f) *
                                                    groundColliderRaisingDamperCoefficient * predictedGroundNextFrame.Normal;
            }
        }

        /// <summary>
        /// Casts a ray at the predicted next position and returns the hit plane, or the current
        /// ground on a miss.
        /// </summary>
        private Plane GetGroundNextFrame(in NativeDynamics nativeDynamics, in PhysicsWorld physicsWorld, CollisionFilter collisionFilter,
                                               float3 upperRaycastOffset, float3 lowerRaycastOffset, float deltaTime)
        {
            // The offsets are added to the predicted position, so the ray spans from above to
            // below the body.
            Plane hitPlaneNextFrame;

            // Start with a raycast, nextFrame simplified as the collider will move sligthly higher
            float3 nextFramePosition = nativeDynamics.Position + nativeDynamics.Velocity * deltaTime;

            // Create raycast input data
            RaycastInput raycastInput = new RaycastInput()
            {
                Filter = collisionFilter,
                Start = nextFramePosition + upperRaycastOffset,
                End = nextFramePosition + lowerRaycastOffset
            };

            if (physicsWorld.CastRay(raycastInput, out RaycastHit raycastHit))
            {
                // The hit position and surface normal define the new ground plane.
                hitPlaneNextFrame = DOTSPhysicsHelper.PlaneFromNormalizedDirection(raycastHit.Position, raycastHit.SurfaceNormal);
            }
            else
            {
                // No update thus cancel ground update
                hitPlaneNextFrame = nativeDynamics.Ground;
            }

            return hitPlaneNextFrame;
        }
    }
}
