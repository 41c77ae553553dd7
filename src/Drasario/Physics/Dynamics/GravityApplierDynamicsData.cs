/*
 * Serializable gravity settings with read-only accessors: whether gravity follows the ground
 * normal, and a scale factor. The parameterless constructor keeps the defaults of ground gravity
 * at scale 1.
 */
using Drasario.Serialization;
using System;

namespace Drasario.Physics.Dynamics {

    [Serializable]
    public class GravityApplierDynamicsData
    {
        public bool IsGroundGravity => _isGroundGravity;
        public float GravityScale => _gravityScale;

        [DtdSerializeField] private bool _isGroundGravity = true;
        [DtdSerializeField] private float _gravityScale = 1.0f;

        public GravityApplierDynamicsData()
        {

        }

        public GravityApplierDynamicsData(bool isGroundGravity, float gravityScale)
        {
            _isGroundGravity = isGroundGravity;
            _gravityScale = gravityScale;
        }
    }
}
