/*
 * ECS component carrying two unsigned values for roads, named belongs-to and collides-with.
 */
using Unity.Collections;
using Unity.Entities;

namespace Drasario.Terrain.DOTS
{
    public struct TerrainColliderStreamingManagerComponentData : IComponentData
    {
        public uint RoadBelongsTo;
        public uint RoadCollidesWith;
    }
}
