/*
 * Holds one immutable record of the car braking as hard as possible at a given steering amount:
 * the interval's duration, its local-frame acceleration, its forward speed at the start and at the
 * end, and the distance covered. Values come from explicit arguments, from a LinearMotionMeasure,
 * or from Lerp between two measures. ConvertIntoLegacy writes all six fields back, so
 * steeringPosition survives a round trip through the legacy type.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using Unity.Mathematics;

namespace Drasario.Vehicle.DOTS
{
    /// <summary>
    /// Measurement of the car braking as hard as possible at one steering amount, taken between two
    /// snapshots.
    /// </summary>
    public readonly struct NativeMaxBrakingMeasure
    {
        /// <summary>
        /// The steering amount the braking run was taken at. Lerp blends it like every other field.
        /// </summary>
        public readonly float steeringPosition;
        public readonly float elapsedTime;
        public readonly float3 localAcceleration;
        public readonly float initialLongitudinalVelocity;
        public readonly float longitudinalVelocity;
        public readonly float distance;

        /// <summary>
        /// As in the engine measure, local z is the longitudinal axis.
        /// </summary>
        public float LongitudinalAcceleration
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => localAcceleration.z;
        }

        /// <summary>
        /// Every argument except localAcceleration is a float, so swapped positional arguments
        /// still compile. Lerp relies on exactly this order.
        /// </summary>
        public NativeMaxBrakingMeasure(float steeringPosition,
            float elapsedTime,
            float3 localAcceleration,
            float initialLongitudinalVelocity,
            float longitudinalVelocity,
            float distance)
        {
            this.steeringPosition = steeringPosition;
            this.elapsedTime = elapsedTime; 
            this.localAcceleration = localAcceleration;
            this.initialLongitudinalVelocity = initialLongitudinalVelocity;
            this.longitudinalVelocity = longitudinalVelocity;
            this.distance = distance;
        }

        /// <summary>
        /// Reads from the older format; SteeringPosition is carried over as well.
        /// </summary>
        public NativeMaxBrakingMeasure (LinearMotionMeasure motionMeasure)
        {
            this.steeringPosition = motionMeasure.SteeringPosition;
            this.elapsedTime = motionMeasure.ElapsedTime;
            this.localAcceleration = motionMeasure.LocalAcceleration;
            this.initialLongitudinalVelocity = motionMeasure.InitialLongitudinalVelocity;
            this.longitudinalVelocity = motionMeasure.LongitudinalVelocity;
            this.distance = motionMeasure.Distance;
        }

        /// <summary>
        /// Steering is blended too, so a blended measure reports the steering between its two
        /// samples.
        /// </summary>
        public static NativeMaxBrakingMeasure Lerp(NativeMaxBrakingMeasure from,
            NativeMaxBrakingMeasure to,
            float t)
        {
            // Example: steering 0.2 and 0.6 at t 0.5 give 0.4. Speeds and distance are blended the
            // same way rather than recomputed from the blended acceleration.
            return new NativeMaxBrakingMeasure(
                math.lerp(from.steeringPosition, to.steeringPosition, t),
                math.lerp(from.elapsedTime, to.elapsedTime, t),
                math.lerp(from.localAcceleration, to.localAcceleration, t),
                math.lerp(from.initialLongitudinalVelocity, to.initialLongitudinalVelocity, t),
                math.lerp(from.longitudinalVelocity, to.longitudinalVelocity, t),
                math.lerp(from.distance, to.distance, t)
                );
        }

        /// <summary>
        /// Writes every field, steering included, into the older format.
        /// </summary>
        public LinearMotionMeasure ConvertIntoLegacy ()
        {
            LinearMotionMeasure motionMeasure = new LinearMotionMeasure
            {
                SteeringPosition = steeringPosition,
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
