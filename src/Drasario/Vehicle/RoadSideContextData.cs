/*
 * A context carrying only the base activation and deactivation times; AddComponentData always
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
    public class RoadSideContextData : ContextData
    {
        public override void AddComponentData(EntityManager entityManager, Entity entity)
        {
            throw new System.NotSupportedException();
        }
    }
}
