/*
 * Serializable settings for a dynamics body, stored in km/h and degrees per second and saved by
 * both Unity serialization and DtdSerializeField. BuildBlob converts them to m/s and radians and
 * fills a DynamicsDataBlob through its Init method. The constructor assigns the same defaults as
 * the field initialisers, except for the damping values, the kinematic flag and the rotation-speed
 * limits.
 */
using System;
using Drasario.Common;
using Drasario.Serialization;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Physics.Dynamics
{
    [Serializable]
    public class DynamicsData
    {
        /// <summary>
        /// These constants are in km/h and are turned into m/s only inside BuildBlob.
        /// </summary>
        public const float MAX_SPEED_KMPH = 200f;

        public const float MAX_SLOW_SPEED_KMPH = 7f;
        public const float MAX_VERY_SLOW_SPEED_KMPH = 3;
        public const float MAX_NOT_MOVING_SPEED_KMPH = 0.36f;
        /// <summary>
        /// The default very-slow rotation limit, in degrees per second before conversion.
        /// </summary>
        public const float MAX_VERY_SLOW_ROTATION_SPEED = 6f;


        /// <summary>
        /// When true, Init ignores _mass and _localCenterOfMass and uses an infinite-like mass with
        /// zero inverses.
        /// </summary>
        [SerializeField]
        [DtdSerializeField]
        private bool _isKinematic;

        [SerializeField]
        [DtdSerializeField]
        private float _linearDamping;

        [SerializeField]
        [DtdSerializeField]
        private float _angularDamping;

        [SerializeField]
        [DtdSerializeField]
        private float _mass = 1.0f;

        [SerializeField]
        [DtdSerializeField]
        private Vector3 _localCenterOfMass = Vector3.zero;

        [SerializeField]
        [DtdSerializeField]
        private Vector3 _inertiaTensorSize = Vector3.one;


        [SerializeField]
        [DtdSerializeField]
        private float _maxHorizontalSpeedInKmph = MAX_SPEED_KMPH;

        /// <summary>
        /// -1 passes through the conversion unchanged in sign, so the blob receives -1 times
        /// KmphToMps.
        /// </summary>
        [SerializeField]
        [DtdSerializeField]
        private float _maxVerticalSpeedInKmph = -1f;


        /// <summary>
        /// All three axes default to -1. Each axis is multiplied by DegToRad in BuildBlob.
        /// </summary>
        [SerializeField]
        [DtdSerializeField]
        private Vector3 _maxRotationSpeedInDegps = new Vector3(-1f, -1f, -1f);

        [SerializeField]
        [DtdSerializeField]
        private float _maxSlowSpeedKmph = MAX_SLOW_SPEED_KMPH;

        [SerializeField]
        [DtdSerializeField]
        private float _maxVerySlowSpeedKmph = MAX_VERY_SLOW_SPEED_KMPH;

        [SerializeField]
        [DtdSerializeField]
        private float _maxNotMovingSpeedKmph = MAX_NOT_MOVING_SPEED_KMPH;

        [SerializeField]
        [DtdSerializeField]
        private float _maxVerySlowRotationSpeed = MAX_VERY_SLOW_ROTATION_SPEED;

        [SerializeField]
        [DtdSerializeField]
        private float _velocityCarryActivationTime = .5f;

        [SerializeField]
        [DtdSerializeField]
        private float _velocityCarryDeactivationTime = .5f;


        public DynamicsData()
        {
            _localCenterOfMass = Vector3.zero;
            _inertiaTensorSize = Vector3.one;
            _maxHorizontalSpeedInKmph = MAX_SPEED_KMPH;
            _maxVerticalSpeedInKmph = -1f;
            _maxSlowSpeedKmph = MAX_SLOW_SPEED_KMPH;
            _maxVerySlowSpeedKmph = MAX_VERY_SLOW_SPEED_KMPH;
            _maxNotMovingSpeedKmph = MAX_NOT_MOVING_SPEED_KMPH;
            _maxVerySlowRotationSpeed = MAX_VERY_SLOW_ROTATION_SPEED;
            _mass = 1f;
            _velocityCarryActivationTime = .5f;
            _velocityCarryDeactivationTime = .5f;
        }

        public void BuildBlob(ref DynamicsDataBlob dynamicsDataBlob)
        {
            float maxHorizontalSpeedMps = _maxHorizontalSpeedInKmph * Constants.KmphToMps;
            float maxVerticalSpeedMps = _maxVerticalSpeedInKmph * Constants.KmphToMps;
            float maxSlowSpeedMps = _maxSlowSpeedKmph * Constants.KmphToMps;
            float maxVerySlowSpeedMps = _maxVerySlowSpeedKmph * Constants.KmphToMps;
            float maxNotMovingSpeedMps = _maxNotMovingSpeedKmph * Constants.KmphToMps;
            // math.lengthsq of a scalar is its square. The limit is first converted to radians and
            // then squared, to match the ...Square field it fills.
            float maxVerySlowRotationSpeedSquare = math.lengthsq(_maxVerySlowRotationSpeed * Constants.DegToRad);
            // Multiplying the Vector3 by a float relies on an implicit conversion of the product
            // to float3.
            float3 maxRotationSpeedInRad = _maxRotationSpeedInDegps * Constants.DegToRad;

            // _isKinematic goes in last. It selects the branch in Init that replaces mass, inverse
            // mass and inertia.
            dynamicsDataBlob.Init(_mass, _localCenterOfMass, _inertiaTensorSize, _linearDamping, _angularDamping,
                maxHorizontalSpeedMps, maxVerticalSpeedMps, maxRotationSpeedInRad,
                maxSlowSpeedMps, maxVerySlowSpeedMps, maxNotMovingSpeedMps, maxVerySlowRotationSpeedSquare,
                _velocityCarryActivationTime, _velocityCarryDeactivationTime, _isKinematic);
        }
    }
}
