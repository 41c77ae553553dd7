/*
 * Serialized settings for the fishtailing context: a minimum yaw-velocity deviation and an integer
 * yaw-velocity filter order that defaults to 1. Clone copies both, and AddComponentData always
 * throws NotSupportedException.
 */
using System;
using Unity.Entities;
using UnityEngine;
using Drasario.Common;
using Drasario.DOTS;
using Drasario.Serialization;

namespace Drasario.Vehicle
{
    public class FishtailingContextData: ContextData
    {
        [DtdSerializeField] private float _minYawVelocityDeviation;
        [DtdSerializeField] private int _yawVelocityFilterOrder = 1;
        
        public override void Clone(IData data)
        {
            base.Clone(data);
            // A source of another type makes this cast null, so the copy below throws.
            var contextData = data as FishtailingContextData;
            _minYawVelocityDeviation = contextData._minYawVelocityDeviation;
            _yawVelocityFilterOrder = contextData._yawVelocityFilterOrder;
        }

        public override void AddComponentData(EntityManager entityManager, Entity entity)
        {
            throw new System.NotSupportedException();
        }
    }
}
