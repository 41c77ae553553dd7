/*
 * Serializable settings for a multi-aim constraint: the names of the objects to constrain, each
 * with a weight the inspector keeps in [0, 1], the aim and up axes, which axes are constrained,
 * and an angle range in degrees.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Animations.Rigging;

namespace Drasario.GCU3.Pilot
{
    [Serializable]
    public sealed class IKMultiAimRigData
    {
        public List<WeightedName> RigConstrainedObjectNames => _rigConstrainedObjectNames;

        public MultiAimConstraintData.Axis AimAxis => _aimAxis;
        public MultiAimConstraintData.Axis UpAxis => _upAxis;

        public bool ConstrainedXAxis => _constrainedXAxis;
        public bool ConstrainedYAxis => _constrainedYAxis;
        public bool ConstrainedZAxis => _constrainedZAxis;

        /// <summary>
        /// The min and max limits form a Vector2 that converts implicitly to Vector3 with z set to
        /// 0, so with the defaults the result is (-60, 60, 0).
        /// </summary>
        public Vector3 ConstraintLimits => new Vector2(_constraintMinLimit, _constraintMaxLimit);

        [SerializeField]
        private MultiAimConstraintData.Axis _aimAxis = MultiAimConstraintData.Axis.Z;

        [Serializable]
        public struct WeightedName
        {
            public string Name;

            [Range(0.0f, 1.0f)]
            public float Weight;
        }

        /// <summary>
        /// Null until assigned through serialization.
        /// </summary>
        [SerializeField]
        private List<WeightedName> _rigConstrainedObjectNames = null;

        [SerializeField]
        private MultiAimConstraintData.Axis _upAxis = MultiAimConstraintData.Axis.Y;

        [SerializeField]
        private bool _constrainedXAxis = true;

        [SerializeField]
        private bool _constrainedYAxis = true;

        [SerializeField]
        private bool _constrainedZAxis = true;

        [SerializeField]
        [Range(-180.0f, +180.0f)]
        private float _constraintMinLimit = -60;

        [SerializeField]
        [Range(-180.0f, +180.0f)]
        private float _constraintMaxLimit = +60;
    }
}
