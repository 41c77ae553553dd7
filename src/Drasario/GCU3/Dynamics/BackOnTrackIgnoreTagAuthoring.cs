/*
 * Adds BackOnTrackIgnoreTag to the entity when its GameObject is converted to an entity.
 */
using Unity.Entities;
using UnityEngine;

namespace Drasario.GCU3.Dynamics
{
    public class BackOnTrackIgnoreTagAuthoring : MonoBehaviour, IConvertGameObjectToEntity
    {
        public void Convert(Entity entity, EntityManager entityManager)
        {
            entityManager.AddComponent<BackOnTrackIgnoreTag>(entity);
        }
    }
}
