/*
 * Derives per-vehicle motion statistics that persist between steps. Init records the starting
 * velocities. Each Update differentiates velocity against the previous step to get linear and
 * angular acceleration and smooths both exponentially. It also tracks peak local lateral and
 * longitudinal acceleration and accumulates distance travelled. Init should run before the first
 * Update; otherwise the first acceleration is measured against a zero previous velocity.
 */
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;

namespace Drasario.Vehicle.DOTS
{
    /// <summary>
    /// Simple container to store some car dynamics data to be reused.
    /// </summary>
    public struct NativeVehicleDynamicsInfos
    {
        /// <summary>
        /// Each step moves a smoothed value 10% of the way toward the new sample. With smoothed 0
        /// and a constant raw value of 10, the result is 1, then 1.9, then 2.71.
        /// </summary>
        private const float _smoothRatio = 0.1f;

        #region Acceleration
        private float3 _previousVelocity;
        private float3 _previousAngularVelocity;

        private float3 _linearAcceleration;
        public float3 LinearAcceleration => _linearAcceleration;

        private float3 _linearAccelerationSmoothed;
        public float3 LinearAccelerationSmoothed => _linearAccelerationSmoothed;

        private float3 _angularAcceleration;
        public float3 AngularAcceleration => _angularAcceleration;

        private float3 _angularAccelerationSmoothed;
        public float3 AngularAccelerationSmoothed => _angularAccelerationSmoothed;
        #endregion

        #region Lateral Acceleration
        /// <summary>
        /// The peak fields only widen in Update and can be reset through their setters.
        /// </summary>
        private float _maxLateralAcceleration;
        public float MaxLateralAcceleration
        {
            get => _maxLateralAcceleration;
            set => _maxLateralAcceleration = value;
        }

        private float _minLongitudinalAcceleration;
        public float MinLongitudinalAcceleration
        {
            get => _minLongitudinalAcceleration;
            set => _minLongitudinalAcceleration = value;
        }

        private float _maxLongitudinalAcceleration;
        public float MaxLongitudinalAcceleration
        {
            get => _maxLongitudinalAcceleration;
            set => _maxLongitudinalAcceleration = value;
        }
        #endregion

        #region Lateral Friction Impulse
        /// <summary>
        /// Not written by Update; callers set it directly.
        /// </summary>
        public float MaxLateralFrictionImpulse;
        #endregion
        
        #region Lateral Slipping longitudinal
        /// <summary>
        /// Also left to callers; Update never touches it.
        /// </summary>
        public float AverageLateralSlippingCoef;
        #endregion // Lateral Slipping longitudinal
        
        #region Distance
        private float _distance;
        public float Distance
        {
            get => _distance;
            set => _distance = value;
        }
        #endregion // Distance

        internal void Init(NativeVehicleDynamics nativeDynamics)
        {
            _previousVelocity = nativeDynamics.Velocity;
            _previousAngularVelocity = nativeDynamics.AngularVelocity;
        }

        internal void Update(float deltaTime, NativeVehicleDynamics nativeDynamics)
        {
            #region Acceleration
            // The velocity change is divided by deltaTime below, so deltaTime must be non-zero.
            // For example, a change of 0.2 over 0.02 gives an acceleration of 10.
            var linearAcceleration = nativeDynamics.Velocity - _previousVelocity;
            var angularAcceleration = nativeDynamics.AngularVelocity - _previousAngularVelocity;

            _linearAcceleration = linearAcceleration / deltaTime;
            _linearAccelerationSmoothed = math.lerp(_linearAccelerationSmoothed, _linearAcceleration, _smoothRatio);
            _angularAcceleration = angularAcceleration / deltaTime;
            _angularAccelerationSmoothed = math.lerp(_angularAccelerationSmoothed, _angularAcceleration, _smoothRatio);
            // The previous velocities are stored only after both accelerations are computed from
            // the old values.
            _previousVelocity = nativeDynamics.Velocity;
            _previousAngularVelocity = nativeDynamics.AngularVelocity;
            #endregion // Acceleration

            #region Lateral Acceleration
            // The code treats local x as lateral and local z as longitudinal.
            var localLinearAcceleration = nativeDynamics.GetLocalVector(_linearAcceleration);

            // These fields start at zero. So the minimum longitudinal value stays at or below
            // zero, and both maxima stay at or above zero.
            _maxLateralAcceleration = math.max(math.abs(localLinearAcceleration.x), _maxLateralAcceleration);
            _minLongitudinalAcceleration = math.min(localLinearAcceleration.z, _minLongitudinalAcceleration);
            _maxLongitudinalAcceleration = math.max(localLinearAcceleration.z, _maxLongitudinalAcceleration);
            #endregion // Lateral Acceleration

            #region Distance
            // Distance adds speed times step. For example, a speed of 20 over a step of 0.02 adds
            // 0.4.
            _distance += math.length(nativeDynamics.Velocity) * deltaTime;
            #endregion // Distance
        }
    }
}
