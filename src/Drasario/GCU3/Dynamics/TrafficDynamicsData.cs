/*
 * Holds authored tuning values for traffic-car dynamics in editor-friendly units: km/h per second
 * and degrees. Each value lives in a private serialized field and is exposed through a read-only
 * property. BuildTrafficDynamicsDataBlob passes this object to TrafficDynamicsDataBlob.Init, which
 * reads those properties and does the unit conversion and clamping.
 */
using UnityEngine;

using Drasario.Common;
using Drasario.Serialization;

namespace Drasario.GCU3.Dynamics
{
    [global::System.Serializable]
    public class TrafficDynamicsData
    {
        /// <summary>
        /// Authored in km/h per second; Init converts it and clamps negative results to zero.
        /// </summary>
        [DtdSerializeField]
        private float _accelerationInKmphps = 24;

        /// <summary>
        /// Expected to be negative; Init keeps the converted value at or below zero, so a positive
        /// entry becomes 0.
        /// </summary>
        [DtdSerializeField]
        private float _deccelerationInKmphps = -20;

        /// <summary>
        /// Degrees per second; Init converts this to radians per second.
        /// </summary>
        [DtdSerializeField]
        private float _maxAngularVelocityInDegps = 60;

        [DtdSerializeField]
        private Vector3 _steeringLocalAnchor = Vector3.zero;

        [DtdSerializeField]
        private float _lateralStoppingTime = 1.5f;

        [DtdSerializeField]
        private float _suspensionNormalVelocityDamperCoef = 1;

        [DtdSerializeField]
        private TrafficDynamicsControlStrategy _trafficDynamicsControlStrategy;

        [DtdSerializeField]
        private float _noControlTimeSinceLastCollision = 1;

        [DtdSerializeField]
        private bool _forceDeccelerationOnCollision = true;

        /// <summary>
        /// Range only limits the value offered by the inspector slider; values assigned by
        /// serialization are not clamped in code.
        /// </summary>
        [DtdSerializeField, Range(0, 1)]
        private float _lateralVelocityReductionRatioOnCollision = 0.5f;

        [DtdSerializeField, Range(0, 1)]
        private float _steeringReductionRatioOnCollision = 0.5f;

        [DtdSerializeField]
        private float _maxWheelSteeringInDeg = 15;

        [DtdSerializeField]
        private float _steeringLerpingTime = 0.1f;

        [DtdSerializeField]
        private float _maxCorrectionAngularSpeedInDegps = 360;

        [DtdSerializeField]
        private bool _canGrazingZoneBeCrossed;

        [DtdSerializeField]
        private float _minGroundDistanceToBeInTheAir = 0.2f;

        [DtdSerializeField]
        private float _airTimeBeforeDespawn = 0.15f;

        public float AccelerationInKmphps => _accelerationInKmphps;
        public float DeccelerationInKmphps => _deccelerationInKmphps;
        public float MaxAngularVelocityInDegps => _maxAngularVelocityInDegps;
        public Vector3 SteeringLocalAnchor => _steeringLocalAnchor;
        public float LateralStoppingTime => _lateralStoppingTime;
        public float MaxWheelSteeringInDeg => _maxWheelSteeringInDeg;
        public float SteeringLerpingTime => _steeringLerpingTime;
        public float SuspensionNormalVelocityDamperCoef => _suspensionNormalVelocityDamperCoef;
        public TrafficDynamicsControlStrategy TrafficDynamicsControlStrategy => _trafficDynamicsControlStrategy;
        public float NoControlTimeSinceLastCollision => _noControlTimeSinceLastCollision;
        public bool ForceDeccelerationOnCollision => _forceDeccelerationOnCollision;
        public float LateralVelocityReductionRatioOnCollision => _lateralVelocityReductionRatioOnCollision;
        public float SteeringReductionRatioOnCollision => _steeringReductionRatioOnCollision;
        public float MaxCorrectionAngularSpeedInDegps => _maxCorrectionAngularSpeedInDegps;
        public bool CanGrazingZoneBeCrossed => _canGrazingZoneBeCrossed;
        public float MinGroundDistanceToBeInTheAir => _minGroundDistanceToBeInTheAir;
        public float AirTimeBeforeDespawn => _airTimeBeforeDespawn;

        /// <summary>
        /// All conversion work happens in the blob's Init; this method only forwards itself.
        /// </summary>
        public void BuildTrafficDynamicsDataBlob(ref TrafficDynamicsDataBlob trafficDynamicsDataBlob)
        {
            trafficDynamicsDataBlob.Init(this);
        }
    }
}
