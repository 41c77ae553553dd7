/*
 * Describes how an AI driver revs its engine through two designer-set ranges: how long the
 * throttle pedal is held and how long it waits between pushes. AddComponentData copies both ranges
 * into an AiRevvComponentData and queues it on the entity through the command buffer, so the
 * component is only added when that buffer is played back.
 */
using Drasario.Core.FileSystem;
using Drasario.GCU3.Ai.DOTS;
using Drasario.Serialization;

using UnityEngine;
using Unity.Mathematics;
using Unity.Entities;

namespace Drasario.GCU3.Catalogs
{
    public sealed class AiRevvDescription : IDescription
    {
        [DtdSerializeField]
        private string _editionName = string.Empty;

        [Tooltip("The min and max duration an ai will push the throttle pedal to Revv.")]
        [DtdSerializeField]
        private Vector2 _throttlePushDurationRange = Vector2.zero;

        [Tooltip("The min and max delay an ai will have between two throttle pedal pushes.")]
        [DtdSerializeField]
        private Vector2 _throttlePushDelayRange = Vector2.zero;

        /// <summary>
        /// Both ranges default to zero, so an unedited description still adds a component, built
        /// from two zero ranges.
        /// </summary>
        public void AddComponentData(EntityCommandBuffer entityCommandBuffer, in Entity entity)
        {
            AiRevvComponentData aiRevvComponentData = new AiRevvComponentData(_throttlePushDurationRange, _throttlePushDelayRange);
            entityCommandBuffer.AddComponent(entity, aiRevvComponentData);
        }
    }
}
