/*
 * Holds two serialized curves that map vehicle speed in km/h to extra longitudinal and lateral
 * friction, and turns them into an ECS component. Clone copies another instance's curves, and
 * AddComponentData builds the native form of this data and attaches it to an entity.
 */
using Drasario.Serialization;
using Drasario.Vehicle;
using Unity.Entities;
using UnityEngine;

namespace Drasario
{
    namespace GCU3
    {
        namespace Dynamics
        {
            public struct ExtraFrictionAIContextComponentData : IComponentData
            {
                public NativeExtraFrictionAIContext NativeExtraFrictionAIContext;

                public ExtraFrictionAIContextComponentData(ExtraFrictionAIContextData extraFrictionAIContextData)
                {
                    // The native context copies both curves into native storage allocated with
                    // Allocator.Persistent, so the component no longer depends on this managed
                    // object after construction.
                    NativeExtraFrictionAIContext = new NativeExtraFrictionAIContext(extraFrictionAIContextData);
                }
            }
        }
    }
}


namespace Drasario
{
    namespace GCU3
    {
        namespace Dynamics
        {
            public sealed class ExtraFrictionAIContextData : ContextData
            {
                /// <summary>
                /// Sampled at the absolute longitudinal speed converted to km/h; the sampled value
                /// is written as the vehicle's extra longitudinal friction.
                /// </summary>
                [DtdSerializeField]
                private AnimationCurve _extraLongitudinalFrictionAgainstVelocityInKmph = new AnimationCurve();

                public AnimationCurve ExtraLongitudinalFrictionAgainstVelocityInKmph => _extraLongitudinalFrictionAgainstVelocityInKmph;
                
                [DtdSerializeField]
                private AnimationCurve _extraLateralFrictionAgainstVelocityInKmph = new AnimationCurve();

                public AnimationCurve ExtraLateralFrictionAgainstVelocityInKmph => _extraLateralFrictionAgainstVelocityInKmph;

                public override void Clone(IData data)
                {
                    base.Clone(data);

                    // A plain `as` cast, so passing data of another type leaves the variable null
                    // and the next line throws a NullReferenceException after base.Clone has
                    // already run.
                    var extraFrictionAIContextData = (data as ExtraFrictionAIContextData);
                    // Builds new curves from the source's keyframes, so this instance and the
                    // source never share a curve object and editing one leaves the other
                    // unchanged.
                    this._extraLongitudinalFrictionAgainstVelocityInKmph = new AnimationCurve(extraFrictionAIContextData._extraLongitudinalFrictionAgainstVelocityInKmph.keys);
                    this._extraLateralFrictionAgainstVelocityInKmph = new AnimationCurve(extraFrictionAIContextData._extraLateralFrictionAgainstVelocityInKmph.keys);
                }

                public override void AddComponentData(EntityManager entityManager, Entity entity)
                {
                    // Each call builds a fresh native context with its own persistent native
                    // curves.
                    var extraFrictionAIContextComponentData = new ExtraFrictionAIContextComponentData(this);
                    entityManager.AddComponentData(entity, extraFrictionAIContextComponentData);
                }

            }
        }
    }
}
