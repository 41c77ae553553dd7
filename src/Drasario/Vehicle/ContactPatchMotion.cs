/*
 * Stores a managed snapshot of contact patch motion: seven scalars covering velocities, slip
 * values and a torque ratio, plus one nested JointConstraintMotion that this object holds. Set,
 * Serialize, FillFromNative, ApplyNative and Lerp each handle the scalars first and then pass the
 * same call on to the nested constraint, so the two always move together. Data comes from a
 * NativeContactPatch through FillFromNative, can be serialized or blended between two snapshots,
 * and goes back to a native patch through ApplyNative.
 */
using UnityEngine;

using Drasario.Serialization;
using Drasario.Vehicle.DOTS;

namespace Drasario.Vehicle
{
    internal class ContactPatchMotion : ISerializable
    {
        private float _lateralVelocity;
        private float _longitudinalVelocity;
        private float _slipAngle;
        private float _angularVelocity;
        private float _contactLongitudinalVelocity;
        private float _slipRatio;
        private float _resistantTorqueRatio;
        /// <summary>
        /// Set, FillFromNative and Lerp change this object's contents in place instead of assigning
        /// a new one, so a reference taken through the JointConstraintMotion property keeps seeing
        /// current values; Serialize passes it by ref, so the serializer may replace it there.
        /// </summary>
        private JointConstraintMotion _jointConstraintMotion = new JointConstraintMotion();

        /// <summary>
        /// The getters only read; within this class, the fields change only through Set,
        /// FillFromNative, Lerp and Serialize.
        /// </summary>
        internal float LateralVelocity => _lateralVelocity;
        internal float LongitudinalVelocity => _longitudinalVelocity;
        internal float SlipAngle => _slipAngle;
        internal float AngularVelocity => _angularVelocity;
        internal float ContactLongitudinalVelocity => _contactLongitudinalVelocity;
        internal float SlipRatio => _slipRatio;
        internal float ResistantTorqueRatio => _resistantTorqueRatio;
        internal JointConstraintMotion JointConstraintMotion => _jointConstraintMotion;

        /// <summary>
        /// Copies every scalar, then copies the nested constraint's contents through its own Set,
        /// so the two patches keep separate constraint instances rather than sharing one.
        /// </summary>
        internal void Set(ContactPatchMotion contactPatchMotion)
        {
            _lateralVelocity = contactPatchMotion._lateralVelocity;
            _longitudinalVelocity = contactPatchMotion._longitudinalVelocity;
            _slipAngle = contactPatchMotion._slipAngle;
            _angularVelocity = contactPatchMotion._angularVelocity;
            _contactLongitudinalVelocity = contactPatchMotion._contactLongitudinalVelocity;
            _slipRatio = contactPatchMotion._slipRatio;
            _resistantTorqueRatio = contactPatchMotion._resistantTorqueRatio;
            
            _jointConstraintMotion.Set(contactPatchMotion._jointConstraintMotion);
        }

        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            serializer.Serialize(ref _lateralVelocity, "lateralVelocity");
            serializer.Serialize(ref _longitudinalVelocity, "longitudinalVelocity");
            serializer.Serialize(ref _slipAngle, "slipAngle");
            serializer.Serialize(ref _angularVelocity, "angularVelocity");
            serializer.Serialize(ref _contactLongitudinalVelocity, "contactLongitudinalVelocity");
            serializer.Serialize(ref _slipRatio, "slipRatio");
            serializer.Serialize(ref _resistantTorqueRatio, "resistantTorqueRatio");
            // The nested constraint goes through SerializeObject instead of Serialize and is
            // passed by ref, so the serializer acts on the whole object.
            serializer.SerializeObject(ref _jointConstraintMotion, "JointConstraintMotion");
        }

        internal void ApplyNative(ref NativeContactPatch nativeContactPatch)
        {
            nativeContactPatch.LateralVelocity = _lateralVelocity;
            nativeContactPatch.LongitudinalVelocity = _longitudinalVelocity;
            nativeContactPatch.SlipAngle = _slipAngle;
            nativeContactPatch.AngularVelocity = _angularVelocity;
            nativeContactPatch.ContactLongitudinalVelocity = _contactLongitudinalVelocity;
            nativeContactPatch.SlipRatio = _slipRatio;
            nativeContactPatch.ResistantTorqueRatio = _resistantTorqueRatio;

            // The native constraint is read into a local, changed through ref, then assigned back;
            // the final assignment is what puts the changed constraint on nativeContactPatch.
            NativeJointConstraint nativeJointConstraint = nativeContactPatch.NativeJointConstraint;
            _jointConstraintMotion.ApplyNative(ref nativeJointConstraint);
            nativeContactPatch.NativeJointConstraint = nativeJointConstraint;
        }

        /// <summary>
        /// Reads the native patch's scalars, then lets the nested constraint read its own native
        /// part, the reverse of ApplyNative.
        /// </summary>
        internal void FillFromNative(NativeContactPatch nativeContactPatch)
        {
            _lateralVelocity = nativeContactPatch.LateralVelocity;
            _longitudinalVelocity = nativeContactPatch.LongitudinalVelocity;
            _slipAngle = nativeContactPatch.SlipAngle;
            _angularVelocity = nativeContactPatch.AngularVelocity;
            _contactLongitudinalVelocity = nativeContactPatch.ContactLongitudinalVelocity;
            _slipRatio = nativeContactPatch.SlipRatio;
            _resistantTorqueRatio = nativeContactPatch.ResistantTorqueRatio;
            
            _jointConstraintMotion.FillFromNative(nativeContactPatch.NativeJointConstraint);
        }

        /// <summary>
        /// Blends every scalar with Mathf.Lerp, which clamps coefficient to 0..1, so a slip ratio
        /// of 0.1 before and 0.3 after gives 0.2 at 0.5. The nested constraint is blended with the
        /// same coefficient, but its validity flag follows its own stepwise rule instead of a
        /// blend.
        /// </summary>
        internal void Lerp(ContactPatchMotion previousMotion, ContactPatchMotion nextMotion, float coefficient)
        {
            _lateralVelocity = Mathf.Lerp(previousMotion._lateralVelocity, nextMotion._lateralVelocity, coefficient);
            _longitudinalVelocity = Mathf.Lerp(previousMotion._longitudinalVelocity, nextMotion._longitudinalVelocity, coefficient);
            _slipAngle = Mathf.Lerp(previousMotion._slipAngle, nextMotion._slipAngle, coefficient);
            _angularVelocity = Mathf.Lerp(previousMotion._angularVelocity, nextMotion._angularVelocity, coefficient);
            _contactLongitudinalVelocity = Mathf.Lerp(previousMotion._contactLongitudinalVelocity, nextMotion._contactLongitudinalVelocity, coefficient);
            _slipRatio = Mathf.Lerp(previousMotion._slipRatio, nextMotion._slipRatio, coefficient);
            _resistantTorqueRatio = Mathf.Lerp(previousMotion._resistantTorqueRatio, nextMotion._resistantTorqueRatio, coefficient);
            _jointConstraintMotion.Lerp(previousMotion._jointConstraintMotion, nextMotion._jointConstraintMotion, coefficient);
        }
    }
}
