/*
 * Configuration for the wall-impact context, holding three curves that OnPostDeserialize converts
 * into NativeCurve copies for the entity component built in AddComponentData. Dispose frees those
 * native curves before the base class cleans up, and Clone copies only the managed curves, by
 * their keys.
 */
using UnityEngine;
using Drasario.DOTS;
using Drasario.Serialization;
using Unity.Entities;
using Drasario.Vehicle.DOTS;
using AnimationCurve = UnityEngine.AnimationCurve;

namespace Drasario.Vehicle
{
    public class WallImpactContextData : ContextData
    {
        [DtdSerializeField]
        [Tooltip("Deactivation time versus impact normal velocity in km/h. Overrides value of deactivation time")]
        private AnimationCurve _deactivationTimeVersusImpactNormalVelocityInKmph = new AnimationCurve(new Keyframe(0.0f, 1.0f), new Keyframe(400.0f, 1.5f));

        private NativeCurve _deactivationTimeVersusImpactNormalVelocityInKmphNative;
        public NativeCurve DeactivationTimeVersusImpactNormalVelocityInKmphNative => _deactivationTimeVersusImpactNormalVelocityInKmphNative;

        [DtdSerializeField]
        private AnimationCurve _gearboxEfficiencyReductionRatioVersusImpactNormalVelocityInKmph = new AnimationCurve(new Keyframe(0.0f, 0.0f), new Keyframe(18.0f, 0.0f, 0.0f, 1.0f/18.0f), new Keyframe(36.0f, 1.0f, 1.0f/18.0f, 0.0f), new Keyframe(400.0f, 1.0f));

        private NativeCurve _gearboxEfficiencyReductionRatioVersusImpactNormalVelocityInKmphNative;
        public NativeCurve GearboxEfficiencyReductionRatioVersusImpactNormalVelocityInKmphNative => _gearboxEfficiencyReductionRatioVersusImpactNormalVelocityInKmphNative;

        [DtdSerializeField]
        AnimationCurve _gearboxEfficiencyReductionRatioVersusActivationRatio = new AnimationCurve(new Keyframe(0.0f, 0.0f, 0.0f, 3.0f), new Keyframe(0.2f, 0.6f, 3.0f, 0.0f), new Keyframe(1.0f, 0.6f, 0.0f, 0.0f));

        private NativeCurve _gearboxEfficiencyReductionRatioVersusActivationRatioNative;
        public NativeCurve GearboxEfficiencyReductionRatioVersusActivationRatioNative => _gearboxEfficiencyReductionRatioVersusActivationRatioNative;

        /// <summary>
        /// Native curves are built from the deserialized managed curves, so they exist only after
        /// this runs.
        /// </summary>
        public override void OnPostDeserialize()
        {
            base.OnPostDeserialize();
            _deactivationTimeVersusImpactNormalVelocityInKmphNative.CreateNewNativeCurve(_deactivationTimeVersusImpactNormalVelocityInKmph);
            _gearboxEfficiencyReductionRatioVersusImpactNormalVelocityInKmphNative.CreateNewNativeCurve(_gearboxEfficiencyReductionRatioVersusImpactNormalVelocityInKmph);
            _gearboxEfficiencyReductionRatioVersusActivationRatioNative.CreateNewNativeCurve(_gearboxEfficiencyReductionRatioVersusActivationRatio);
        }

        public override void Dispose()
        {
            _deactivationTimeVersusImpactNormalVelocityInKmphNative.Dispose();
            _gearboxEfficiencyReductionRatioVersusImpactNormalVelocityInKmphNative.Dispose();
            _gearboxEfficiencyReductionRatioVersusActivationRatioNative.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Curves are rebuilt from their keys so the copies are independent of the source; the
        /// native curves are not copied.
        /// </summary>
        public override void Clone(IData data)
        {
            base.Clone(data);
            WallImpactContextData wallImpactContextData = data as WallImpactContextData;
            _deactivationTimeVersusImpactNormalVelocityInKmph = new AnimationCurve(wallImpactContextData._deactivationTimeVersusImpactNormalVelocityInKmph.keys);
            _gearboxEfficiencyReductionRatioVersusImpactNormalVelocityInKmph = new AnimationCurve(wallImpactContextData._gearboxEfficiencyReductionRatioVersusImpactNormalVelocityInKmph.keys);
            _gearboxEfficiencyReductionRatioVersusActivationRatio = new AnimationCurve(wallImpactContextData._gearboxEfficiencyReductionRatioVersusActivationRatio.keys);
        }

        /// <summary>
        /// Builds the component from this object and attaches it to the given entity.
        /// </summary>
        public override void AddComponentData(EntityManager entityManager, Entity entity)
        {
            WallImpactContextComponentData wallImpactContextComponentData = new WallImpactContextComponentData(this);
            entityManager.AddComponentData(entity, wallImpactContextComponentData);
        }
    }
}
