/*
 * Tracks how a body's motion changes from one update to the next. Init seeds the previous
 * velocities from the body's current ones, then each Update derives linear and angular
 * acceleration by finite differences. Those accelerations are smoothed, and their local-space
 * extremes and the distance covered are recorded. The previous velocities are stored at the end of
 * every Update, so each difference spans exactly one step.
 */
using Unity.Mathematics;

namespace Drasario.Physics.Dynamics
{
    public struct NativeDynamicsInfos
    {
        /// <summary>
        /// Blend weight for the exponential smoothing: each step moves the smoothed value 10% of
        /// the way toward the raw value.
        /// </summary>
        private const float _smoothRatio = 0.1f;

        public float3 PreviousVelocity;
        public float3 PreviousAngularVelocity;

        public float3 LinearAcceleration;
        public float3 LinearAccelerationSmoothed;
        public float3 AngularAcceleration;
        public float3 AngularAccelerationSmoothed;

        public float MaxLateralAcceleration;
        public float MinLongitudinalAcceleration;
        public float MaxLongitudinalAcceleration;
        public float DistanceTraveled;

        public bool IsInTheAir;

        /// <summary>
        /// The previous velocities are seeded with the current ones so that the first Update
        /// measures a zero velocity change rather than a jump from zero.
        /// </summary>
        public void Init(in NativeDynamics nativeDynamics)
        {
            PreviousVelocity = nativeDynamics.Velocity;
            PreviousAngularVelocity = nativeDynamics.AngularVelocity;

            LinearAcceleration = float3.zero;
            LinearAccelerationSmoothed = float3.zero;
            AngularAcceleration = float3.zero;
            AngularAccelerationSmoothed = float3.zero;

            MaxLateralAcceleration = 0.0f;
            MinLongitudinalAcceleration = 0.0f;
            MaxLongitudinalAcceleration = 0.0f;

            DistanceTraveled = 0.0f;

            IsInTheAir = false;
        }

        internal void Update(float deltaTime, in NativeDynamics nativeDynamics)
        {
            // When this check fails, the accelerations, extremes and distance keep their old
            // values, but the previous velocities below are still refreshed.
            if (NativeDynamicsHelper.CanUpdateDifferentialCalculations(in nativeDynamics))
            {
                float3 linearVelocityDifference = nativeDynamics.Velocity - PreviousVelocity;
                float3 angularVelocityDifference = nativeDynamics.AngularVelocity - PreviousAngularVelocity;


                LinearAcceleration = linearVelocityDifference / deltaTime;
                // Example: smoothed 0 and raw 10 give 1 after one step, then 1.9 after the next.
                LinearAccelerationSmoothed = math.lerp(LinearAccelerationSmoothed, LinearAcceleration, _smoothRatio);

                AngularAcceleration = angularVelocityDifference / deltaTime;
                AngularAccelerationSmoothed = math.lerp(AngularAccelerationSmoothed, AngularAcceleration, _smoothRatio);

                // The raw acceleration is taken into local axes: x is treated as lateral and z as
                // longitudinal.
                float3 localLinearAccelerationSmoothed = nativeDynamics.GetLocalVector(LinearAcceleration);
                // These are running extremes kept since Init, which starts them at 0, so the
                // minimum never rises above 0 and the maximum never drops below 0.
                MaxLateralAcceleration = math.max(math.abs(localLinearAccelerationSmoothed.x), MaxLateralAcceleration);
                MinLongitudinalAcceleration = math.min(localLinearAccelerationSmoothed.z, MinLongitudinalAcceleration);
                MaxLongitudinalAcceleration = math.max(localLinearAccelerationSmoothed.z, MaxLongitudinalAcceleration);

                // Accumulates speed times step length, so direction changes still add distance.
                DistanceTraveled += math.length(nativeDynamics.Velocity) * deltaTime;
            }

            PreviousVelocity = nativeDynamics.Velocity;
            PreviousAngularVelocity = nativeDynamics.AngularVelocity;
        }
    }
}
