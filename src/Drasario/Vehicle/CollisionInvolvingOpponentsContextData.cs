/*
 * Serialized settings for collisions involving opponents: a single extra-friction scale, copied by
 * Clone along with the base timing fields. AddComponentData always throws NotSupportedException.
 */
using System;
using Unity.Entities;
using UnityEngine;
using Drasario.Common;
using Drasario.DOTS;
using Drasario.Serialization;

namespace Drasario.Vehicle
{
    public class CollisionInvolvingOpponentsContextData : ContextData
    {
        [DtdSerializeField] private float _extraFrictionScale;
        public override void Clone(IData data)
        {
            base.Clone(data);
            var contextData = data as CollisionInvolvingOpponentsContextData;
            _extraFrictionScale = contextData._extraFrictionScale;
        }

        public override void AddComponentData(EntityManager entityManager, Entity entity)
        {
            throw new System.NotSupportedException();
        }
    }
}
