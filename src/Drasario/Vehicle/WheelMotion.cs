/*
 * Combines a wheel's suspension, material data, contact patch, friction state and contact info
 * sub-states with its local position and rotation. Every operation hands off to each sub-object
 * and then handles the two pose fields. When writing to native, each nested native struct is
 * copied out of the wheel, updated by ref and assigned back. Material data is applied last,
 * directly to the whole wheel.
 */
using Drasario.Serialization;
using Drasario.Vehicle.DOTS;
using UnityEngine;

namespace Drasario.Vehicle
{
    internal class WheelMotion : ISerializable
    {
        /// <summary>
        /// Each sub-object is created once per wheel. Set, Lerp and the fill methods update these
        /// instances in place.
        /// </summary>
        private SuspensionMotion _suspensionMotion = new SuspensionMotion();
        private MaterialDataMotion _materialDataMotion = new MaterialDataMotion();
        private ContactPatchMotion _contactPatchMotion = new ContactPatchMotion();
        private FrictionStateMotion _frictionStateMotion = new FrictionStateMotion();
        private ContactInfosMotion _contactInfosMotion = new ContactInfosMotion();
        private Vector3 _wheelLocalPosition;
        private Quaternion _wheelLocalRotation;

        internal SuspensionMotion SuspensionMotion => _suspensionMotion;
        internal MaterialDataMotion MaterialDataMotion => _materialDataMotion;
        internal ContactPatchMotion ContactPatchMotion => _contactPatchMotion;
        internal FrictionStateMotion FrictionStateMotion => _frictionStateMotion;
        internal ContactInfosMotion ContactInfosMotion => _contactInfosMotion;
        internal Vector3 WheelLocalPosition => _wheelLocalPosition;
        internal Quaternion WheelLocalRotation => _wheelLocalRotation;

        /// <summary>
        /// Returns an independent wheel whose sub-objects hold copies of this wheel's values,
        /// copied through Set.
        /// </summary>
        internal WheelMotion Clone()
        {
            var wheelMotion = new WheelMotion();
            wheelMotion.Set(this);
            return wheelMotion;
        }

        internal void Set(WheelMotion source)
        {
            _suspensionMotion.Set(source._suspensionMotion);
            _materialDataMotion.Set(source.MaterialDataMotion);
            _contactPatchMotion.Set(source.ContactPatchMotion);
            _frictionStateMotion.Set(source.FrictionStateMotion);
            _contactInfosMotion.Set(source.ContactInfosMotion);
            
            _wheelLocalPosition = source._wheelLocalPosition;
            _wheelLocalRotation = source._wheelLocalRotation;
        }
        
        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            serializer.Serialize(ref _wheelLocalPosition, "wheelLocalPosition");
            serializer.Serialize(ref _wheelLocalRotation, "wheelLocalRotation");
            serializer.SerializeObject(ref _suspensionMotion, "suspensionMotion");
            serializer.SerializeObject(ref _materialDataMotion, "materialDataMotion");
            serializer.SerializeObject(ref _contactPatchMotion, "contactPatchMotion");
            serializer.SerializeObject(ref _frictionStateMotion, "frictionStateMotion");
            serializer.SerializeObject(ref _contactInfosMotion, "contactInfosMotion");
        }
        
        /// <summary>
        /// Material data is not part of the blend and keeps whatever values it already holds. The
        /// other sub-states and the local position blend by coefficient.
        /// </summary>
        internal void Lerp(WheelMotion previousAxleMotion, WheelMotion nextAxleMotion, float coefficient)
        {
            _suspensionMotion.Lerp(previousAxleMotion._suspensionMotion, nextAxleMotion._suspensionMotion, coefficient);
            _contactPatchMotion.Lerp(previousAxleMotion._contactPatchMotion, nextAxleMotion._contactPatchMotion, coefficient);
            _frictionStateMotion.Lerp(previousAxleMotion._frictionStateMotion, nextAxleMotion._frictionStateMotion, coefficient);
            _contactInfosMotion.Lerp(previousAxleMotion._contactInfosMotion, nextAxleMotion._contactInfosMotion, coefficient);
            _wheelLocalPosition = Vector3.Lerp(previousAxleMotion._wheelLocalPosition, nextAxleMotion._wheelLocalPosition, coefficient);
            // Quaternion.Lerp blends linearly and normalizes the result, rather than spherically
            // as in Slerp.
            _wheelLocalRotation = Quaternion.Lerp(previousAxleMotion._wheelLocalRotation, nextAxleMotion._wheelLocalRotation, coefficient);
        }
        
        internal void ApplyNative(ref NativeWheel wheel)
        {
            wheel.WheelLocalPosition = _wheelLocalPosition;
            wheel.WheelLocalRotation = _wheelLocalRotation;
            // Each nested struct is copied out, updated by ref and assigned back. Without the
            // assignment, the wheel would keep its old values.
            var nativeSuspension = wheel.NativeSuspension;
            _suspensionMotion.ApplyNative(ref nativeSuspension);
            wheel.NativeSuspension = nativeSuspension;
            NativeContactPatch nativeContactPatch = wheel.NativeContactPatch;
            _contactPatchMotion.ApplyNative(ref nativeContactPatch);
            wheel.NativeContactPatch = nativeContactPatch;
            FrictionState frictionState = wheel.FrictionState;
            _frictionStateMotion.ApplyNative(ref frictionState);
            wheel.FrictionState = frictionState;
            var contactInfos = wheel.ContactInfos;
            _contactInfosMotion.ApplyNative(ref contactInfos);
            wheel.ContactInfos = contactInfos;
            // Material data is written against the whole wheel by ref, not against a nested
            // struct.
            _materialDataMotion.ApplyToNative(ref wheel);
        }
        
        internal void FillFromNative(NativeWheel nativeWheel)
        {
            _suspensionMotion.FillFromNative(nativeWheel.NativeSuspension);
            // Material data is read from the wheel's extra-infos blob rather than from a nested
            // native struct.
            _materialDataMotion.Fill(nativeWheel.PhysicsMaterialExtraInfosBlob);
            _contactPatchMotion.FillFromNative(nativeWheel.NativeContactPatch);
            _frictionStateMotion.FillFromNative(nativeWheel.FrictionState);
            _contactInfosMotion.FillFromNative(nativeWheel.ContactInfos);
            _wheelLocalPosition = nativeWheel.WheelLocalPosition;
            _wheelLocalRotation = nativeWheel.WheelLocalRotation;
        }
    }
}
