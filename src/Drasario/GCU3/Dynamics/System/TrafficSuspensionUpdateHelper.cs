using Drasario.DOTS;
using Drasario.Physics.Dynamics;
using Drasario.Physics.DOTS;
using Drasario.RacingLine.DOTS;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using MathUtils = Drasario.DOTS.MathUtils;
using RacingLine = Drasario.RacingLine.DOTS.RacingLine;

namespace Drasario.GCU3.Dynamics.System
{
    using RacingLine = Drasario.RacingLine.DOTS.RacingLine;
    public static class TrafficSuspensionUpdateHelper
    {
        #region Interface

        /// <summary>
        /// Finds the ground plane under the position predicted for the next step. It returns false
        /// when the simulation is paused or when no ground is found.
        /// </summary>
        internal static bool TryComputePredictedGroundNextFrame(
            ref NativeDynamics nativeDynamics,
            in BlobAssetReference<TrafficDynamicsDataBlob> trafficDynamicsDataBlobReference,
            in PhysicsWorld physicsWorld,
            in RacingLineContainer racingLineContainer,
            in RacingLineRegistration racingLineRegistration,
            in NativeArray<RacingLinePreferredRoute> racingLinePreferredRouteArray,
            in RacingLineRegistrationParametersBlobContainer registrationParameters,
            in ComponentLookup<PhysicsMaterialExtraInfosComponentData> physicsMaterialExtraInfosComponentDataFromEntityRO,
            in PhysicsMaterialExtraInfosBlob defaultMaterialExtraInfosBlob,
            CollisionFilter vehicleRaycastCollisionFilter,
            float upperRaycastDistance,
            float lowerRaycastDistance,
            float deltaTime,
            out Plane groundNextFrame,
            out PhysicsMaterialExtraInfosBlob currentMaterialExtraInfosBlob)
        {
            // A flat plane through the origin is the fallback result when no ground is found;
            // callers should rely on the return value, not on this plane.
            groundNextFrame = DOTSPhysicsHelper.PlaneFromNormalizedDirection(float3.zero, math.up());

            currentMaterialExtraInfosBlob = new PhysicsMaterialExtraInfosBlob();

            // While the simulation is paused, the car's state and the ground are left as they are.
            if (nativeDynamics.IsSimulationPaused)
            {
                return false;
            }

            // The ray runs along gravity, so the ground is found below the car even when gravity
            // is not world-down; zero gravity falls back to world-down.
            float3 rayCastDirection = math.normalizesafe(nativeDynamics.Gravity, -math.up());
            // The ray is cast from where the car will be after this step, so the ground found
            // matches the position that the correction checks.
            float3 nextDynamicsPosition = nativeDynamics.Position + nativeDynamics.Velocity * deltaTime;

            RaycastInput raycastInput = new RaycastInput
            {
                Filter = vehicleRaycastCollisionFilter,
                Start = (nextDynamicsPosition - rayCastDirection * upperRaycastDistance),
                End = (nextDynamicsPosition + rayCastDirection * lowerRaycastDistance)
            };

            // check for a ground below using a raycast
            if (!physicsWorld.CastRay(raycastInput, out RaycastHit raycastHit))
            {
                bool intersectRacingLineSurface = TryComputePredictedGroundNextFrameFromRacingLine(
                    ref groundNextFrame,
                    racingLineContainer,
                    racingLineRegistration,
                    racingLinePreferredRouteArray,
                    registrationParameters,
                    raycastInput,
                    nextDynamicsPosition);

                if (intersectRacingLineSurface)
                {
                    // Racing line ground carries no physics material, so the default material is
                    // used.
                    currentMaterialExtraInfosBlob = defaultMaterialExtraInfosBlob;
                }

                // The car counts as airborne only when neither the ray nor the racing line surface
                // gave a ground plane.
                nativeDynamics.IsInTheAir = !intersectRacingLineSurface;

                return intersectRacingLineSurface;
            }

            groundNextFrame = DOTSPhysicsHelper.PlaneFromNormalizedDirection(
                raycastHit.Position, raycastHit.SurfaceNormal);

            float signedDistance = groundNextFrame.SignedDistanceToPoint(nextDynamicsPosition);

            // A ray hit alone does not mean contact: the car stays airborne while the predicted
            // position is higher above the hit plane than the configured threshold.
            nativeDynamics.IsInTheAir = signedDistance > trafficDynamicsDataBlobReference.Value.MinGroundDistanceToBeInTheAir;

            // A surface without extra material info leaves the blob empty.
            if (physicsMaterialExtraInfosComponentDataFromEntityRO.TryGetComponent(raycastHit.Entity,
                    out PhysicsMaterialExtraInfosComponentData physicsMaterialExtraInfoData))
            {
                currentMaterialExtraInfosBlob = physicsMaterialExtraInfoData.PhysicsMaterialExtraInfosBlob;
            }

            return true;
        }

        /// <summary>
        /// Pushes the car back up when its next position would lie under the predicted ground,
        /// damps the bounce this causes, and turns it toward its travel direction. It then stores
        /// the predicted plane as the new ground.
        /// </summary>
        internal static void ApplyTrafficSuspensionCorrection(
            ref NativeTrafficDynamics nativeTrafficDynamics,
            ref NativeDynamics nativeDynamics,
            in BlobAssetReference<DynamicsDataBlob> dynamicsDataBlobReference,
            in BlobAssetReference<TrafficDynamicsDataBlob> trafficDynamicsDataBlobReference,
            Plane predictedGroundNextFrame,
            float deltaTime)
        {
            float3 velocity = nativeDynamics.Velocity;
            // The previous ground normal is used here: velocity is split into its part along that
            // normal and the rest, and only the rest sets the travel direction.
            float3 forward = nativeDynamics.Ground.Normal;
            float3 parallelVelocity = math.dot(velocity, forward) * forward;
            float3 flatVelocity = velocity - parallelVelocity;
            // When the flat velocity is zero (a car at rest, or one moving straight along the
            // normal) the current forward is used, so the alignment below keeps the present
            // heading.
            float3 direction = math.normalizesafe(flatVelocity, nativeDynamics.Forward);

            // restore velocity from normal velocity correction last frame
            // the correction last frame may have been canceled by addImpulse or some other method
            nativeDynamics.ForceVelocity(nativeDynamics.Velocity - nativeTrafficDynamics.NormalVelocityCorrectedLastFrame);

            // compute where the dynamics will be next frame
            float3 dynamicsNextPosition = nativeDynamics.Position + nativeDynamics.Velocity * deltaTime;
            // compute the signed distance between the next dynamics position and the ground
            float signedDistance = predictedGroundNextFrame.SignedDistanceToPoint(dynamicsNextPosition);

            // reset the velocity normal correction
            nativeTrafficDynamics.NormalVelocityCorrectedLastFrame = float3.zero;

            // apply velocity correctionz, prevent the vehicle to be "below" the ground
            if (signedDistance < 0)
            {
                // velocity required to be just at next frame next to the ground
                float normalVelocity = -signedDistance / deltaTime;
                // impulse = normalVelocity * mass * normal
                float3 impulse = normalVelocity * dynamicsDataBlobReference.Value.Mass * predictedGroundNextFrame.Normal;
                // add an impulse equal the the Normal Velocity
                nativeDynamics.AddImpulse(impulse);

                // get the velocity threshold
                float3 addedVelocity = dynamicsDataBlobReference.Value.InvMass * impulse;
                // get the velocity required before the ground will be corrected
                float3 requiredVelocity = nativeDynamics.Velocity + addedVelocity;
                // get the damped velocity to appease the suspension, clamp to 0 just in case the addedVelocity was not in the opposite direction of the normal.
                nativeTrafficDynamics.NormalVelocityCorrectedLastFrame =
                    math.max(math.dot(requiredVelocity, predictedGroundNextFrame.Normal), 0) *
                    trafficDynamicsDataBlobReference.Value.SuspensionNormalVelocityDamperCoef * predictedGroundNextFrame.Normal;
            }

            // Manual Differential (note that we misuse the suspension contact normaly to ensure that)
            // we align the vehicle based on the target direction provided earlier. Important to note
            // that if we want to "disable" the manual differential. One could set the target direction
            // to the current model forward.
            if (NativeDynamicsHelper.CanUpdateDifferentialCalculations(in nativeDynamics) && math.lengthsq(direction) > 0 && deltaTime > 0)
            {
                // get the predicted rotation when Compute Angular Velocity
                MathUtils.Rotate(nativeDynamics.Rotation, nativeDynamics.AngularVelocity, deltaTime);

                // from the perspective of the Differential Aligner, the vehicle forward is:
                float3 differentialForward;
                // and its normal is:
                float3 differentialNormal;

                // The aligner's forward is the travel direction flattened onto the previous ground
                // plane, so the car turns toward where it is actually moving rather than where its
                // body points.
                differentialForward = direction;
                differentialNormal = nativeDynamics.Ground.Normal;

                float3 correctionAngularVelocity = DynamicsUtils.ComputeAngularVelocity(
                        nativeDynamics.Rotation, differentialNormal, differentialForward,
                        trafficDynamicsDataBlobReference.Value.MaxCorrectionAngularSpeed,
                        deltaTime
                    );
                // keep the local angular velocity about y
                correctionAngularVelocity.y = nativeDynamics.GetLocalAngularVelocity().y;

                // Set Angular Velocity (as to get to a specific local angular velocity)
                nativeDynamics.ForceAngularImpulseFromLocalAngularVelocity(in dynamicsDataBlobReference,
                    correctionAngularVelocity);
            }

            // Done ! Save the ground, we will start the checks from it next time
            nativeDynamics.Ground = predictedGroundNextFrame;
        }

        #endregion

        #region Private method

        /// <summary>
        /// Used when the physics ray misses: it intersects the same ray segment with the plane of
        /// the racing line at the car's registered spot. It returns false if the registration fails
        /// or the segment never reaches that plane.
        /// </summary>
        private static bool TryComputePredictedGroundNextFrameFromRacingLine(ref Plane groundNextFrame,
            in RacingLineContainer racingLineContainer, in RacingLineRegistration racingLineRegistration,
            in NativeArray<RacingLinePreferredRoute> racingLinePreferredRouteArray,
            in RacingLineRegistrationParametersBlobContainer registrationParameters,
            in RaycastInput raycastInput, float3 dynamicsNextPosition)
        {
            // No buffer exists in this context, so an empty default is passed to the registration
            // update.
            DynamicBuffer<RacingLineOverlappingRegistration> racingLineOverlappingRegistrations = default;

            if (!RacingLineRegistrationRequests.TryUpdateRacingLineRegistration(
                    in dynamicsNextPosition, in racingLineContainer.racingLine, in racingLineRegistration.value,
                    in registrationParameters.blobReference.Value,
                    in racingLinePreferredRouteArray, ref racingLineOverlappingRegistrations,
                    out RacingLineRegistrationDataResult racingLineRegistrationDataResult))
            {
                return false;
            }

            float3 interestPointNormal =
                RacingLineHelpers.GetUp(racingLineContainer.racingLine, racingLineRegistrationDataResult.racingLineRegistrationData);
            float3 interestPoint =
                RacingLineHelpers.GetApproximatePosition(racingLineContainer.racingLine,
                    racingLineRegistrationDataResult.racingLineRegistrationData);

            float3 intersection = default;
            if (MathUtils.IntersectLineSegmentPlane(
                    new MathUtils.LineSegment(raycastInput.Start, raycastInput.End),
                    interestPoint, interestPointNormal, out intersection))
            {
                groundNextFrame =
                    DOTSPhysicsHelper.PlaneFromNormalizedDirection(intersection, interestPointNormal);
                return true;
            }

            return false;
        }

        #endregion
    }
}
