/*
 * Holds the wall-damping context's curve, which maps an activation ratio to a damping ratio. Clone
 * deep-copies the serialized managed curve, and OnPostDeserialize converts it into a NativeCurve
 * that Dispose releases. AddComponentData hands the whole object to a
 * WallDampingContextComponentData on an ECS entity.
 */
using Unity.Entities;
using UnityEngine;
using Drasario.Common;
using Drasario.DOTS;
using Drasario.Serialization;
using Drasario.Vehicle.DOTS;
using AnimationCurve = UnityEngine.AnimationCurve;


namespace Drasario.Vehicle
{
    public class WallDampingContextData : ContextData
    {    
        public NativeCurve WallDampingRatioVersusActivationRatioNativeCurve => _wallDampingRatioVersusActivationRatioNativeCurve;

        /// <summary>
        /// The default keys at (0,0) and (1,1), with slope 1 on both sides, form the line y = x, so
        /// an activation ratio of 0.5 maps to a damping ratio of 0.5.
        /// </summary>
        [DtdSerializeField] private AnimationCurve _wallDampingRatioVersusActivationRatio = 
                new AnimationCurve(
                    new Keyframe(0f, 0f, 1f, 1f), 
                    new Keyframe(1f, 1f, 1f, 1f)
                );


        private NativeCurve _wallDampingRatioVersusActivationRatioNativeCurve;
        public override void OnPostDeserialize()
        {
            base.OnPostDeserialize();
            _wallDampingRatioVersusActivationRatioNativeCurve.CreateNewNativeCurve(_wallDampingRatioVersusActivationRatio);
        }

        public override void Dispose()
        {
            _wallDampingRatioVersusActivationRatioNativeCurve.Dispose();
            base.Dispose();
        }

        public override void Clone(IData data)
        {
            base.Clone(data);
            var contextData = data as WallDampingContextData;
            _wallDampingRatioVersusActivationRatio = new AnimationCurve(contextData._wallDampingRatioVersusActivationRatio.keys);
        }

        public override void AddComponentData(EntityManager entityManager, Entity entity)
        {
            var wallDampingContextComponentData = new WallDampingContextComponentData(this);
            entityManager.AddComponentData(entity, wallDampingContextComponentData);
        }
    }
}
