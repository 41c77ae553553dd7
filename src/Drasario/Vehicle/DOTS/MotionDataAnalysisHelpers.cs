/*
 * Turns a vehicle's NativeMotionData into estimates and pedal commands: braking deceleration at a
 * speed, braking distance between two speeds, and the engine or braking pedal positions needed to
 * reach a target speed in a given time. Each method that takes NativeMotionData first checks
 * IsCreated. When the data is not created, the method sets its outputs to zero and returns false
 * without reading the data. Otherwise it gets the NativeLinearMotionData for a velocity from
 * NativeMotionDataComputer.ComputeMotionData and reads braking, loaded-engine and unloaded-engine
 * values from it. The data-driven TryComputeVelocityControls overload only gathers three limits
 * this way and passes them to the overload that takes plain numbers, which can also be called
 * directly.
 */
using Drasario.Serialization;
using Unity.Burst;
using UnityEngine;
using Unity.Mathematics;
using System.Diagnostics;
using Debug = UnityEngine.Debug;
using Unity.Collections;
using System.Runtime.CompilerServices;
using Unity.Jobs;
using Unity.Collections.LowLevel.Unsafe;
using Drasario.DOTS;


namespace Drasario.Vehicle.DOTS
{
    public static class MotionDataAnalysisHelpers
    {
        /// <summary>
        /// Reads the maximum-braking longitudinal acceleration at the given velocity from the fixed
        /// maxBrakingMeasureWithSteering0_00 field, not from a steering-dependent lookup. Returns
        /// false with a zero output when the motion data has not been created.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)] public static bool TryEstimateBrakingDeceleration(float velocity, ref NativeMotionData globalLevelMotionData, out float brakingDeceleration)
        {
            if (!globalLevelMotionData.IsCreated)
            {
                brakingDeceleration = 0f;
                return false;
            }

            NativeLinearMotionData linearMotionData = NativeMotionDataComputer.ComputeMotionData(velocity, ref globalLevelMotionData);
            brakingDeceleration = linearMotionData.maxBrakingMeasureWithSteering0_00.LongitudinalAcceleration;
            return true;
        }


        /// <summary>
        /// Like the single-output overload, but picks the braking measure for steeringPosition
        /// through GetMaxBrakingMeasure. It also reports unloadedEngineDeceleration at the same
        /// velocity. Both outputs are zero when it returns false.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)] public static bool TryEstimateBrakingDeceleration(float velocity, float steeringPosition, ref NativeMotionData globalLevelMotionData, out float brakingDeceleration, out float engineDeceleration)
        {
            if (!globalLevelMotionData.IsCreated)
            {
                brakingDeceleration = 0f;
                engineDeceleration = 0f;
                return false;
            }

            NativeLinearMotionData linearMotionData = NativeMotionDataComputer.ComputeMotionData(velocity, ref globalLevelMotionData);
            brakingDeceleration = linearMotionData.GetMaxBrakingMeasure(steeringPosition).LongitudinalAcceleration;
            engineDeceleration = linearMotionData.unloadedEngineDeceleration;
            return true;
        }

        /// <summary>
        /// Computes motion data once for each speed, because each braking distance must be read
        /// from that speed's own measure. EstimateBrakingDistance then subtracts the two.
        /// steeringPosition defaults to 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)] public static bool TryEstimateBrakingDistance(float baseVelocity, float targetVelocity, ref NativeMotionData motionData, out float brakingDistance, float steeringPosition = 0f)
        {
            if (!motionData.IsCreated)
            {
                brakingDistance = 0f;
                return false;
            }

            NativeLinearMotionData baseVelocityLinearMotionData = NativeMotionDataComputer.ComputeMotionData(baseVelocity, ref motionData);
            NativeLinearMotionData targetVelocityLinearMotionData = NativeMotionDataComputer.ComputeMotionData(targetVelocity, ref motionData);
            brakingDistance = EstimateBrakingDistance(steeringPosition, baseVelocityLinearMotionData, targetVelocityLinearMotionData);
            return true;
        }


        /// <summary>
        /// The result is the base speed's max-braking distance minus the target speed's, both taken
        /// at the same steeringPosition. For example, distances of 40 and 10 give 30. If the target
        /// distance is larger, math.max returns 0 instead of a negative value.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)] public static float EstimateBrakingDistance(float steeringPosition, NativeLinearMotionData baseVelocityLinearMotionData, NativeLinearMotionData targetVelocityLinearMotionData)
        {
            NativeMaxBrakingMeasure baseVelocityMaxBrakingMeasure = baseVelocityLinearMotionData.GetMaxBrakingMeasure(steeringPosition);

            NativeMaxBrakingMeasure targetVelocityMaxBrakingMeasure = targetVelocityLinearMotionData.GetMaxBrakingMeasure(steeringPosition);
            return math.max(0f, baseVelocityMaxBrakingMeasure.distance - targetVelocityMaxBrakingMeasure.distance);
        }


        /// <summary>
        /// Reads three limits at the current velocity: the loaded-engine longitudinal acceleration,
        /// the unloaded-engine deceleration and the steering-0_00 braking acceleration. It then
        /// delegates to the numeric overload. Returns false with both pedals at 0 when the data has
        /// not been created.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)] public static bool TryComputeVelocityControls(float currentVelocity, float targetVelocity, float timeToReachTargetVelocity, ref NativeMotionData globalMotionData, out float enginePedalPosition, out float brakingControlPedalPosition)
        {
            if (!globalMotionData.IsCreated)
            {
                enginePedalPosition = 0f;
                brakingControlPedalPosition = 0f;
                return false;
            }

            NativeLinearMotionData linearMotionData = NativeMotionDataComputer.ComputeMotionData(currentVelocity, ref globalMotionData);
            float maxEngineAcceleration = linearMotionData.loadedEngineMeasure.LongitudinalAcceleration;
            float maxEngineDeceleration = linearMotionData.unloadedEngineDeceleration;
            float maxBrakingDeceleration = linearMotionData.maxBrakingMeasureWithSteering0_00.LongitudinalAcceleration;
            return TryComputeVelocityControls(currentVelocity, targetVelocity, timeToReachTargetVelocity, maxEngineAcceleration, maxEngineDeceleration, maxBrakingDeceleration, out enginePedalPosition, out brakingControlPedalPosition);
        }


        /// <summary>
        /// Sets either the engine pedal or the braking pedal, and never both to non-zero values.
        /// The choice comes from comparing the velocity change wanted over
        /// timeToReachTargetVelocity with the change each limit produces in that time. Returns
        /// false with both pedals at 0 in the two guarded cases below.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)] public static bool TryComputeVelocityControls(float currentVelocity, float targetVelocity, float timeToReachTargetVelocity,
                                                                                                              float maxEngineAcceleration, float maxEngineDeceleration, float maxBrakingDeceleration,
                                                                                                              out float enginePedalPosition, out float brakingControlPedalPosition)
        {
            float aimedVelocity = targetVelocity - currentVelocity;

            // With zero time, every velocity-change interval below would collapse to zero width.
            // So the sign of the wanted change alone sets one pedal fully: positive gives full
            // engine, negative gives full brake, and zero releases both. This path always returns
            // true.
            if (timeToReachTargetVelocity == 0f)
            {
                if (aimedVelocity > 0f)
                {
                    enginePedalPosition = 1f;
                    brakingControlPedalPosition = 0f;
                }
                else if (aimedVelocity < 0f)
                {
                    enginePedalPosition = 0f;
                    brakingControlPedalPosition = 1f;
                }
                else
                {
                    enginePedalPosition = 0f;
                    brakingControlPedalPosition = 0f;
                }
                return true;
            }

            // This value is the threshold between the engine branch and the braking branch. For
            // example, maxEngineDeceleration -2 and time 1.5 give -3. An aimedVelocity of -1 then
            // stays on the engine branch, while -4 goes on to braking.
            float velocityChangeUsingMaxEngineDeceleration = maxEngineDeceleration * timeToReachTargetVelocity;

            if (aimedVelocity >= velocityChangeUsingMaxEngineDeceleration)
            {
                // Both bounds of the engine interval are a limit multiplied by the same time, so
                // equal limits would give a zero-width interval. The method returns false instead
                // of computing a pedal.
                if (maxEngineAcceleration == maxEngineDeceleration)
                {
                    enginePedalPosition = 0f;
                    brakingControlPedalPosition = 0f;
                    return false;
                }

                float velocityChangeUsingMaxEngineAcceleration = maxEngineAcceleration * timeToReachTargetVelocity;
                // aimedVelocity is placed between the unloaded-engine change (lower bound) and the
                // loaded-engine change (upper bound), with output range 0 to 1. For example,
                // acceleration 4, deceleration -2 and time 1.5 give bounds -3 and 6.
                enginePedalPosition = MathUtils.ClampedIntervalLerp(aimedVelocity, velocityChangeUsingMaxEngineDeceleration, velocityChangeUsingMaxEngineAcceleration, 0, 1);
                brakingControlPedalPosition = 0f;

                return true;
            }

            // Reached only when aimedVelocity is below the unloaded-engine change. A zero
            // maxEngineDeceleration returns false with both pedals released.
            if (maxEngineDeceleration == 0)
            {
                enginePedalPosition = 0f;
                brakingControlPedalPosition = 0f;
                return false;
            }

            float velocityChangeUsingMaxBrakingDeceleration = maxBrakingDeceleration * timeToReachTargetVelocity;
            enginePedalPosition = 0f;
            // aimedVelocity is placed between 0 and the change that full braking gives over the
            // time, with output range 0 to 1. The engine pedal stays at 0 on this branch.
            brakingControlPedalPosition = MathUtils.ClampedIntervalLerp(aimedVelocity, 0, velocityChangeUsingMaxBrakingDeceleration, 0, 1);

            return true;
        }
    }
}
