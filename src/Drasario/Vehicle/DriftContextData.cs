/*
 * Holds a vehicle's drift tuning as serialized values and seven AnimationCurves, then turns it
 * into an ECS component. Deserialization fills the fields, OnPostDeserialize builds the native
 * curves that the getters expose, and AddComponentData passes the whole object to
 * DriftContextComponentData. Dispose releases those native curves before the base teardown. Clone
 * copies only the serialized fields from another instance and none of the native curves, so a
 * clone has native curves only after OnPostDeserialize runs on it.
 */
using Unity.Entities;
using Drasario.Common;
using Drasario.DOTS;
using Drasario.Serialization;
using Drasario.Vehicle.DOTS;
using UnityEngine;
using AnimationCurve = UnityEngine.AnimationCurve;

namespace Drasario.Vehicle
{
    /// <summary>
    /// Drift tuning. Every AnimationCurve has a native copy built in OnPostDeserialize and released
    /// in Dispose.
    /// </summary>
    public class DriftContextData : ContextData
    {
        [DtdSerializeField] private CounterSteeringTriggeringCondition _counterSteeringTriggeringCondition;
        /// <summary>
        /// Both slip-angle thresholds are plain values read through their getters, and nothing here
        /// checks that they are ordered or non-negative.
        /// </summary>
        [DtdSerializeField] private float _activationAbsSlipAngleInDeg;
        [DtdSerializeField] private float _deactivationAbsSlipAngleInDeg;
        [DtdSerializeField] private AnimationCurve _assistanceRatioVersusSlipAngleInDegCurve = new AnimationCurve();
        [DtdSerializeField] private AnimationCurve _assistanceRatioVersusVelocityInKmphCurve = new AnimationCurve();
        [DtdSerializeField] private AnimationCurve _oversteeringReductionRatioVersusSlipAngleInDegCurve = new AnimationCurve();
        [DtdSerializeField] private AnimationCurve _oversteeringReductionRatioVersusVelocityInKmphCurve = new AnimationCurve();
        /// <summary>
        /// The DtdFormerlySerializedAs attribute gives this curve a second serialized key in
        /// addition to its field name.
        /// </summary>
        [DtdSerializeField][DtdFormerlySerializedAs("_extraLongitudinalAccelerationVersusSlipAngleInDegCurve")] private AnimationCurve _extraLongitudinalAccelerationInKmphpsVersusSlipAngleInDegCurve = new AnimationCurve();
        [DtdSerializeField] private AnimationCurve _extraLongitudinalAccelerationRatioVersusVelocityInKmphCurve = new AnimationCurve();

        /// <summary>
        /// Default mapping: steering -1 gives 1 and steering 1 gives 0.5, flat at both keys.
        /// </summary>
        [DtdSerializeField] private AnimationCurve _driftRatioVersusSteeringCurve = 
            new AnimationCurve(
                    new Keyframe(-1f, 1f, 0f, 0f),
                    new Keyframe(1f, 0.5f, 0f, 0f)
                );

        /// <summary>
        /// This flag is only stored, copied by Clone and exposed through
        /// HandBrakeDeactivatesContext, and nothing in this class acts on it.
        /// </summary>
        [DtdSerializeField] private bool _handBrakeDeactivatesContext;
        
        public CounterSteeringTriggeringCondition CounterSteeringTriggeringCondition => _counterSteeringTriggeringCondition;
        public float ActivationAbsSlipAngleInDeg => _activationAbsSlipAngleInDeg;
        public float DeactivationAbsSlipAngleInDeg => _deactivationAbsSlipAngleInDeg;
        /// <summary>
        /// These getters return the native copies, which hold built curves only between
        /// OnPostDeserialize and Dispose, so reading them at any other time gives curves that were
        /// never built or have been released.
        /// </summary>
        public NativeCurve AssistanceRatioVersusSlipAngleInDegNativeCurve => _assistanceRatioVersusSlipAngleInDegNativeCurve;
        public NativeCurve AssistanceRatioVersusVelocityInKmphNativeCurve => _assistanceRatioVersusVelocityInKmphNativeCurve;
        public NativeCurve OversteeringReductionRatioVersusSlipAngleInDegNativeCurve => _oversteeringReductionRatioVersusSlipAngleInDegNativeCurve;
        public NativeCurve OversteeringReductionRatioVersusVelocityInKmphNativeCurve => _oversteeringReductionRatioVersusVelocityInKmphNativeCurve;
        public NativeCurve ExtraLongitudinalAccelerationInKmphpsVersusSlipAngleInDegNativeCurve => _extraLongitudinalAccelerationInKmphpsVersusSlipAngleInDegNativeCurve;
        public NativeCurve ExtraLongitudinalAccelerationRatioVersusVelocityInKmphNativeCurve => _extraLongitudinalAccelerationRatioVersusVelocityInKmphNativeCurve;
        public NativeCurve DriftRatioVersusSteeringNativeCurve => _driftRatioVersusSteeringNativeCurve;

        public bool HandBrakeDeactivatesContext => _handBrakeDeactivatesContext;

        /// <summary>
        /// None of these fields carries DtdSerializeField, so they are not part of the saved data
        /// and are rebuilt from the matching AnimationCurves each time OnPostDeserialize runs.
        /// </summary>
        private NativeCurve _assistanceRatioVersusSlipAngleInDegNativeCurve;
        private NativeCurve _assistanceRatioVersusVelocityInKmphNativeCurve;
        private NativeCurve _oversteeringReductionRatioVersusSlipAngleInDegNativeCurve;
        private NativeCurve _oversteeringReductionRatioVersusVelocityInKmphNativeCurve;
        private NativeCurve _extraLongitudinalAccelerationInKmphpsVersusSlipAngleInDegNativeCurve;
        private NativeCurve _extraLongitudinalAccelerationRatioVersusVelocityInKmphNativeCurve;
        private NativeCurve _driftRatioVersusSteeringNativeCurve;
        public override void OnPostDeserialize()
        {
            base.OnPostDeserialize();
            // Native curves are created only here. Data that has not been deserialized has none to
            // pass to DriftContextComponentData.
            _assistanceRatioVersusSlipAngleInDegNativeCurve.CreateNewNativeCurve(_assistanceRatioVersusSlipAngleInDegCurve);
            _assistanceRatioVersusVelocityInKmphNativeCurve.CreateNewNativeCurve(_assistanceRatioVersusVelocityInKmphCurve);
            _oversteeringReductionRatioVersusSlipAngleInDegNativeCurve.CreateNewNativeCurve(_oversteeringReductionRatioVersusSlipAngleInDegCurve);
            _oversteeringReductionRatioVersusVelocityInKmphNativeCurve.CreateNewNativeCurve(_oversteeringReductionRatioVersusVelocityInKmphCurve);
            _extraLongitudinalAccelerationInKmphpsVersusSlipAngleInDegNativeCurve.CreateNewNativeCurve(_extraLongitudinalAccelerationInKmphpsVersusSlipAngleInDegCurve);
            _extraLongitudinalAccelerationRatioVersusVelocityInKmphNativeCurve.CreateNewNativeCurve(_extraLongitudinalAccelerationRatioVersusVelocityInKmphCurve);
            // Unless deserialization replaced it, the steering curve still holds its two default
            // keys, and its native copy is built from those.
            _driftRatioVersusSteeringNativeCurve.CreateNewNativeCurve(_driftRatioVersusSteeringCurve);
        }

        public override void Dispose()
        {
            // Each of the seven native curves is disposed before the base teardown runs.
            _assistanceRatioVersusSlipAngleInDegNativeCurve.Dispose();
            _assistanceRatioVersusVelocityInKmphNativeCurve.Dispose();
            _oversteeringReductionRatioVersusSlipAngleInDegNativeCurve.Dispose();
            _oversteeringReductionRatioVersusVelocityInKmphNativeCurve.Dispose();
            _extraLongitudinalAccelerationInKmphpsVersusSlipAngleInDegNativeCurve.Dispose();
            _extraLongitudinalAccelerationRatioVersusVelocityInKmphNativeCurve.Dispose();
            _driftRatioVersusSteeringNativeCurve.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// The cast uses as, so data of another type yields null, and the first field read below
        /// throws a NullReferenceException after base.Clone has already run.
        /// </summary>
        public override void Clone(IData data)
        {
            base.Clone(data);
            var contextData = data as DriftContextData;
            // The thresholds and the flag are value copies, so changing them later on one instance
            // leaves the other unchanged.
            _counterSteeringTriggeringCondition = contextData._counterSteeringTriggeringCondition;
            _activationAbsSlipAngleInDeg = contextData._activationAbsSlipAngleInDeg;
            _deactivationAbsSlipAngleInDeg = contextData._deactivationAbsSlipAngleInDeg;
            // Curves are assigned by reference here, so the clone shares curve instances with its
            // source.
            _assistanceRatioVersusSlipAngleInDegCurve = contextData._assistanceRatioVersusSlipAngleInDegCurve;
            _assistanceRatioVersusVelocityInKmphCurve = contextData._assistanceRatioVersusVelocityInKmphCurve;
            _oversteeringReductionRatioVersusSlipAngleInDegCurve = contextData._oversteeringReductionRatioVersusSlipAngleInDegCurve;
            _oversteeringReductionRatioVersusVelocityInKmphCurve = contextData._oversteeringReductionRatioVersusVelocityInKmphCurve;
            _extraLongitudinalAccelerationInKmphpsVersusSlipAngleInDegCurve = contextData._extraLongitudinalAccelerationInKmphpsVersusSlipAngleInDegCurve;
            _extraLongitudinalAccelerationRatioVersusVelocityInKmphCurve = contextData._extraLongitudinalAccelerationRatioVersusVelocityInKmphCurve;
            // Native curves are not copied here, so the clone keeps whatever native curves it
            // already had until its own OnPostDeserialize rebuilds them from these shared curves.
            _driftRatioVersusSteeringCurve = contextData._driftRatioVersusSteeringCurve;
            _handBrakeDeactivatesContext = contextData._handBrakeDeactivatesContext;
        }

        /// <summary>
        /// Each call builds a new DriftContextComponentData from this instance and attaches it to
        /// the entity, so the native curves must already be built and not yet disposed when this
        /// runs.
        /// </summary>
        public override void AddComponentData(EntityManager entityManager, Entity entity)
        {
            var driftContextComponentData = new DriftContextComponentData(this);
            entityManager.AddComponentData(entity, driftContextComponentData);
        }
    }
}
