/*
 * Estimates the highest speed a car can hold through a curve of given radius.
 * EstimateCarCurveMaxVelocity bisects speed between 0 and the vehicle's MaxVelocity. At each
 * candidate it computes a squared-speed estimate from aero load, suspension rest forces and axle
 * lateral friction, and looks for where that estimate crosses the candidate speed squared. The two
 * GetCarMaxCurveVelocity overloads instead use the MaxLateralFrictionImpulse already stored in the
 * dynamics infos and fall back to a maximum speed when it is zero. CurveMaxVelocityData carries
 * the speed-independent inputs, built once before the loop.
 */
using Drasario.Common;
using System;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Vehicle.DOTS
{
    public static class VelocityEstimationsHelpers
    {
        /// <summary>
        /// tolerance is a width in speed units for the bracket. A maxIterationNb of 0 or less skips
        /// the loop and averages the estimates at the two starting bounds.
        /// </summary>
        public static float EstimateCarCurveMaxVelocity(
            in NativeCarDynamics nativeCarDynamics,
            in NativeVehicleDynamics nativeDynamics,
            float absCurvatureRadius,
            float timeStep,
            float tolerance = 0f,
            int maxIterationNb = 10)
        {
            //Pre compute all velocity independent variables
            CurveMaxVelocityData curveMaxVelocityData = new CurveMaxVelocityData
            {
                timeStep = timeStep,
                absCurvatureRadius = absCurvatureRadius,

                invTimeStep = 1.0f / timeStep,

                nativeFourWheelElement = nativeCarDynamics.NativeFourWheelElement,
                frontLeftSuspension = nativeCarDynamics.FrontLeftWheel.NativeSuspension,
                frontRightSuspension = nativeCarDynamics.FrontRightWheel.NativeSuspension,
                rearLeftSuspension = nativeCarDynamics.RearLeftWheel.NativeSuspension,
                rearRightSuspension = nativeCarDynamics.RearRightWheel.NativeSuspension,

                frontAxle = nativeCarDynamics.NativeFrontAxle,
                rearAxle = nativeCarDynamics.NativeRearAxle
            };

            int iterationNb = 0;

            const float minBound = 0.0f;
            float minBoundSpeed = minBound;
            float minBoundValue = EstimateMaxVelMomentum(
                in nativeDynamics,
                minBoundSpeed,
                ref curveMaxVelocityData);
            // This is the signed gap between the estimate and the candidate speed squared. At
            // speed 0 it equals the estimate itself, and only this lower-bound gap is used for the
            // sign test.
            float deltaMinBoundValue = minBoundValue - minBoundSpeed * minBoundSpeed;

            // The upper bound is the vehicle's MaxVelocity. If that is no more than tolerance, the
            // loop never runs.
            float maxBoundSpeed = (nativeDynamics.MaxVelocity);
            float maxBoundValue = EstimateMaxVelMomentum(
                in nativeDynamics,
                maxBoundSpeed,
                ref curveMaxVelocityData);

            //Loop until we are below tolerance or max loop count
            while (maxBoundSpeed - minBoundSpeed > tolerance && iterationNb < maxIterationNb)
            {
                // With the default tolerance of 0 the bracket never reaches zero width, so all
                // maxIterationNb steps run. For example, MaxVelocity 80 ends with a bracket 80 /
                // 2^10 ≈ 0.078 wide after 10 steps.
                iterationNb++;

                float newBoundSpeed = (maxBoundSpeed + minBoundSpeed) * 0.5f;
                float newBoundValue = EstimateMaxVelMomentum(
                    in nativeDynamics,
                    newBoundSpeed,
                    ref curveMaxVelocityData);
                float deltaNewBoundValue = newBoundValue - newBoundSpeed * newBoundSpeed;

                //Dichotomial step
                if (deltaMinBoundValue * deltaNewBoundValue <= 0.0f)
                {
                    // A sign change between the lower bound and the midpoint (product ≤ 0) places
                    // the crossing in the lower half, so the midpoint becomes the upper bound. For
                    // example, a gap of +50 at the lower bound and -20 at the midpoint gives
                    // -1000, so the upper bound moves down.
                    maxBoundSpeed = newBoundSpeed;
                    maxBoundValue = newBoundValue;
                }
                else
                {
                    // Otherwise the crossing lies above the midpoint. The lower bound moves up and
                    // carries its gap for the next sign test.
                    minBoundSpeed = newBoundSpeed;

                    minBoundValue = newBoundValue;
                    deltaMinBoundValue = deltaNewBoundValue;
                }
            }

            //Due to filtering ratio, taking the higher bound return a speed higher than the real one, taking the lower one returns a speed lower than the real one
            //Averaging the two creates an error lower than the deltaBetweenBounds/2.0f
            return (math.sqrt(minBoundValue) + math.sqrt(maxBoundValue)) * 0.5f;
        }

        /// <summary>
        /// Reads the fallback speed and inverse mass from nativeDynamics instead of taking them as
        /// parameters like the six-argument overload.
        /// </summary>
        [Obsolete("Use GetCarMaxCurveVelocity with 6 arguments instead.")]
        public static float GetCarMaxCurveVelocity(
            in NativeVehicleDynamicsInfos nativeDynamicsInfos,
            in NativeVehicleDynamics nativeDynamics,
            float absCurvatureRadius,
            float timeStep)
        {
            float maxLateralFrictionImpulse = nativeDynamicsInfos.MaxLateralFrictionImpulse;

            // Only an impulse of exactly 0 skips the formula; the vehicle's MaxVelocity is then
            // returned.
            if (maxLateralFrictionImpulse == 0.0f)
            {
                return nativeDynamics.MaxVelocity;
            }
            else
            {
                // Computes v = sqrt(invMass * impulse / timeStep * radius), with the radius capped
                // at 100000. For example, invMass 0.001, impulse 200 and timeStep 0.02 give 10,
                // and radius 40 gives sqrt(400) = 20.
                return math.sqrt(nativeDynamics.InvMass * maxLateralFrictionImpulse / timeStep
                    * math.min(100000f, absCurvatureRadius));
            }
        }

        public static float GetCarMaxCurveVelocity(
            in NativeVehicleDynamicsInfos nativeVehicleDynamicsInfos,
            in float maxVelocityScale,
            in float maxHorizontalSpeed,
            float invMass,
            float absCurvatureRadius,
            float timeStep)
        {
            float maxLateralFrictionImpulse = nativeVehicleDynamicsInfos.MaxLateralFrictionImpulse;

            if (maxLateralFrictionImpulse == 0.0f)
            {
                // The fallback scales the maximum horizontal speed, e.g. 60 * 0.5 = 30.
                return maxHorizontalSpeed * maxVelocityScale;
            }
            else
            {
                // Same formula as the obsolete overload, with the inverse mass passed in directly.
                return math.sqrt(invMass * maxLateralFrictionImpulse / timeStep
                    * math.min(100000f, absCurvatureRadius));
            }
        }

        private static float EstimateMaxVelMomentum(
            in NativeVehicleDynamics nativeDynamics,
            float longitudinalVelocity,
            ref CurveMaxVelocityData curveMaxVelocityData)
        {
            // The candidate speed is converted with MpsToKmph, and the km/h value is what the two
            // aero load calls receive.
            float longitudinalVelocityKmh = longitudinalVelocity * Constants.MpsToKmph;

            //Compute loads at current speed
            float totalPenalizedLoadKg = curveMaxVelocityData.nativeFourWheelElement.GetAeroLoadInKg(longitudinalVelocityKmh);
            float totalGroundFixedAeroLoadKg = curveMaxVelocityData.nativeFourWheelElement.GetAeroGroundLoadInKg(longitudinalVelocityKmh);

            //Compute front and rear stored impulses
            curveMaxVelocityData.nativeFourWheelElement.ComputeAeroLoadImpulses(
                totalPenalizedLoadKg,
                totalGroundFixedAeroLoadKg,
                math.abs(DynamicsSingleton.GRAVITY.y) * curveMaxVelocityData.timeStep,
                true,
                out float frontStoredImpulse,
                out float rearStoredImpulse);
            // Each axle's stored impulse is split evenly between its two wheels. Each half is then
            // combined with that wheel's spring force at rest over the time step.
            float halvedFrontImpulse = frontStoredImpulse * 0.5f;
            float halvedRearImpulse = rearStoredImpulse * 0.5f;

            //Compute wheels load where forces are spread on both wheels
            float frontLeftLoadImpulse = NativeSuspension.ComputeLoadImpulse(
                curveMaxVelocityData.frontLeftSuspension.SpringForceAtRest,
                curveMaxVelocityData.timeStep,
                halvedFrontImpulse);
            float frontRightLoadImpulse = NativeSuspension.ComputeLoadImpulse(
                curveMaxVelocityData.frontRightSuspension.SpringForceAtRest,
                curveMaxVelocityData.timeStep,
                halvedFrontImpulse);
            float rearLeftLoadImpulse = NativeSuspension.ComputeLoadImpulse(
                curveMaxVelocityData.rearLeftSuspension.SpringForceAtRest,
                curveMaxVelocityData.timeStep,
                halvedRearImpulse);
            float rearRightLoadImpulse = NativeSuspension.ComputeLoadImpulse(
                curveMaxVelocityData.rearRightSuspension.SpringForceAtRest,
                curveMaxVelocityData.timeStep,
                halvedRearImpulse);

            //Estimate lateral friction at full slip based on axle load
            float frontLateralFrictionImpulse = curveMaxVelocityData.frontAxle.MaxLateralFriction;
            float rearLateralFrictionImpulse = curveMaxVelocityData.rearAxle.MaxLateralFriction;
            float frontLatFrictionRatio = curveMaxVelocityData.frontAxle.NativeHub.NativeContactPatch.LateralFrictionCoefRatio;
            float rearLatFrictionRatio = curveMaxVelocityData.rearAxle.NativeHub.NativeContactPatch.LateralFrictionCoefRatio;
            // For each axle: its MaxLateralFriction times its contact patch friction ratio times
            // the summed load impulses of its two wheels. The front and rear results are then
            // added.
            float maxLateralFrictionImpulse =
                frontLateralFrictionImpulse * frontLatFrictionRatio * (frontLeftLoadImpulse + frontRightLoadImpulse) +
                rearLateralFrictionImpulse * rearLatFrictionRatio * (rearLeftLoadImpulse + rearRightLoadImpulse);
            // The value is a squared speed. Impulse over timeStep over mass is a lateral
            // acceleration, and times radius it gives v². This is why the caller compares it with
            // speed * speed and takes the square root only at the end.
            float estimatedSpeed = nativeDynamics.InvMass * maxLateralFrictionImpulse * curveMaxVelocityData.invTimeStep *
                math.min(100000f, curveMaxVelocityData.absCurvatureRadius);

            return estimatedSpeed;
        }

        /// <summary>
        /// Auto layout lets the runtime order the fields. The struct is private to this class and
        /// is passed by ref into each estimate.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct CurveMaxVelocityData
        {
            public NativeFourWheelElement nativeFourWheelElement;
            /// <summary>
            /// Also turns gravity into a per-step impulse for the aero load split.
            /// </summary>
            public float timeStep;

            public NativeSuspension frontLeftSuspension;
            public NativeSuspension frontRightSuspension;
            public NativeSuspension rearLeftSuspension;
            public NativeSuspension rearRightSuspension;
            public NativeAxle frontAxle;
            public NativeAxle rearAxle;

            //Pre computed data
            public float invTimeStep;
            /// <summary>
            /// Stored uncapped; the 100000 cap is applied where it is used.
            /// </summary>
            public float absCurvatureRadius;
        }
    }
}
