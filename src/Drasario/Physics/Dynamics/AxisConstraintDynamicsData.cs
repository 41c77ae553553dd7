/*
 * Serializable pair of per-axis locks, one for position and one for rotation, filled by Unity
 * serialization and read through getters. HasConstraint reports whether any of the six axes is
 * locked.
 */
using System;
using UnityEngine;

namespace Drasario.Physics.Dynamics
{
    [Serializable]
    public class AxisConstraintDynamicsData
    {
        [SerializeField] private AxisConstraint _positionConstraint;
        [SerializeField] private AxisConstraint _rotationConstraint;

        public AxisConstraint PositionConstraint => _positionConstraint;
        public AxisConstraint RotationConstraint => _rotationConstraint;

        /// <summary>
        /// Returns false only when all six flags are clear.
        /// </summary>
        public bool HasConstraint()
        {
            return PositionConstraint.LockX ||
                   PositionConstraint.LockY ||
                   PositionConstraint.LockZ ||
                   RotationConstraint.LockX ||
                   RotationConstraint.LockY ||
                   RotationConstraint.LockZ;
        }
    }
}
