/*
 * Serialized settings for the back-on-track context: an initial longitudinal velocity, a maximum
 * roll angle in degrees and a roll timer factor. Clone copies them, and AddComponentData always
 * throws NotSupportedException, so this context can't be added to an entity that way.
 */
using System;
using Unity.Entities;
using UnityEngine;
using Drasario.Common;
using Drasario.DOTS;
using Drasario.Serialization;

namespace Drasario.Vehicle
{
    public class BackOnTrackContextData : ContextData
    {
        [DtdSerializeField] private float _initialLongitudinalVelocity;
        [DtdSerializeField] private float _maxRollAngleInDegree;
        [DtdSerializeField] private float _maxRollTimerFactor;

        public override void Clone(IData data)
        {
            base.Clone(data);
            // If data isn't a BackOnTrackContextData, the cast yields null and the next line
            // throws.
            var contextData = data as BackOnTrackContextData;
            // The velocity, the roll fields and the base timing fields are copied.
            _initialLongitudinalVelocity = contextData._initialLongitudinalVelocity;
            _maxRollAngleInDegree = contextData._maxRollAngleInDegree;
            _maxRollTimerFactor = contextData._maxRollTimerFactor;
        }

        public override void AddComponentData(EntityManager entityManager, Entity entity)
        {
            throw new System.NotSupportedException();
        }
    }
}
