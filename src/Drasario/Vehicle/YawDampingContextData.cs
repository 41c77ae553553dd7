/*
 * Configuration for the yaw-damping context: two stability-assistance coefficient curves, one
 * against speed in km/h and one against absolute steering position, both empty by default.
 * OnPostDeserialize converts them to NativeCurve copies, Dispose frees those before the base
 * cleanup, and AddComponentData attaches a component built from this object to an entity.
 */
using UnityEngine;
using Drasario.DOTS;
using Drasario.Serialization;
using Unity.Entities;
using Drasario.Vehicle.DOTS;
using AnimationCurve = UnityEngine.AnimationCurve;

namespace Drasario.Vehicle
{
    public class YawDampingContextData : ContextData
    {
        [DtdSerializeField]
        private AnimationCurve _stabilityAssistanceCoefficientAgainstVelocityInKmphCurve = new AnimationCurve();

        private NativeCurve _stabilityAssistanceCoefficientAgainstVelocityInKmphNativeCurve;
        public NativeCurve StabilityAssistanceCoefficientAgainstVelocityInKmphNativeCurve => _stabilityAssistanceCoefficientAgainstVelocityInKmphNativeCurve;

        [DtdSerializeField]
        private AnimationCurve _stabilityAssistanceCoefficientAgainstAbsSteeringControlPositionCurve = new AnimationCurve();

        private NativeCurve _stabilityAssistanceCoefficientAgainstAbsSteeringControlPositionNativeCurve;
        public NativeCurve StabilityAssistanceCoefficientAgainstAbsSteeringControlPositionNativeCurve => _stabilityAssistanceCoefficientAgainstAbsSteeringControlPositionNativeCurve;

        /// <summary>
        /// The native copies are taken from the managed curves as they stand when this runs.
        /// </summary>
        public override void OnPostDeserialize()
        {
            base.OnPostDeserialize();
            _stabilityAssistanceCoefficientAgainstVelocityInKmphNativeCurve.CreateNewNativeCurve(_stabilityAssistanceCoefficientAgainstVelocityInKmphCurve);
            _stabilityAssistanceCoefficientAgainstAbsSteeringControlPositionNativeCurve.CreateNewNativeCurve(_stabilityAssistanceCoefficientAgainstAbsSteeringControlPositionCurve);
        }

        public override void Dispose()
        {
            _stabilityAssistanceCoefficientAgainstVelocityInKmphNativeCurve.Dispose();
            _stabilityAssistanceCoefficientAgainstAbsSteeringControlPositionNativeCurve.Dispose();
            base.Dispose();
        }

        public override void AddComponentData(EntityManager entityManager, Entity entity)
        {
            YawDampingContextComponentData yawDampingContextComponentData = new YawDampingContextComponentData(this);
            entityManager.AddComponentData(entity, yawDampingContextComponentData);
        }
    }
}
