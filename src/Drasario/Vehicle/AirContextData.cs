/*
 * Holds tuning for a vehicle's airborne context: an extra-gravity coefficient curve and angle and
 * angular-velocity limits for yaw, roll, pitch and restoring orientation. Clone copies the
 * serialized AnimationCurve. OnPostDeserialize turns that curve into a NativeCurve, which Dispose
 * releases. AddComponentData packs the whole object into an AirContextComponentData on an ECS
 * entity.
 */
using UnityEngine;
using Drasario.Common;
using Drasario.DOTS;
using Drasario.Serialization;
using Unity.Entities;
using Drasario.Vehicle.DOTS;
using AnimationCurve = UnityEngine.AnimationCurve;



namespace Drasario.Vehicle
{
    public class AirContextData : ContextData {
       
        /// <summary>
        /// Built from _extraGravityCoefficientCurve in OnPostDeserialize and released in Dispose,
        /// so read it between those two calls.
        /// </summary>
        public NativeCurve ExtraGravityCoefficientNativeCurve => _extraGravityCoefficientNativeCurve;
        public float MinAngleToGroundToActivateRestore => _minAngleToGroundToActivateRestore;
        public float MinAngularVelocityToRestoreAngle => _minAngularVelocityToRestoreAngle;
        public float MaxAngularVelocityToRestoreAngle => _maxAngularVelocityToRestoreAngle;
        public float MaxYawAngularVelocity => _maxYawAngularVelocity;
        public float MaxRollAngularVelocity => _maxRollAngularVelocity;
        public float MaxPitchAngularVelocity => _maxPitchAngularVelocity;

        [DtdSerializeField] private AnimationCurve _extraGravityCoefficientCurve = new AnimationCurve();
        [DtdSerializeField] private float _minAngleToGroundToActivateRestore = 30f;
        [DtdSerializeField] private float _minAngularVelocityToRestoreAngle = 15f;
        [DtdSerializeField] private float _maxAngularVelocityToRestoreAngle = 45f;
        [DtdSerializeField] private float _maxYawAngularVelocity = 45f;
        [DtdSerializeField] private float _maxRollAngularVelocity = 30f;
        [DtdSerializeField] private float _maxPitchAngularVelocity = 30f;

        private NativeCurve _extraGravityCoefficientNativeCurve;

        public override void Clone(IData data)
        {
            base.Clone(data);
            var contextData = data as AirContextData;
            // A fresh curve is built from the source's keys, so the clone and the source don't
            // share one AnimationCurve object; the native curve is not copied here and is only
            // built by OnPostDeserialize.
            _extraGravityCoefficientCurve = new AnimationCurve(contextData._extraGravityCoefficientCurve.keys);
            _minAngleToGroundToActivateRestore = contextData._minAngleToGroundToActivateRestore;
            _minAngularVelocityToRestoreAngle = contextData._minAngularVelocityToRestoreAngle;
            _maxAngularVelocityToRestoreAngle = contextData._maxAngularVelocityToRestoreAngle;
            _maxYawAngularVelocity = contextData._maxYawAngularVelocity;
            _maxRollAngularVelocity = contextData._maxRollAngularVelocity;
            _maxPitchAngularVelocity = contextData._maxPitchAngularVelocity;
        }

        public override void OnPostDeserialize()
        {
            base.OnPostDeserialize();
            // Converts the serialized managed curve into the NativeCurve exposed by
            // ExtraGravityCoefficientNativeCurve.
            _extraGravityCoefficientNativeCurve.CreateNewNativeCurve(_extraGravityCoefficientCurve);
        }

        public override void Dispose()
        {
            // Native memory is released before the base disposal runs.
            _extraGravityCoefficientNativeCurve.Dispose();
            base.Dispose();
        }

        public override void AddComponentData(EntityManager entityManager, Entity entity)
        {
            // The component is constructed from this whole object and added to the given entity
            // through the EntityManager.
            var airContextComponentData = new AirContextComponentData(this);
            entityManager.AddComponentData(entity, airContextComponentData);
        }
    }
}
