/*
 * Managed grazing context whose only behaviour is to attach a GrazingContextComponentData to an
 * entity; the native state takes only the activation and deactivation times from this object.
 */
using Drasario.Serialization;
using Drasario.Vehicle;
using Drasario.Vehicle.DOTS;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario
{
    namespace GCU3
    {
        namespace Dynamics
        {
            public sealed class GrazingContextData : ContextData
            {
                public override void AddComponentData(EntityManager entityManager, Entity entity)
                {
                    // A fresh native grazing state is built for every call, so nothing is carried
                    // over from earlier components.
                    var grazingContextComponentData = new GrazingContextComponentData(this);
                    entityManager.AddComponentData(entity, grazingContextComponentData);
                }
            }
        }
    }
}
