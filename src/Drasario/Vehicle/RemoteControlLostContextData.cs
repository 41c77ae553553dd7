/*
 * Serialized settings for the remote-control-lost context: a minimum teleport distance, copied by
 * Clone with the base timing fields. AddComponentData always throws NotSupportedException.
 */
using System;
using Unity.Entities;
using UnityEngine;
using Drasario.Common;
using Drasario.DOTS;
using Drasario.Serialization;

namespace Drasario.Vehicle
{
    public class RemoteControlLostContextData : ContextData
    {
        [DtdSerializeField] private float _minDistanceToTeleport;
        
        public override void Clone(IData data)
        {
            base.Clone(data);
            var contextData = data as RemoteControlLostContextData;
            _minDistanceToTeleport = contextData._minDistanceToTeleport;
        }

        public override void AddComponentData(EntityManager entityManager, Entity entity)
        {
            throw new System.NotSupportedException();
        }
    }
}
