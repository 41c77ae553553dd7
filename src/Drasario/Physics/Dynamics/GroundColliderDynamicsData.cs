/*
 * Serializable ground-collision settings with read-only accessors: a minimal height to keep above
 * the ground and a cap on the rotation speed used for orientation correction. The defaults are 0
 * and 360 degrees per second.
 */
using Drasario.Serialization;
using System;

namespace Drasario.Physics.Dynamics {

    [Serializable]
    public class GroundColliderDynamicsData
    {
        [DtdSerializeField] private float _minimalHeightToGround;
        public float MinimalHeightToGround => _minimalHeightToGround; 

        /// <summary>
        /// NativeGroundColliderDynamics multiplies this value by Constants.DegToRad, so the cap is
        /// applied in radians per second.
        /// </summary>
        [DtdSerializeField] private float _maxCorrectionRotationSpeedInDegPerSecond = 360.0f;
        public float MaxCorrectionRotationSpeedInDegPerSecond => _maxCorrectionRotationSpeedInDegPerSecond;

        public GroundColliderDynamicsData()
        {

        }

        public GroundColliderDynamicsData(float minimalHeightToGround, float maxCorrectionRotationSpeedInDegPerSecond)
        {
            _minimalHeightToGround = minimalHeightToGround;
            _maxCorrectionRotationSpeedInDegPerSecond = maxCorrectionRotationSpeedInDegPerSecond;
        }
    }
}
