/*
 * Holds a managed snapshot of one joint constraint: a validity flag, an anchor, a direction vector
 * and a velocity, plus bounciness, offsets and impulse figures. FillFromNative and ApplyNative
 * copy all ten values to and from a NativeJointConstraint, Set and Clone copy between managed
 * instances, and Lerp blends two snapshots. ContactPatchMotion holds one of these and forwards its
 * own Set, FillFromNative, ApplyNative and Lerp calls to it.
 */
using UnityEngine;
using UnityEngine.Serialization;

using Drasario.Serialization;
using Drasario.Vehicle.DOTS;

namespace Drasario.Vehicle
{
    public class JointConstraintMotion : ISerializable
    {
        /// <summary>
        /// Unlike the other fields, this flag is never blended; Lerp takes it from one snapshot
        /// only.
        /// </summary>
        private bool _isValid;
        private Vector3 _anchor = Vector3.zero;
        private float _bouncinessCoefficient;
        private Vector3 _vector = Vector3.zero;
        private float _distanceOffset;
        private float _velocityOffset;
        private float _maxImpulse;
        private float _impulseNorm;
        private float _impulseErrorNorm;
        private Vector3 _velocity = Vector3.zero;

        /// <summary>
        /// Getters only, with the anchor exposed as FirstAnchor; within this class, the fields
        /// change only through Set, FillFromNative, Lerp and Serialize.
        /// </summary>
        internal bool IsValid => _isValid;
        internal Vector3 FirstAnchor => _anchor;
        internal float BouncinessCoefficient => _bouncinessCoefficient;
        internal Vector3 Vector => _vector;
        internal float DistanceOffset => _distanceOffset;
        internal float VelocityOffset => _velocityOffset;
        internal float MaxImpulse => _maxImpulse;
        internal float ImpulseNorm => _impulseNorm;
        internal float ImpulseErrorNorm => _impulseErrorNorm;
        internal Vector3 Velocity => _velocity;

        /// <summary>
        /// Returns a new instance filled through Set; every field is a bool, float or Vector3, so
        /// nothing is shared with the original.
        /// </summary>
        internal JointConstraintMotion Clone()
        {
            var clone = new JointConstraintMotion();
            clone.Set(this);
            return clone;
        }

        internal void Set(JointConstraintMotion source)
        {
            _isValid = source._isValid;
            _anchor = source._anchor;
            _bouncinessCoefficient = source._bouncinessCoefficient;
            _vector = source._vector;
            _distanceOffset = source._distanceOffset;
            _velocityOffset = source._velocityOffset;
            _maxImpulse = source._maxImpulse;
            _impulseNorm = source._impulseNorm;
            _impulseErrorNorm = source._impulseErrorNorm;
            _velocity = source._velocity;
        }

        /// <summary>
        /// Each field is passed by ref with a key string; the serializer receives the key text,
        /// which need not match the field name, as with FirstAnchor for _anchor.
        /// </summary>
        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            serializer.Serialize(ref _isValid,"IsValid");
            serializer.Serialize(ref _anchor,"FirstAnchor");
            serializer.Serialize(ref _bouncinessCoefficient,"BouncinessCoefficient");
            serializer.Serialize(ref _vector,"Vector");
            serializer.Serialize(ref _distanceOffset,"SistanceOffset");
            serializer.Serialize(ref _velocityOffset,"VelocityOffset");
            serializer.Serialize(ref _maxImpulse,"MaxImpulse");
            serializer.Serialize(ref _impulseNorm,"ImpulseNorm");
            serializer.Serialize(ref _impulseErrorNorm,"ImpulseErrorNorm");
            serializer.Serialize(ref _velocity,"Velocity");
        }

        internal void FillFromNative(NativeJointConstraint nativeJointConstraint)
        {
            _isValid = nativeJointConstraint.Valid;
            _anchor = nativeJointConstraint.Anchor;
            _bouncinessCoefficient = nativeJointConstraint.BouncinessCoefficient;
            _vector = nativeJointConstraint.Vector;
            _distanceOffset = nativeJointConstraint.DistanceOffset;
            _velocityOffset = nativeJointConstraint.VelocityOffset;
            _maxImpulse = nativeJointConstraint.MaxImpulse;
            _impulseNorm = nativeJointConstraint.ImpulseNorm;
            _impulseErrorNorm = nativeJointConstraint.ImpulseErrorNorm;
            _velocity = nativeJointConstraint.Velocity;
        }

        /// <summary>
        /// Writes all ten values through ref into the caller's native constraint;
        /// ContactPatchMotion.ApplyNative relies on this before assigning the constraint back onto
        /// the patch.
        /// </summary>
        internal void ApplyNative(ref NativeJointConstraint nativeJointConstraint)
        {
            nativeJointConstraint.Valid = _isValid;
            nativeJointConstraint.Anchor = _anchor;
            nativeJointConstraint.BouncinessCoefficient = _bouncinessCoefficient;
            nativeJointConstraint.Vector = _vector;
            nativeJointConstraint.DistanceOffset = _distanceOffset;
            nativeJointConstraint.VelocityOffset = _velocityOffset;
            nativeJointConstraint.MaxImpulse = _maxImpulse;
            nativeJointConstraint.ImpulseNorm = _impulseNorm;
            nativeJointConstraint.ImpulseErrorNorm = _impulseErrorNorm;
            nativeJointConstraint.Velocity = _velocity;
        }

        /// <summary>
        /// The validity flag switches only when ratio reaches 1: at 0.99 it is still previous, and
        /// at 1 it becomes next. The other fields use Mathf.Lerp and Vector3.Lerp, which clamp
        /// ratio to 0..1, so an impulse norm of 10 before and 20 after gives 15 at 0.5 and 20 at
        /// 1.5.
        /// </summary>
        internal void Lerp(JointConstraintMotion previousMotion, JointConstraintMotion nextMotion, float ratio)
        {
            _isValid = ratio < 1 ? previousMotion._isValid : nextMotion._isValid;
            _anchor = Vector3.Lerp(previousMotion._anchor, nextMotion._anchor, ratio);
            _bouncinessCoefficient = Mathf.Lerp(previousMotion._bouncinessCoefficient, nextMotion._bouncinessCoefficient, ratio);
            _vector = Vector3.Lerp(previousMotion._vector, nextMotion._vector, ratio);
            _distanceOffset = Mathf.Lerp(previousMotion._distanceOffset, nextMotion._distanceOffset, ratio);
            _velocityOffset = Mathf.Lerp(previousMotion._velocityOffset, nextMotion._velocityOffset, ratio);
            _maxImpulse = Mathf.Lerp(previousMotion._maxImpulse, nextMotion._maxImpulse, ratio);
            _impulseNorm = Mathf.Lerp(previousMotion._impulseNorm, nextMotion._impulseNorm, ratio);
            _impulseErrorNorm = Mathf.Lerp(previousMotion._impulseErrorNorm, nextMotion._impulseErrorNorm, ratio);
            _velocity = Vector3.Lerp(previousMotion._velocity, nextMotion._velocity, ratio);
        }
    }
}
