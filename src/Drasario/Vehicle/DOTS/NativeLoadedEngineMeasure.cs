/*
 * Holds one immutable record of how the car accelerated under engine load over one interval: its
 * duration, its local-frame acceleration, its forward speed at the start and at the end, and the
 * distance covered. A measure comes from explicit values, from a LinearMotionMeasure, or from two
 * pairs of dynamics snapshots taken at the interval's ends. Lerp blends two measures field by
 * field, and ConvertIntoLegacy writes the five fields back into a LinearMotionMeasure. Unlike the
 * braking measure, it carries no steering position.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using Unity.Mathematics;

namespace Drasario.Vehicle.DOTS
{
    /// <summary>
    /// Measurement of the car accelerating under engine load between two instants.
    /// </summary>
    public readonly struct NativeLoadedEngineMeasure
    {
        /// <summary>
        /// The interval length. The snapshot constructor divides the velocity change by it.
        /// </summary>
        public readonly float elapsedTime;
        /// <summary>
        /// All three local axes are kept, but only z is exposed through LongitudinalAcceleration.
        /// </summary>
        public readonly float3 localAcceleration;
        /// <summary>
        /// Both speeds are stored as given and are never checked against localAcceleration times
        /// elapsedTime, so the two need not agree.
        /// </summary>
        public readonly float initialLongitudinalVelocity;
        public readonly float longitudinalVelocity;
        /// <summary>
        /// Difference of the two infos snapshots' Distance values. In the snapshot constructor, the
        /// infos pair supplies nothing else.
        /// </summary>
        public readonly float distance;

        /// <summary>
        /// Longitudinal means local z, matching the local frame used when the measure is built.
        /// </summary>
        public float LongitudinalAcceleration
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => localAcceleration.z;
        }

        public NativeLoadedEngineMeasure(float elapsedTime,
            float3 localAcceleration,
            float initialLongitudinalVelocity,
            float longitudinalVelocity,
            float distance)
        {
            this.elapsedTime = elapsedTime;
            this.localAcceleration = localAcceleration;
            this.initialLongitudinalVelocity = initialLongitudinalVelocity;
            this.longitudinalVelocity = longitudinalVelocity;
            this.distance = distance;
        }

        /// <summary>
        /// SteeringPosition is not read here and is not written by ConvertIntoLegacy, so a round
        /// trip through the legacy type does not carry it.
        /// </summary>
        public NativeLoadedEngineMeasure(LinearMotionMeasure motionMeasure)
        {
            this.elapsedTime = motionMeasure.ElapsedTime;
            this.localAcceleration = motionMeasure.LocalAcceleration;
            this.initialLongitudinalVelocity = motionMeasure.InitialLongitudinalVelocity;
            this.longitudinalVelocity = motionMeasure.LongitudinalVelocity;
            this.distance = motionMeasure.Distance;
        }

        /// <summary>
        /// Builds from raw dynamics pairs. Equal ElapsedTime gives a zero divisor with no floor.
        /// Speeds come from LongitudinalVelocity here, not from the velocity length used in
        /// NativeLinearMotionData.
        /// </summary>
        public NativeLoadedEngineMeasure(in NativeVehicleDynamics initialSnapshot,
            in NativeVehicleDynamicsInfos initialInfosSnapshot,
            in NativeVehicleDynamics finalSnapshot,
            in NativeVehicleDynamicsInfos finalInfosSnapshot)
        {
            float elapsedTime = finalSnapshot.ElapsedTime - initialSnapshot.ElapsedTime;
            // Each velocity goes into its own snapshot's local frame. Turning the car between the
            // snapshots therefore changes localAcceleration even when the world velocity stays the
            // same.
            float3 localVelocity0 = initialSnapshot.GetLocalVector(initialSnapshot.Velocity);
            float3 localVelocity1 = finalSnapshot.GetLocalVector(finalSnapshot.Velocity);
            // Example: local velocities (0,0,10) and (0,0,14) over an elapsedTime of 2 give
            // (0,0,2).
            float3 localAcceleration = (localVelocity1 - localVelocity0) / elapsedTime;
            this.elapsedTime = elapsedTime;
            this.localAcceleration = localAcceleration;
            this.initialLongitudinalVelocity = initialSnapshot.LongitudinalVelocity;
            this.longitudinalVelocity = finalSnapshot.LongitudinalVelocity;
            this.distance = finalInfosSnapshot.Distance - initialInfosSnapshot.Distance;
        }

        /// <summary>
        /// Field-wise blend with no clamping of t.
        /// </summary>
        public static NativeLoadedEngineMeasure Lerp(NativeLoadedEngineMeasure from,
            NativeLoadedEngineMeasure to,
            float t)
        {
            // Each field is blended on its own, with nothing recomputed from the others. Example:
            // elapsedTime 1 and 3 at t 0.5 give 2.
            return new NativeLoadedEngineMeasure(
                math.lerp(from.elapsedTime, to.elapsedTime, t),
                math.lerp(from.localAcceleration, to.localAcceleration, t),
                math.lerp(from.initialLongitudinalVelocity, to.initialLongitudinalVelocity, t),
                math.lerp(from.longitudinalVelocity, to.longitudinalVelocity, t),
                math.lerp(from.distance, to.distance, t)
                );
        }

        /// <summary>
        /// Writes the same five fields into the older format.
        /// </summary>
        public LinearMotionMeasure ConvertIntoLegacy()
        {
            LinearMotionMeasure motionMeasure = new LinearMotionMeasure
            {
                ElapsedTime = elapsedTime,
                LocalAcceleration = localAcceleration,
                InitialLongitudinalVelocity = initialLongitudinalVelocity,
                LongitudinalVelocity = longitudinalVelocity,
                Distance = distance,
            };

            return motionMeasure;
        }
    }
}
