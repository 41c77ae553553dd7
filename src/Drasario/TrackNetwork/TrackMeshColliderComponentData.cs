/*
 * ECS component holding the collider ID of a track mesh entity.
 */
using Unity.Collections;
using Unity.Entities;

namespace Drasario.TrackNetwork
{
    /// <summary>
    /// </summary>
    public struct TrackMeshColliderComponentData : IComponentData
    {
        [ReadOnly]
        public uint ColliderID;
    }
}
