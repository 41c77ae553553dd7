/*
 * Serialized settings for collisions involving the hero: one opponent extra-friction scale, copied
 * by Clone. AddComponentData always throws NotSupportedException.
 */
using System;
using Unity.Entities;
using UnityEngine;
using Drasario.Common;
using Drasario.DOTS;
using Drasario.Serialization;

namespace Drasario.Vehicle
{
    public class CollisionInvolvingHeroContextData : ContextData
    {
        [DtdSerializeField] private float _opponentExtraFrictionScale;

        public override void Clone(IData data)
        {
            base.Clone(data);
            // A source of another type makes this cast null, so the copy below throws.
            var contextData = data as CollisionInvolvingHeroContextData;
            _opponentExtraFrictionScale = contextData._opponentExtraFrictionScale;
        }

        public override void AddComponentData(EntityManager entityManager, Entity entity)
        {
            throw new System.NotSupportedException();
        }
    }
}
