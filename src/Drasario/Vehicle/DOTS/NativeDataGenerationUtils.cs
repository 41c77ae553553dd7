/*
 * Runs the native car dynamics forward with fixed control inputs to produce performance data in
 * three passes: an engine unloading pass, an acceleration pass and a braking pass. Each pass calls
 * SimulateForDataGeneration with a fixed timeStep in a loop until limits based on ElapsedTime are
 * met. The acceleration and braking passes sample velocity, distance and, for acceleration, engine
 * power into NativeArrays supplied by the caller. The acceleration pass calls
 * InitializeForDataGeneration itself to start from rest, while the braking pass continues from
 * whatever state it is handed. Output arrays are filled only up to their lengths, and later
 * samples are dropped.
 */
using Drasario.Common;
using System.Diagnostics;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Vehicle.DOTS
{
    public struct NativeDataGenerationUtils
    {
        /// <summary>
        /// Cap on simulated time for UnloadEngine, compared against ElapsedTime; the number of
        /// steps is this divided by timeStep, e.g. 5 / 0.02 = 250 simulation steps.
        /// </summary>
        private static readonly float MAX_UNLOADING_SIMULATION_DURATION = 5.0f;

        #region Engine

        /// <summary>
        /// Precondition:
        /// NativeCarDynamics.InitializeForDataGeneration has to be called before to set the initial state
        /// </summary>
        public static void UnloadEngine(ref NativeCarDynamics nativeCarDynamics, ref NativeVehicleDynamics nativeDynamics, ref NativeVehicleDynamicsInfos nativeDynamicsInfos, float steeringPosition, float timeStep)
        {
            // Resetting ElapsedTime makes the budget count from this call rather than from earlier
            // simulation; the loop ends only because each SimulateForDataGeneration call advances
            // ElapsedTime.
            nativeDynamics.ResetElapsedTime();

            while (nativeDynamics.ElapsedTime < MAX_UNLOADING_SIMULATION_DURATION)
            {
                // All three inputs other than steering are held at zero on every step, and no
                // samples are taken; only the ref structs are advanced.
                NativeCarDynamics.SimulateForDataGeneration(ref nativeCarDynamics, ref nativeDynamics, ref nativeDynamicsInfos, 0.0f, 0.0f, 0.0f, steeringPosition, timeStep);
            }
        }

        #endregion

        #region Velocity

        /// <summary>
        /// The Conditional attribute removes every call to Log from compiled code unless
        /// DEBUG_DYNAMICS_VERBOSE is defined.
        /// </summary>
        [Conditional("DEBUG_DYNAMICS_VERBOSE")]
        static void Log(string txt) => IDrasarioLogger.Log<VehicleRuntimeTags.NativeDataGenerationUtils>(txt, null);

        /// <summary>
        /// Samples velocity in km/h, distance and power keyframes on each recorded step. A snapshot
        /// is taken on the first step where velocity reaches each entry of
        /// intermediateSnapshotVelocities. Only the next unmet entry is ever tested, so the entries
        /// are expected in ascending order.
        /// </summary>
        public static void ComputeVelocitySnapshots(NativeCarDynamics nativeCarDynamics, NativeVehicleDynamics nativeDynamics, NativeVehicleDynamicsInfos nativeDynamicsInfos, float steeringPosition, bool startWithBurn, GearBoxRatio initialRatioId, float timeStep
            , float minSimulationDuration, float maxSimulationDuration, float maxSimulationDurationSinceMaxVelocity
            , NativeArray<float> intermediateSnapshotVelocities
            , NativeArray<NativeCarDynamicsSnapshot> snapshots, NativeArray<NativeCarDynamicsSnapshot> detailedSnapshots
            , NativeArray<Keyframe> accelerationVelocityKeyframes, NativeArray<Keyframe> accelerationDistanceKeyframes, NativeArray<Keyframe> accelerationPowerKeyframes
            , bool computeMaxVelocity = true)
        {
            // start from 0 - line up with point car
            nativeCarDynamics.InitializeForDataGeneration(ref nativeDynamics, initialRatioId);

            int velocitySnapshotIndex = 0;
            float maxVelocity = float.MinValue;
            float currentVelocityDurationSinceMaxVelocity = 0.0f;

            float computationStartTime = nativeDynamics.ElapsedTime;
            float currentDuration = 0.0f;

            int detailedSnapshotIndex = 0;
            int velocityAccelerationKeyframeIndex = 0;
            int distanceAccelerationKeyframeIndex = 0;
            int powerAccelerationKeyframeIndex = 0;
            // With startWithBurn the run begins in a phase where the second input is 1.0 and
            // nothing is recorded. The flag only ever goes from true to false, on the first step
            // the engine reports IsAboveRedLine.
            bool hasBeenOpened = startWithBurn;
            // Before minSimulationDuration the loop keeps going. After it, the loop continues
            // until the peak velocity has gone unchanged for
            // maxSimulationDurationSinceMaxVelocity. It always stops at maxSimulationDuration.
            // currentDuration stays 0 during the burn phase, so none of these limits advance until
            // recording starts.
            while (((currentDuration < minSimulationDuration) || (currentDuration >= minSimulationDuration && currentVelocityDurationSinceMaxVelocity < maxSimulationDurationSinceMaxVelocity)) && currentDuration < maxSimulationDuration)
            {
                if (startWithBurn && nativeCarDynamics.NativeEngine.IsAboveRedLine)
                {
                    hasBeenOpened = false;
                }

                if (hasBeenOpened)
                {
                    computationStartTime = nativeDynamics.ElapsedTime; // don't count the closed throttle time before opening
                }

                NativeCarDynamics.SimulateForDataGeneration(ref nativeCarDynamics, ref nativeDynamics, ref nativeDynamicsInfos, 0.0f, hasBeenOpened ? 1.0f : 0.0f, 1.0f, steeringPosition, timeStep);

                // Keyframes, peak tracking and threshold snapshots are taken only after the burn
                // phase has ended.
                if (!hasBeenOpened)
                {
                    // VELOCITY
                    float velocity = math.length(nativeDynamics.Velocity);
                    float distance = nativeDynamicsInfos.Distance; // cannot be computed from nativeDynamics.Position as it's local space

                    // KEYFRAMES
                    if (velocityAccelerationKeyframeIndex < accelerationVelocityKeyframes.Length)
                    {
                        // The keyframe time is currentDuration from before this step, because
                        // currentDuration is updated further down, so the first recorded keyframe
                        // lands at time 0.
                        accelerationVelocityKeyframes[velocityAccelerationKeyframeIndex] = new Keyframe(currentDuration, velocity * Constants.MpsToKmph);
                        ++velocityAccelerationKeyframeIndex;
                    }

                    if (distanceAccelerationKeyframeIndex < accelerationDistanceKeyframes.Length)
                    {
                        accelerationDistanceKeyframes[distanceAccelerationKeyframeIndex] = new Keyframe(currentDuration, distance);
                        ++distanceAccelerationKeyframeIndex;
                    }

                    if (powerAccelerationKeyframeIndex < accelerationPowerKeyframes.Length)
                    {
                        accelerationPowerKeyframes[powerAccelerationKeyframeIndex] = new Keyframe(currentDuration, nativeCarDynamics.NativeEngine.GetPowerInHp());
                        ++powerAccelerationKeyframeIndex;
                    }

                    // Each new peak restarts the plateau timer. With timeStep 0.01 and
                    // maxSimulationDurationSinceMaxVelocity 2, about 200 steps without a new peak
                    // end the run once it is past the minimum.
                    if (velocity > maxVelocity)
                    {
                        maxVelocity = velocity;
                        currentVelocityDurationSinceMaxVelocity = 0.0f; // reset timer
                    }

                    // This tests absolute ElapsedTime, not currentDuration, so after a burn phase
                    // the plateau timer can start counting before currentDuration reaches
                    // minSimulationDuration.
                    if (nativeDynamics.ElapsedTime >= minSimulationDuration) // ensure we computing during at least minimum duration
                    {
                        currentVelocityDurationSinceMaxVelocity += timeStep;
                    }
                    else
                    {
                        currentVelocityDurationSinceMaxVelocity = 0.0f;
                    }

                    // At most one threshold snapshot is taken per step, even if velocity jumps
                    // past several entries within that step.
                    if (intermediateSnapshotVelocities.Length > 0 && velocitySnapshotIndex < intermediateSnapshotVelocities.Length && velocity >= intermediateSnapshotVelocities[velocitySnapshotIndex])
                    {
                        // The copy has its ElapsedTime rebased to computationStartTime so the
                        // snapshot time excludes the burn phase, while the live state keeps its
                        // absolute time.
                        NativeVehicleDynamics tempNativeDynamics = nativeDynamics;
                        tempNativeDynamics.ElapsedTime -= computationStartTime;
                        snapshots[velocitySnapshotIndex] = new NativeCarDynamicsSnapshot(nativeCarDynamics, tempNativeDynamics, nativeDynamicsInfos);
                        ++velocitySnapshotIndex;
                    }

                    currentDuration = nativeDynamics.ElapsedTime - computationStartTime;

                    // With computeMaxVelocity false the run ends as soon as every threshold has
                    // been passed; an empty intermediateSnapshotVelocities makes this true on the
                    // first recorded step. One last detailed snapshot is written first, and the
                    // last slot of snapshots is left untouched.
                    if (velocitySnapshotIndex >= intermediateSnapshotVelocities.Length && !computeMaxVelocity) // no need to go to the practical max velocity
                    {
                        if (detailedSnapshotIndex < detailedSnapshots.Length)
                        {
                            detailedSnapshots[detailedSnapshotIndex] = new NativeCarDynamicsSnapshot(nativeCarDynamics, nativeDynamics, nativeDynamicsInfos);
                        }

                        ++detailedSnapshotIndex;

                        return;
                    }
                }

                if (computeMaxVelocity)
                {
                    // This slot is overwritten on every step, burn phase included, so after the
                    // loop it holds the final simulated state; threshold snapshots fill the array
                    // from slot 0 upward.
                    snapshots[snapshots.Length - 1] = new NativeCarDynamicsSnapshot(nativeCarDynamics, nativeDynamics, nativeDynamicsInfos);
                }

                // One detailed snapshot is written per step with absolute ElapsedTime. The index
                // keeps counting past the array length, so later steps are simply not stored.
                if (detailedSnapshotIndex < detailedSnapshots.Length)
                {
                    detailedSnapshots[detailedSnapshotIndex] = new NativeCarDynamicsSnapshot(nativeCarDynamics, nativeDynamics, nativeDynamicsInfos);
                }
                ++detailedSnapshotIndex;
            }
        }

        /// <summary>
        /// Brakes from the given state until velocity falls to minWantedVelocity once
        /// minSimulationDuration has passed, capped at maxSimulationDuration. Each entry of
        /// intermediateSnapshotVelocities is captured on the first step velocity is at or below it,
        /// so entries are expected in descending order.
        /// </summary>
        public static void ComputeBrakingSnapshots(NativeCarDynamics nativeCarDynamics, NativeVehicleDynamics nativeDynamics, NativeVehicleDynamicsInfos nativeDynamicsInfos, float steeringPosition, float timeStep
            , float minSimulationDuration, float maxSimulationDuration
            , NativeArray<float> intermediateSnapshotVelocities
            , NativeArray<NativeCarDynamicsSnapshot> snapshots, NativeArray<NativeCarDynamicsSnapshot> detailedSnapshots
            , NativeArray<Keyframe> brakingVelocityKeyframes, NativeArray<Keyframe> brakingDistanceKeyframes)
        {
            float velocity = math.length(nativeDynamics.Velocity);
            // Distance keyframes are stored relative to this value, so the braking distance starts
            // at 0 whatever the car has travelled before.
            float startDistance = nativeDynamicsInfos.Distance;

            int detailedSnapshotIndex = 0;
            int snapshotIndex = 0;
            const float minWantedVelocity = 1.0f; // m/s

            int brakingVelocityKeyframeIndex = 0;
            int brakingDistanceKeyframeIndex = 0;

            // start from 0 - line up with point car
            nativeDynamics.ResetElapsedTime();
            // currentTime is read before each step and refreshed after it, so each keyframe's time
            // trails the state it records by one timeStep.
            float currentTime = nativeDynamics.ElapsedTime;
            // With minSimulationDuration 1, velocity of 0.5 m/s at time 0.4 still runs on to time
            // 1. Velocity of 20 m/s at time 1 keeps running until it drops to 1 m/s or
            // maxSimulationDuration is reached.
            while ((currentTime < minSimulationDuration || velocity > minWantedVelocity) && currentTime < maxSimulationDuration)
            {
                NativeCarDynamics.SimulateForDataGeneration(ref nativeCarDynamics, ref nativeDynamics, ref nativeDynamicsInfos, 1.0f, 0.0f, 0.0f, steeringPosition, timeStep);

                // VELOCITY
                velocity = math.length(nativeDynamics.Velocity);
                float distance = nativeDynamicsInfos.Distance;

                // KEYFRAMES
                if (brakingVelocityKeyframeIndex < brakingVelocityKeyframes.Length)
                {
                    brakingVelocityKeyframes[brakingVelocityKeyframeIndex] = new Keyframe(currentTime, velocity * Constants.MpsToKmph);
                    ++brakingVelocityKeyframeIndex;
                }

                if (brakingDistanceKeyframeIndex < brakingDistanceKeyframes.Length)
                {
                    brakingDistanceKeyframes[brakingDistanceKeyframeIndex] = new Keyframe(currentTime, distance - startDistance);
                    ++brakingDistanceKeyframeIndex;
                }

                // SNAPSHOTS
                if (intermediateSnapshotVelocities.Length > 0 && snapshotIndex < intermediateSnapshotVelocities.Length && velocity <= intermediateSnapshotVelocities[snapshotIndex])
                {
                    snapshots[snapshotIndex] = new NativeCarDynamicsSnapshot(nativeCarDynamics, nativeDynamics, nativeDynamicsInfos);
                    ++snapshotIndex;
                }

                currentTime = nativeDynamics.ElapsedTime; // ensure comparison is using C# float instead of Burst float precision/approximation
                if (detailedSnapshotIndex < detailedSnapshots.Length)
                {
                    detailedSnapshots[detailedSnapshotIndex] = new NativeCarDynamicsSnapshot(nativeCarDynamics, nativeDynamics, nativeDynamicsInfos);
                }
                ++detailedSnapshotIndex;
            }

            // Written after the loop whatever number of threshold snapshots was taken, so the last
            // slot ends with the final braking state. If the loop body never ran, it holds the
            // starting state.
            snapshots[snapshots.Length - 1] = new NativeCarDynamicsSnapshot(nativeCarDynamics, nativeDynamics, nativeDynamicsInfos);
        }
        #endregion
    }
}
