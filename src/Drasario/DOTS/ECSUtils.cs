using System.Runtime.CompilerServices;
using Unity.Entities;
using UnityEngine;

namespace Drasario.DOTS
{
    public static class ECSUtils
    {
        /// <summary>
        /// Activate or deactivate an <see cref="Entity"/> by using <see cref="EntityCommandBuffer"/><br/>
        /// The <see cref="Entity"/> MUST contain a <see cref="ActivateTag"/> component
        /// </summary>
        public static void ActivateEntity(bool activate, Entity entity, EntityCommandBuffer entityCommandBuffer)
        {
            if (activate)
            {
                // Adding a tag that is already present does not fail, so activating twice does
                // nothing.
                entityCommandBuffer.AddComponent<ActivateTag>(entity);
            }
            else
            {
                entityCommandBuffer.RemoveComponent<ActivateTag>(entity);
            }
        }

        /// <summary>
        /// Activate or deactivate an <see cref="Entity"/> directly from <see cref="EntityManager"/><br/>
        /// The <see cref="Entity"/> MUST contain a <see cref="ActivateTag"/> component
        /// </summary>
        public static void ActivateEntity(bool activate, Entity entity, EntityManager entityManager)
        {
            // Structural change done immediately; it must not run while jobs use this entity's
            // chunks.
            if (activate)
            {
                entityManager.AddComponent<ActivateTag>(entity);
            }
            else
            {
                entityManager.RemoveComponent<ActivateTag>(entity);
            }
        }
    }
}
